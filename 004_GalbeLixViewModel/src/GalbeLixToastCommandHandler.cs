using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The toast actor. Set by the main window before the main screen view model is built.
    /// </summary>
    public static class GalbeLixToastCommandHandler
    {
        public static IToastCommandHandler Instance { get; set; }
    }
}
