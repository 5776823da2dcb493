namespace Galvitia.Service.Automation
{
    /// <summary>
    /// GoToMeeting meetings in the browser.
    /// </summary>
    public class GoToMeetingAutomation : GenericAutomation
    {
        public static GoToMeetingAutomation Default { get; } = new GoToMeetingAutomation();

        public override string MeetingName => "GoToMeeting";

        /// <summary>
        /// The property builds a new array each call; changing the returned array affects nothing
        /// else.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "gotomeeting.com" };
    }
}
