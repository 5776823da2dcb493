using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The popup actor. Set by the main window before the main screen view model is built.
    /// </summary>
    public static class GalbeLixPopupCommandHandler
    {
        public static IPopupCommandHandler Instance { get; set; }
    }
}
