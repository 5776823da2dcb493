namespace GalbeLix.Actor
{
    /// <summary>
    /// Keys of the messages sent to the statistics worker and to the whiteboard app.
    /// </summary>
    public static class IntProtocolMessage
    {
        public const string StatsWhiteboardStarted = "StatsWhiteboardStarted";

        public const string StatsMeetingStarted = "StatsMeetingStarted";

        public const string CloseMeetingExpirationPopUp = "CloseMeetingExpirationPopUp";
    }
}
