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
        UserAppointment = Personal
    }
}
