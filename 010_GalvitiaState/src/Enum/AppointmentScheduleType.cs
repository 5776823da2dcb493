namespace Galvitia.State.Enum
{
    /// <summary>
    /// How an appointment came into being.
    /// </summary>
    public enum AppointmentScheduleType
    {
        Instant,
        Immediate = Instant,
        Default = Instant,
        Booked,
        Normal = Booked,
        Local,
        // Names the room program uses: an instant meeting is made once, a booked one by its creator.
        Once = Instant,
        Creator = Booked,
        Attendee = Local
    }
}
