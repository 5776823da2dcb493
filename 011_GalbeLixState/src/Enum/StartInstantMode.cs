/*
 * Instant start modes; AlwaysStart and Presence share the values of Always and WhenFree.
 */
namespace GalbeLix.State.Enum
{
    public enum StartInstantMode
    {
        Always, WhenFree, OngoingCheck, None,
        AlwaysStart = Always, Presence = WhenFree
    }
}
