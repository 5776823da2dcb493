/*
 * Gives the generic browser-meeting automation Zoho's display name and the host address fragment
 * that names its meetings.
 */
namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Zoho meetings in the browser.
    /// </summary>
    public class ZohoAutomation : GenericAutomation
    {
        /// <summary>
        /// A single shared instance, created once when the class is first used.
        /// </summary>
        public static ZohoAutomation Default { get; } = new ZohoAutomation();

        public override string MeetingName => "Zoho";

        public override string[] MeetingHostUrls => new[] { "meet.zoho." };
    }
}
