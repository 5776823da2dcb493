/*
 * Conference type as text, a participant list, and the current search term.
 */
namespace Galvitia.State
{
    public class VideoConferenceState
    {
        public string ConferenceType { get; set; }
        public string[] Participants { get; set; }
        
        public string SearchTerm { get; set; }
    }
}
