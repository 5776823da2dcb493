/*
 * Name and email of an appointment's organizer or participant.
 */
namespace Galvitia.State.Data
{
    public class MeetingRequestPerson
    {
        public string FullName { get; set; }
        public string Email { get; set; }
    }
}
