/*
 * Appointment scope; None and Default share 0, so Internal is 1.
 */
namespace Galvitia.State.Enum
{
    public enum AppointmentScope
    {
        Undefined,
        None = Undefined,
        Internal,
        External,
        Default = Undefined
    }
}
