namespace Galvitia.State.Enum
{
    /// <summary>
    /// Classic desktop app or Win10 packaged app.
    /// </summary>
    public enum AppType
    {
        Classic,
        Win10
    }
}
