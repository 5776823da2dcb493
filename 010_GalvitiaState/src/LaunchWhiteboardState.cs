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
        PersonalMeeting = Personal
    }
}
