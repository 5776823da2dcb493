namespace Galvitia.State.Enum
{
    /// <summary>
    /// Classic desktop app or Win10 packaged app.
    /// </summary>
    public enum AppType
    {
        Classic,
        Win10
        ,
        // Names used by 008's launchers: every ordinary launch is a classic (Win32) one.
        Win32 = Classic,
        None = Classic,
        TestApp = Classic,
        Production = Classic,
        GalbeLix = Classic
    }
}
