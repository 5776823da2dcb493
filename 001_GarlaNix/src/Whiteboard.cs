/*
 * Handles two request kinds arriving over the named pipe, each handler claiming a request by a
 * case-insensitive match on its key. SaveToWorkspace saves the current meeting to the server,
 * hiding the menu and forcing the whiteboard active meanwhile, then restores both and reports the
 * outcome as an AppPipeEvents message. SendRequest passes a hub request on to PodExternalServer.
 */
#pragma warning disable CS1998 // Mancano gli operatori await all'interno di metodi asincroni
namespace GarlaNix
{
  using NamedPipeWrapper;
  using System;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Threading;
  using WhiteboardBase;

  /// <summary>
  /// Class that manages pipe request handling between a ppodclient and a whiteboard
  /// </summary>
  internal class SaveToWorkspaceManager : IPipeClientRequestManager
  {
    public bool CanApply(PipeClientRequest request)
    {
      // A null request or key gives false rather than an exception.
      return string.Equals(request?.RequestKey, "SaveToWorkspace", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
    {
      var name = request.RequestData?.SerializeTo<string>();

      var meeting = ApplicationManager.Default.CurrentMeeting;
      var plannedMeeting = ApplicationManager.Default.CurrentShareMeeting;
      var user = RmsService.Default.User;

      var menu = await AppBase.Current.GetWindowAsync<MenuWindow>(DispatcherPriority.Input);

      // Captured before anything changes, so onCompleted can put the flag back as it was.
      var isWhiteboardActive = AppBase.Current.IsWhiteboardActive;

      Action<bool> onCompleted = (bool success) =>
      {
        // RESTORE WHITEBOARDISACTIVE
        AppBase.Current.IsWhiteboardActive = isWhiteboardActive;
        // SHOW MENU WINDOW
        if (menu != null)
          menu.Visibility = Visibility.Visible;

        if (success)
        {
          Messenger.Default.NotifyAsync("AppPipeEvents", "WhiteboardExportCompleted");
        }
        else
        {
          Messenger.Default.NotifyAsync("AppPipeEvents", "WhiteboardExportNotCompleted");
        }

      };

      Action<Exception> onError = (ex) =>
      {
        string message = RmsService.Default.NormalizeImportErrorMessage(ex);
        if (!string.IsNullOrEmpty(message))
        {
          PromptDialog.ShowAlert(null, message);
        }
      };

      //START SETTING WHITEBOARDISACTIVE
      if (!isWhiteboardActive && LayerWindow.MeetingHasData(meeting).hasElementsOrNotes)
        AppBase.Current.IsWhiteboardActive = true;

      // HIDE MENU WINDOW
      if (menu != null)
        menu.Visibility = Visibility.Hidden;

      // A room meeting is transferred to the user; the method returns false at once, before the
      // transfer ends, and the outcome is handled later on the dispatcher at Background priority.
      if (plannedMeeting?.IsRoomMeeting == true && user != null)
      {
        RmsService.Default.TransferMeetingAsync(plannedMeeting.Id, user.UserId, name, true).ContinueWith(t =>
        {
          AppBase.Current.Dispatcher.InvokeAsync(() =>
          {
            if (t.Exception != null)
            {
              // t.Exception is an AggregateException; onError alerts only when the normalized
              // message is non-empty, then the menu and flag are restored.
              onError(t.Exception);
              onCompleted(false);
            }
            else
            {
              onCompleted(true);
            }
          }, DispatcherPriority.Background);
        }
          ).Forget();

      }
      else if (meeting?.IsLocal == true)
      {
        // The local-save handler receives both callbacks, so restoring state and reporting depend
        // on it calling them; this is the only branch that returns true.
        Messenger.Default.NotifyAsync("SaveLocalMeetingToRms", name, false, false, onCompleted, onError).Forget();
        return true;
      }
      else
      {
        // Neither meeting kind applies, so state is restored at once and failure is reported.
        onCompleted(false);
      }

      return false;
    }
  }

  /// <summary>
  /// Class that forwards a generic hub request received through the pipe.
  /// </summary>
  internal class SendRequestManager : IPipeClientRequestManager
  {
    public bool CanApply(PipeClientRequest request)
    {
      return string.Equals(request?.RequestKey, "SendRequest", StringComparison.OrdinalIgnoreCase);
    }

    public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
    {
      var hubRequest = request.RequestData.SerializeTo<HubRequest>();
      PodExternalServer.Default.SendGenericRequest(hubRequest);
      // Reports true as soon as the request is handed off.
      return Task.FromResult<object>(true);
    }
  }

  /// <summary>
  /// Parameters used when closing a meeting.
  /// </summary>
  public class CloseMeetingParams
  {
    /// <summary>
    /// Nullable, so a missing value can be told apart from false.
    /// </summary>
    public bool? CreateRecap { get; set; }

    /// <summary>
    /// The launcher sends it as "meetingName".
    /// </summary>
    [Newtonsoft.Json.JsonProperty("meetingName")]
    public string SaveMeetingName { get; set; }

    public bool SaveToUserRms { get; set; }
  }
}
