using Galvitia.Service.Actors.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The whiteboard pipe server actor. Set by the main window before the main screen view model is built.
    /// </summary>
    public static class WhiteboardPipeServerCommandHandler
    {
        public static IWhiteboardPipeServerCommandHandler Instance { get; set; }
    }
}
