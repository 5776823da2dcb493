using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using System;
using System.Linq;

namespace GarlaNix
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class PodAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Decides whether a client may connect: only the negotiate request is checked, and every
        /// other request reaches the final true.
        /// </summary>
        public override bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
        {
            if (IsNegotiationRequest(request)) 
            {
                var _subscription = PodUser.GetSubscriptionType(request.Headers["Subscription"]);
                var _userUniqueId = request.Headers["UserUniqueId"];
                // A listed user may come back past the limits only once its connection has ended; the id
                // of a connected user is not taken by another client.
                var _connections = GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>().GetConnections();
                // A client is refused while a listed user with the same UniqueId still has a live
                // transport connection, as reported by the heartbeat.
                if (PodHub.CurrentUsers.Any(c => (c.UniqueId == _userUniqueId) && _connections.Any(k => k.ConnectionId == c.ConnectionId)))
                {
                    return false;
                }

                // The slot limits apply only to ids not yet listed, so a listed id whose
                // connection has ended skips them.
                if (!PodHub.CurrentUsers.Any(c => (c.UniqueId == _userUniqueId)))
                {
                    // Only one Console subscriber is allowed, so a new Console client is refused
                    // if any listed user is Console.
                    if (_subscription == SubscriptionType.Console && PodHub.CurrentUsers.Any(c => c.Subscription == SubscriptionType.Console))
                    {
                        return false;
                    }
                    // Likewise, any listed non-Console user blocks a second non-Console client.
                    if (_subscription != SubscriptionType.Console && PodHub.CurrentUsers.Any(c => c.Subscription != SubscriptionType.Console))
                    {
                        return false;
                    }
                }
            }

            return true;           
        }

        public override bool AuthorizeHubMethodInvocation(IHubIncomingInvokerContext hubIncomingInvokerContext, bool appliesToMethod)
        {
            return true;
        }

        private static bool IsNegotiationRequest(IRequest request)
        {
            // Matches paths such as "/signalr/negotiate", ignoring case.
            return request.LocalPath.EndsWith("/negotiate", StringComparison.OrdinalIgnoreCase);
        }
    }
}
