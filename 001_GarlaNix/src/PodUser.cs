/*
 * Describes a connected user: connection and unique IDs set on the PodDevice base, a nickname, an
 * email and a subscription tier. The full constructor converts its raw subscription string through
 * GetSubscriptionType, and the parameterless one leaves every property at its default.
 */
using System;
using WhiteboardBase;

namespace GarlaNix
{
    public class PodUser : PodDevice
    {
        public string NickName { get; set; }
        public string Email { get; set; }
        public SubscriptionType Subscription { get; set; }
        public PodUser(string connectionId, string uniqueId, string nickName, string subscription, string email)
        {
            ConnectionId = connectionId;
            UniqueId = uniqueId;
            NickName = nickName;
            Email = email;
            Subscription = GetSubscriptionType(subscription);
        }
        public PodUser() { }

        /// <summary>
        /// Four fixed identifier strings map straight to members. Any other value is tried with
        /// Enum.TryParse as a member name or number, case-sensitively, and null or an unmatched
        /// string yields Unknown. For example, "Free" returns Free but "free" returns Unknown.
        /// </summary>
        public static SubscriptionType GetSubscriptionType(string subscription)
        {
            switch (subscription)
            {
                case "4033ee39-925d-49f9-882e-47c6d2315fcf":
                    return SubscriptionType.Console;
                case "ce45fecb-3a25-43b7-b64a-880f65cf1d77":
                    return SubscriptionType.Free;
                case "2494a8cf-54f1-4770-8309-9ddffab45dd4":
                    return SubscriptionType.Enterprise;
                case "0ae68820-6b05-4eb0-a0c4-77271f748ebd":
                    return SubscriptionType.EduTeacher;

                default:
                    if(Enum.TryParse<SubscriptionType>(subscription, out SubscriptionType result))
                    {
                        return result;
                    }
                    break;
            }
            return SubscriptionType.Unknown;
        }
    }
}
