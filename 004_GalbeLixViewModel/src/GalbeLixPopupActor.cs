using GalbeLix.Actor.Interface;

namespace GalbeLix.ViewModel
{
    /// <summary>
    /// Named by the main screen view model, which reads nothing from it; nothing sets it.
    /// </summary>
    public static class GalbeLixPopupActor
    {
        public static IPopupActor Instance { get; set; }
    }
}
