namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Amazon Chime meetings in the browser.
    /// </summary>
    public class AmazonChimeAutomation : GenericAutomation
    {
        public static AmazonChimeAutomation Default { get; } = new AmazonChimeAutomation();

        public override string MeetingName => "Amazon Chime";

        public override string[] MeetingHostUrls => new[] { "chime.aws" };
    }
}
