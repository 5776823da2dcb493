namespace Galvitia.State.Enum
{
    /// <summary>
    /// Room or personal appointment; Undefined is the default.
    /// </summary>
    public enum AppointmentType
    {
        Undefined,
        Room,
        RoomAppointment = Room,
        Personal,
        UserAppointment = Personal,
        // An instant appointment of the room program; nothing else has this type.
        Instant = 3,
        // Names the room program uses for the types above.
        Public = Room,
        PersonalBooking = Personal,
        Shared = Personal,
        RecurringAppointment = Personal,
        ROOM = Room
    }
}
