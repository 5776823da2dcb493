namespace Galvitia.State.Enum
{
    /// <summary>
    /// Room or personal appointment; Undefined is the default.
    /// </summary>
    public enum AppointmentType
    {
        Undefined,
        Room,
        Personal,
        // Name GalbeLix's view models use.
        ROOM = Room
    }
}
