namespace Galvitia.Service.Automation
{
    /// <summary>
    /// Configuration of a Teams Call
    /// </summary>
    public struct TeamsAutomationConfiguration
    {
        /// <summary>
        /// Flag that decides whether client or web for should be used.
        /// </summary>
        public bool UseDesktopClient { get; set; }
    }
}
