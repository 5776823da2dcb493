/*
 * A hub user record with id, nickname, subscription kind and token; ConnectionTime defaults to the
 * local time at construction.
 */
using System;

namespace Galvitia.State.Data
{
    public class PodHubUserData
    {
        public enum SubscriptionType
        {
            /// <summary>
            /// Console and LocalHardware share the value 1, so a value of 1 may print as either
            /// name.
            /// </summary>
            Unknown = 0,
            Console = 1,
            // The room console's own connection, as the whiteboard reports it.
            LocalHardware = Console,
            Free = 2,
            Enterprise = 3,
            EduTeacher = 4,
        }

        public string UniqueId { get; set; }
        public DateTime ConnectionTime { get; set; } = DateTime.Now;
        public string NickName { get; set; }
        public SubscriptionType Subscription { get; set; }
        public string RmsToken { get; set; }
    }
}
