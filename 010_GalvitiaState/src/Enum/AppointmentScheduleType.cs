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
        Local
    }
}
