namespace Galvitia.State.Enum
{
    /// <summary>
    /// None is -1, so the default value 0 means Main, not "no screen".
    /// </summary>
    public enum ScreenDefinitionType
    {
        None = -1,
        Main,
        Extended,
        Console
        ,
        // Names used by 008's automation: the room screen and the second screen.
        Primary = Main,
        Whiteboard = Main,
        Extend = Extended,
        Secondary = Extended,
        SecondaryLeft = Extended,
        SecondaryRight = Extended,
        Presentation = Extended,
        // Screens the room program leaves out of screen sharing.
        Taskbar = 3,
        Hdmi = 4,
        // The touch panel GalbeLix's taskbar opens the trackpad and keyboard on.
        Panel = Console,
        // A screen GalbeLix records at start and keeps in that role when reloading calls it a touch panel.
        Sizeable = 5
    }
}
