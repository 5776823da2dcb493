/*
 * A meeting person plus whether their attendance is optional.
 */
namespace Galvitia.State.Data
{
    public class MeetingRequestParticipant : MeetingRequestPerson
    {
        public bool IsOptional { get; set; }
    }
}
