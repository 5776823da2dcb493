namespace GalbeLix.Actor.Interface
{
    /// <summary>
    /// Actor side the main screen view model is handed; it reads no member of it.
    /// </summary>
    public interface IWindowsManagementHandler
    {
    }
}
