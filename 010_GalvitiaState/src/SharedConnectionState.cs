/*
 * Settable meeting server details: URL, meeting id, PIN, moderator PIN and auth token, all null at
 * start.
 */
namespace Galvitia.State
{
    public class SharedConnectionState
    {
        public string ServerUrl { get; set; }

        public string MeetingId { get; set; }

        public string PIN { get; set; }

        public string ModeratorPIN { get; set; }

        public string AuthToken { get; set; }
    }
}
