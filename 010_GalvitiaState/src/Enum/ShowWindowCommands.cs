namespace Galvitia.State.Enum
{
    /// <summary>
    /// Numbers match the Win32 ShowWindow commands and must not be renumbered.
    /// </summary>
    public enum ShowWindowCommands
    {
        Hide = 0,
        Normal = 1,
        Minimized = 2,
        Maximized = 3,
        ShowNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActive = 7,
        ShowNA = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimize = 11
    }
}
