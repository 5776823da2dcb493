namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Dialpad meetings in the browser.
    /// </summary>
    public class DialpadAutomation : GenericAutomation
    {
        public static DialpadAutomation Default { get; } = new DialpadAutomation();

        public override string MeetingName => "Dialpad";

        /// <summary>
        /// A new array is returned on every read, so callers cannot alter the shared host list.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "meetings.dialpad.com" };
    }
}
