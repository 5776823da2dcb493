namespace Galvitia.Service.Automation
{
    /// <summary>
    /// TrueConf meetings in the browser.
    /// </summary>
    public class TrueConfAutomation : GenericAutomation
    {
        public static TrueConfAutomation Default { get; } = new TrueConfAutomation();

        public override string MeetingName => "TrueConf";

        /// <summary>
        /// Each read returns a fresh array; the list cannot be changed from outside.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "trueconf.com" };
    }
}
