using UIAComWrapper;

namespace Galvitia.Service.Automation
{
    public partial class TeamsAutomation
    {
        /// <summary>
        /// Largest size of the small floating window (picture-in-picture) Teams shows for a meeting
        /// while its main window is not in front.
        /// </summary>
        private const int PipWindowMaxWidth = 500;
        private const int PipWindowMaxHeight = 400;

        /// <summary>
        /// Picture-in-picture windows carry the meeting document too, but they are small; the full
        /// meeting window is larger in both directions.
        /// </summary>
        public bool IsPipWindow(AutomationElement windowElement)
        {
            var bounds = windowElement.Current.BoundingRectangle;
            return bounds.Width > 0 && bounds.Width <= PipWindowMaxWidth && bounds.Height <= PipWindowMaxHeight;
        }
    }
}
