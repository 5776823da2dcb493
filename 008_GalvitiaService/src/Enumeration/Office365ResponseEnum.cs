/*
 * Result codes returned by the Office 365 parameter check; OK is zero.
 */
namespace Galvitia.Service.Enumeration
{
    public enum Office365ResponseEnum
    {
        OK,
        Err_401,
        Err_404,
        Err_Global,
        Err_Timeout
    }
}
