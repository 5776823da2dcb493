/*
 * Backs one entry in a list of launchable applications. Its display fields mirror each
 * ApplicationState pushed by applicationStream, and the browse commands write straight into those
 * same fields. An edit therefore lives only in this object until ValidateEditApplication builds a
 * mutable copy of the latest state, overlays the fields and hands it to the application manager.
 * The launch, remove and reorder commands act on the current Id and run on the thread pool.
 * Launching first works out from the screen state which meeting the application belongs to.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galvitia.Core.Helpers;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using Microsoft.Win32;
using Optional;
using Reactive.Bindings;
using GalbeLix.Actor.Interface;
using GalbeLix.State;
using GalbeLix.State.Mutable;
using GalbeLix.State.SubState;
using GalbeLix.ViewModel.Helper;

namespace GalbeLix.ViewModel.SubViewModel
{
  // ReSharper disable once UnusedType.Global
  public class ApplicationVM
  {
    public LocalizationLanguageState    LanguageSelected { get; }
    /// <summary>
    /// Only opens the edit panel by setting EditVisibility; nothing is saved until
    /// ValidateEditApplication runs.
    /// </summary>
    public ReactiveCommand              EditApplication { get; } = new ReactiveCommand();
    /// <summary>
    /// True while the edit panel is shown: EditApplication sets it, and it is reset to false after
    /// ValidateEditApplication has sent the edit.
    /// </summary>
    public ReactiveProperty<bool>       EditVisibility { get; } = new ReactiveProperty<bool>();
    
    public ReactiveCommand              BrowseIconApplication { get; } = new ReactiveCommand();
    public ReactiveCommand              BrowseExeApplication { get; } = new ReactiveCommand();
    public ReactiveCommand              ValidateEditApplication { get; } = new ReactiveCommand();
    public ReactiveCommand              RemoveApplication { get; } = new ReactiveCommand();
    public ReactiveCommand              MoveApplicationUp { get; } = new ReactiveCommand();
    public ReactiveCommand              MoveApplicationDown { get; } = new ReactiveCommand();
    public ReactiveCommand              LaunchApplication { get; } = new ReactiveCommand();
    /// <summary>
    /// Every command reads Id.Value when it executes, so each acts on whichever application the
    /// stream pushed last.
    /// </summary>
    public ReactiveProperty<Guid>       Id { get; }
    public ReactiveProperty<string>     Name { get; }
    public ReactiveProperty<string>     Path { get; }
    public ReactiveProperty<string>     Parameter { get; }
    /// <summary>
    /// Icon is the decoded image of IconValue. The stream and both browse commands update the two
    /// together, and only IconValue is carried into the edit on validation.
    /// </summary>
    public ReactiveProperty<System.Windows.Media.ImageSource>     Icon { get; }
    public ReactiveProperty<string>     IconValue { get; }


    /// <summary>
    /// One launchable application, with fields fed by applicationStream; the edits made here are
    /// local until ValidateEditApplication sends them.
    /// </summary>
    public ApplicationVM(
      IObservable<ApplicationState> applicationStream,
      IApplicationManagerCommandHandler applicationManagerCommandHandler,
      IObservable<ScreenState>     screenStateStream,
      IMainCommandHandler mainCommandHandler)
    {
      // Fetched once at construction; nothing in this class refreshes it later.
      LanguageSelected          = LocalizationHelper.GetLocalizationState();
      // Each property takes every new state, so a state pushed after a browse but before
      // validation replaces the unsaved edit in that field.
      Id              = applicationStream.Select(c => c.Id).ToReactiveProperty();
      Name            = applicationStream.Select(c => c.Name).ToReactiveProperty();
      Path            = applicationStream.Select(c => c.Path).ToReactiveProperty();
      Parameter       = applicationStream.Select(c => c.Parameter).ToReactiveProperty();
      IconValue       = applicationStream.Select(c => c.IconValue).ToReactiveProperty();
      // Decodes the base64 icon on every state update, on the thread that pushes the state, frozen for the UI thread.
      Icon            = applicationStream.Select(c => ImageHelper.ByteArrayToImageSource(BaseTypeHelper.ConvertFromBase64(c.IconValue), true)).ToReactiveProperty();

      // Runs off the UI thread. mainCommandHandler and screenStateStream may be null.
      LaunchApplication
        .Subscribe(() => Task.Run(() =>
                                              {
                                                // These meeting side effects happen before the
                                                // meeting id is looked up and the application is
                                                // launched.
                                                mainCommandHandler?.StartLightCurrentMeeting(false);
                                                mainCommandHandler?.ClosePopups();
                                                // The screen state replays its current value on subscription,
                                                // so the id is set before the launch.
                                                string currentMeetingId=string.Empty;
                                                // A room meeting's id is used only when that meeting
                                                // has been checked in. Otherwise, or when there is
                                                // no room meeting, a checked-in personal meeting's
                                                // id is used, and failing both the light meeting id.
                                                // Example: an unchecked room meeting plus a
                                                // checked-in personal meeting gives the personal
                                                // meeting's id. If screenStateStream is null, the id
                                                // stays empty.
                                                screenStateStream?.Take(1).Subscribe(state => currentMeetingId=state.CurrentRoomMeeting.Match(m =>
                                                                                                           {
                                                                                                             if (m.HasCheckin==false)
                                                                                                             {
                                                                                                               return state.CurrentPersonalMeeting.Match(pm => pm.HasCheckin ? pm.Id : state.LightMeetingId,
                                                                                                                                                         () => state.LightMeetingId);
                                                                                                             }
                                                                                                             else
                                                                                                               return m.Id;
                                                                                                             
                                                                                                           },
                                                                                                           () => state.CurrentPersonalMeeting.Match(pm => pm.HasCheckin ? pm.Id : state.LightMeetingId,
                                                                                                                                                     () => state.LightMeetingId)));
                                                // Sends the resolved meeting id together with this
                                                // application's current id.
                                                applicationManagerCommandHandler.LaunchApplication(currentMeetingId, Id.Value);
                                              }));

      // Remove, move up and move down each forward only the current Id; removal and list order are
      // left to the command handler.
      RemoveApplication
        .Subscribe(() =>
        Task.Run(() => applicationManagerCommandHandler.RemoveApplication(Id.Value)));

      MoveApplicationUp
        .Subscribe(() =>
        Task.Run(() => applicationManagerCommandHandler.MoveApplicationUp(Id.Value)));

      MoveApplicationDown
        .Subscribe(() =>
        Task.Run(() => applicationManagerCommandHandler.MoveApplicationDown(Id.Value)));

      EditApplication
        .Subscribe(() => Task.Run(() => EditVisibility.Value = true));

      // Cancelling the dialog keeps an existing path; otherwise it clears icon and path but keeps the name.
      BrowseExeApplication.Subscribe(() =>
                                     {
                                       // The dialog offers only .exe files.
                                       var dialog = new OpenFileDialog {Filter = "Executable|*.exe"};
                                       if (dialog.ShowDialog() == true)
                                       {
                                         // The icon is extracted from the chosen executable and
                                         // stored as base64 in IconValue. It is then decoded back
                                         // for display, so both fields describe the same image.
                                         string iconValue = BaseTypeHelper.ConvertToBase64(IconHelper.ExtractIconToBiteArray(dialog.FileName));
                                         IconValue.Value = iconValue;
                                         Icon.Value      = ImageHelper.ByteArrayToImageSource(BaseTypeHelper.ConvertFromBase64(iconValue));
                                         
                                         Path.Value  = dialog.FileName;
                                         // The name is reset to the file name without its
                                         // extension, overwriting any name typed earlier. Example:
                                         // C:\Tools\Notes.exe gives Notes.
                                         Name.Value  = System.IO.Path.GetFileName(dialog.FileName)
                                                                     .Replace(System.IO.Path.GetExtension(dialog.FileName), "");
                                       }
                                       else if (string.IsNullOrEmpty(Path.Value))
                                       {
                                         IconValue.Value = string.Empty;
                                         Icon.Value      = ImageHelper.ByteArrayToImageSource(BaseTypeHelper.ConvertFromBase64(string.Empty));
                                         Path.Value      = string.Empty;
                                       }
                                     });

      BrowseIconApplication.Subscribe(() =>
                                      {
                                        try
                                        {
                                          // The user picks a PNG file, and its bytes become the
                                          // new icon.
                                          string iconValue = BaseTypeHelper.ConvertToBase64(ImageHelper.SelectPNG());
                                          IconValue.Value = iconValue;
                                          Icon.Value      = ImageHelper.ByteArrayToImageSource(BaseTypeHelper.ConvertFromBase64(iconValue));
                                        }
                                        catch (Exception)
                                        {
                                          // If picking or converting the PNG throws, the icon is
                                          // taken again from the executable at Path instead.
                                          string iconValue = BaseTypeHelper.ConvertToBase64(IconHelper.ExtractIconToBiteArray(Path.Value));
                                          IconValue.Value = iconValue;
                                          Icon.Value      = ImageHelper.ByteArrayToImageSource(BaseTypeHelper.ConvertFromBase64(iconValue));
                                        }

                                      });



      // WithLatestFrom pairs each validation with the most recent ApplicationState. A validation
      // made before the stream has produced any state is dropped.
      ValidateEditApplication
        .WithLatestFrom(applicationStream, (a, state) => new { a, state })
        .Subscribe(editAndState =>
        {
          // Starting from the latest state keeps every field that the overlay below does not set.
          var mutableState = new ApplicationMutableState(editAndState.state);
          // Overwrites id, name, path, parameter and icon from the edited fields.
          mutableState.ApplyModifier( app => app.With(id:Id.Value,name: Name.Value,path: Path.Value,parameter: Parameter.Value,iconValue: IconValue.Value));
          applicationManagerCommandHandler.EditApplication(mutableState);
          // The panel closes only after the edit has been handed to the command handler.
          EditVisibility.Value = false;
        });
    }
  }
}
