namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Skype meetings in the browser.
    /// </summary>
    public class SkypeAutomation : GenericAutomation
    {
        public static SkypeAutomation Default { get; } = new SkypeAutomation();

        public override string MeetingName => "Skype";

        /// <summary>
        /// A new array is returned on every read, so callers cannot alter the shared list.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "join.skype.com" };
    }
}
