/*
 * Three wireless presentation modes; default(WirelessPresentationEnum) is AlwaysOn, value 0.
 */
namespace GalbeLix.State.Enum
{
    public enum WirelessPresentationEnum 
    {
        AlwaysOn, OnSession, Disabled
    }
}
