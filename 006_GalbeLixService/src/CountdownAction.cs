/*
 * Three countdown outcomes; TerminateMeeting and ExtendMeeting reuse Close's and Extend's values.
 */
namespace GalbeLix.Service
{
    public enum CountdownAction
    {
        Close,
        Extend,
        TerminateAndDropMeeting,
        TerminateMeeting = Close,
        ExtendMeeting = Extend
    }
}
