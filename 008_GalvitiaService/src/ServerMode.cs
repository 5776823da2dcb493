/*
 * How the service reaches its server: Undefined by default, Office365 or OnPremises.
 */
namespace Galvitia.Service
{
    public enum ServerMode
    {
        Undefined,
        Office365,
        OnPremises
    }
}
