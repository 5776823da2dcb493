/*
 * Holds the clean-up and webcam-window flags and the clean-up timeout as an immutable record; With
 * copies it, replacing only the values passed.
 */
namespace GalbeLix.State.SubState
{
    public class WindowsManagementState
    {
        public bool UserCleanUpRunning { get; }

        public bool SessionCleanUpRunning { get; }

        public int CleanUpTimeout { get; }

        public bool DisplayWebcamWindow { get; }

        public WindowsManagementState(bool userCleanUpRunning, bool sessionCleanUpRunning, int cleanUpTimeout, bool displayWebcamWindow)
        {
            UserCleanUpRunning = userCleanUpRunning;
            SessionCleanUpRunning = sessionCleanUpRunning;
            CleanUpTimeout = cleanUpTimeout;
            DisplayWebcamWindow = displayWebcamWindow;
        }

        /// <summary>
        /// Null keeps each value; false and 0 are real values, so With(cleanUpTimeout: 0) sets the
        /// timeout to zero rather than keeping it.
        /// </summary>
        public WindowsManagementState With(bool? userCleanUpRunning = null, bool? sessionCleanUpRunning = null, int? cleanUpTimeout = null, bool? displayWebcamWindow = null)
        {
            return new WindowsManagementState(
                userCleanUpRunning ?? UserCleanUpRunning,
                sessionCleanUpRunning ?? SessionCleanUpRunning,
                cleanUpTimeout ?? CleanUpTimeout,
                displayWebcamWindow ?? DisplayWebcamWindow);
        }
    }
}
