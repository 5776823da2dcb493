using Galvitia.Service.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The main actor as the screens' command handler. Set by the main window before the main screen view model is built.
    /// </summary>
    public static class GalbeLixMainCommandHandler
    {
        public static IMainCommandHandler Instance { get; set; }
    }
}
