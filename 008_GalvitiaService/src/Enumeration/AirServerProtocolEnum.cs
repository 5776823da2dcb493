/*
 * Screen-mirroring protocols that a receiver can be identified by.
 */
namespace Galvitia.Service.Enumeration
{
    public enum AirServerProtocolEnum
    {
        AirPlay,
        Miracast,
        GoogleCast
    }
}
