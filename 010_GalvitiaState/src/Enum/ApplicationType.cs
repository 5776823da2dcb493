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
        ,
        // Names used by 008's launchers and window placement.
        Regular = Normal,
        Local = Normal,
        Web = Normal,
        BROWSER = Normal,
        VC = VideoConference,
        Conference = VideoConference,
        ConferenceSystem = VideoConference,
        Zoom = VideoConference,
        Primary = VideoConference,
        Secondary = 3,
        Presentation = 4,
        // Names the room program uses.
        Default = Normal,
        Window = Normal
    }
}
