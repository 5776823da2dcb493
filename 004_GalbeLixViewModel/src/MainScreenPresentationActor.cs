using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// Named by the main screen view model, which reads nothing from it; nothing sets it.
    /// </summary>
    public static class MainScreenPresentationActor
    {
        public static IMainScreenPresentationActor Instance { get; set; }
    }
}
