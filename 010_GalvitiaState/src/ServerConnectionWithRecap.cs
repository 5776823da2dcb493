/*
 * Adds an auth token, a whiteboard-opening flag and two recap choices to the base server
 * connection; the URL, meeting id and PINs go to the base constructor.
 */
namespace Galvitia.State
{
    public class ServerConnectionWithRecap : RMSServerConnectionState
    {
        public string AuthToken { get; set; }

        /// <summary>
        /// Null means no choice has been made, which is distinct from false.
        /// </summary>
        public bool? CreateRecap { get; set; } = null;

        public bool? CreateRecapOnExit { get; set; } = null;

        public bool DoNotOpenWhiteboard { get; set; }

        public ServerConnectionWithRecap(string serverUrl, string meetingId, string pin, string moderatorPIN, bool doNotOpenWhiteboard)
            : base(serverUrl, meetingId, pin, moderatorPIN) 
        { 
            DoNotOpenWhiteboard = doNotOpenWhiteboard;
        }
    }
}
