/*
 * Hosts a presentation document's URL in a ChromeApp and ties it to the messenger so other parts
 * of the program can activate, close or query it by message key. Initialize runs the base setup
 * first, then registers the handlers and hooks Started so the window opens maximized. The handlers
 * are removed again when liveToken fires.
 */
#pragma warning disable CS1998 // Mancano gli operatori await all'interno di metodi asincroni
namespace GarlaNix
{
  using System;
  using WhiteboardBase;

  /// <summary>
  /// Presentation app hosted in chrome control.
  /// </summary>
  public class Presentation : ChromeApp
  {
    #region Public Methods

    public WhiteboardBase.PresentationDocument Document { get; }
    public const string ActivatePresentation = "PresentationActivatePresentation";
    public const string StopPresentation = "PresentationStopPresentation";
    public const string GetPresentation = "PresentationGetPresentation";

    /// <summary>
    /// Initializes a new instance of the <see cref="Presentation"/> class.
    /// </summary>
    /// <param name="document">Document info</param>
    public Presentation(WhiteboardBase.PresentationDocument document) : base(document?.Url)
    {
      // A null document passes a null URL to the base constructor and leaves Document null.
      this.Document = document;
    }

    #endregion Public Methods

    #region Protected Methods

    protected override void Initialize()
    {
      base.Initialize();

      this.RegisterMessenger();
      this.Started += this.Presentation_Started;
    }

    #endregion Protected Methods

    #region Private Methods

    private void Presentation_Started(object sender, EventArgs e)
    {
      // Shows the presentation window maximized once the hosted process has started.
      SystemUtils.ShowWindow(this.AppHandle, SystemUtils.SW_SHOWMAXIMIZED);
    }

    private void RegisterMessenger()
    {
      Messenger.Default.RegisterAction(this, ActivatePresentation, () => this.Activate());
      // StopPresentation, a meeting end and a user change all lead to Dispose.
      Messenger.Default.RegisterAction(this, StopPresentation, () => this.Dispose());
      Messenger.Default.RegisterAction(this, "AppUserEndMeeting", () => this.Dispose());
      Messenger.Default.RegisterAction(this, "AppRmsUserChanged", () => this.Dispose());
      Messenger.Default.RegisterAction(this, GetPresentation, (PresentationQuery query) =>
      {
        // The query is filled only while a window handle exists; otherwise its State and Document
        // are left untouched.
        if (this.AppHandle != IntPtr.Zero)
        {
          query.State = this.isActivated ? PresentationState.Resumed : PresentationState.Suspended;
          query.Document = this.Document;
        }
      });

      this.liveToken.Register(() =>
      {
        Messenger.Default.UnregisterAction(this);
      });
    }

    #endregion Private Methods
  }
}
