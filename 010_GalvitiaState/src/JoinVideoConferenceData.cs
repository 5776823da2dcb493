/*
 * Mutable holder for a join ID, a join password and an optional conference type, which stays null
 * until assigned.
 */
using Galvitia.Core;
using Galvitia.State.Enum;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Timers;

namespace Galvitia.State
{
    public class JoinVideoConferenceData
    {
        
        public JoinVideoConferenceData()
        {
        }

        public string JoinId { get; set; }

        public string JoinPassword { get; set; }
        
        public ConferenceSystemType? ConferenceType { get; set; }
    }
}
