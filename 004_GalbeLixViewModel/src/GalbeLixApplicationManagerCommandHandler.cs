using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The application manager actor. Set by the main window before the main screen view model is built.
    /// </summary>
    public static class GalbeLixApplicationManagerCommandHandler
    {
        public static IApplicationManagerCommandHandler Instance { get; set; }
    }
}
