namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Whereby meetings in the browser.
    /// </summary>
    public class WherebyAutomation : GenericAutomation
    {
        public static WherebyAutomation Default { get; } = new WherebyAutomation();

        public override string MeetingName => "Whereby";

        /// <summary>
        /// A new array is built per read, so the host list stays fixed.
        /// </summary>
        public override string[] MeetingHostUrls => new[] { "whereby.com" };
    }
}
