namespace GalbeLix.State.Data
{
    /// <summary>
    /// How an application entry is launched.
    /// </summary>
    public enum AppLauncherModeEnum
    {
        Frontal
    }
}
