/*
 * Configuration value carrying a single UseDesktopClient flag.
 */
namespace Galvitia.Service.Automation {
    public struct WebexAutomationConfiguration {
        public bool UseDesktopClient { get; set; }
    }
}
