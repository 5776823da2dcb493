namespace Galvitia.State
{
    /// <summary>
    /// Whether the whiteboard is launched for a room or a personal user.
    /// </summary>
    public enum LaunchWhiteboardState
    {
        Undefined,
        Room,
        Personal,
        RoomMeeting = Room,
        PersonalMeeting = Personal,
        // Where the room screen asks to open the whiteboard; the main actor shows it without a meeting.
        Home = 3,
        Workspace,
        Spotlight,
        InstantMeetingExtension
    }
}
