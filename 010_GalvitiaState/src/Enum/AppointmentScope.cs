namespace Galvitia.State.Enum
{
    /// <summary>
    /// Whether an appointment is internal or external.
    /// </summary>
    public enum AppointmentScope
    {
        Undefined,
        Internal,
        External,
        Default = Undefined
    }
}
