namespace Galvitia.State.Enum
{
    /// <summary>
    /// Values are explicit so stored numbers keep their meaning.
    /// </summary>
    public enum ApplicationType
    {
        Normal = 0,
        VideoConference = 1,
        FileManager = 2

    }
}
