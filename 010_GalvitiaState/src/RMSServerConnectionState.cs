/*
 * Holds a server URL, a meeting ID and two PINs; the setters are protected, so after construction
 * only derived classes can change them.
 */
using System;

namespace Galvitia.State
{
    public class RMSServerConnectionState
    {
        public String ServerUrl { get; protected set; }
        public String MeetingId { get; protected set; }
        public String PIN { get; protected set; }
        public String ModeratorPIN { get; protected set; }

        public RMSServerConnectionState(string serverUrl, string meetingId, string pin, string moderatorPIN)
        {
            this.ServerUrl = serverUrl;
            this.MeetingId = meetingId;
            this.PIN = pin;
            this.ModeratorPIN = moderatorPIN;
        }
    }
}
