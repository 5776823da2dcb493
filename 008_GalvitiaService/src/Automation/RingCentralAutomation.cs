namespace Galvitia.Service.Automation
{
    /// <summary>
    /// RingCentral meetings in the browser.
    /// </summary>
    public class RingCentralAutomation : GenericAutomation
    {
        public static RingCentralAutomation Default { get; } = new RingCentralAutomation();

        public override string MeetingName => "RingCentral";

        /// <summary>
        /// Each read returns a fresh array, so changes made by a caller are never shared.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "ringcentral.com" };
    }
}
