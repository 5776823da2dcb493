/*
 * Window show states whose numbers, 0 to 11, equal the Win32 ShowWindow SW_* constants, so each
 * value matches what that API expects.
 */
namespace Galvitia.State.Enum
{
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
        ,
        // Other names for the same Win32 SW_* values.
        SW_HIDE = Hide,
        /// <summary>
        /// Aliases share numbers, so converting a value back to text may give any of its names.
        /// </summary>
        SW_SHOWNORMAL = Normal,
        ShowMinimized = Minimized,
        MINIMIZED = Minimized,
        SW_SHOWMINIMIZED = Minimized,
        Maximize = Maximized,
        ShowMaximized = Maximized,
        SHOWMAXIMIZED = Maximized,
        SW_MAXIMIZE = Maximized,
        SHOWNOACTIVATE = ShowNoActivate,
        SW_SHOWNOACTIVATE = ShowNoActivate,
        SW_MINIMIZE = Minimize,
        RESTORE = Restore,
        SW_RESTORE = Restore,
        SW_FORCEMINIMIZE = ForceMinimize
    }
}
