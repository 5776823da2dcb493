using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Linq;

namespace GarlaNix
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class PodAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Only negotiate requests are checked. An already connected UniqueId passes, and otherwise
        /// at most one Console user and one non-Console user are admitted.
        /// </summary>
        public override bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
        {
            if (IsNegotiationRequest(request)) 
            {
                var _subscription = PodUser.GetSubscriptionType(request.Headers["Subscription"]);
                var _userUniqueId = request.Headers["UserUniqueId"];

                if (!PodHub.CurrentUsers.Any(c => (c.UniqueId == _userUniqueId)))
                {
                    if (_subscription == SubscriptionType.Console && PodHub.CurrentUsers.Any(c => c.Subscription == SubscriptionType.Console))
                    {
                        return false;
                    }
                    if (_subscription != SubscriptionType.Console && PodHub.CurrentUsers.Any(c => c.Subscription != SubscriptionType.Console))
                    {
                        return false;
                    }
                }
            }

            return true;           
        }

        /// <summary>
        /// Every hub method call is allowed once connected.
        /// </summary>
        public override bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod)
        {
            return true;
        }

        private static bool IsNegotiationRequest(IRequest request)
        {
            return request.LocalPath.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase);
        }
    }
}
