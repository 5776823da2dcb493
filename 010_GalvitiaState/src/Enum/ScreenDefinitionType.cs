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
    }
}
