/*
 * Lifecycle states of a mirroring server; Unknown is the zero default.
 */
namespace Galvitia.Service.Enumeration
{
    public enum AirServerStateEnum
    {
        Unknown,
        Created,
        Destroyed
    }
}
