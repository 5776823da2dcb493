/*
 * Serves GET api/Pod, which returns an anonymous snapshot built from the pod server registered
 * under the key "UserServer": its first non-console user, its connection URL and its started flag.
 * The snapshot also carries the machine's name, its hardware id and the BLE proximity setting. A
 * private helper reads the client IP from whichever hosting context stored it in the request
 * properties.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using WhiteboardBase;

namespace GarlaNix.Controllers
{
    public class PodController : ApiController
    {
        /// <summary>
        /// Gestisce la richiesta GET
        /// </summary>
        [Route("api/Pod")]
        [HttpGet]
        public IHttpActionResult Get(CancellationToken cancel)
        {
            // The server is resolved again on each request and may be null, so every use below
            // guards with ?. and IsStarted falls back to false instead of throwing.
            var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");

            return Ok(new
            {
                User = userServer?.Users?.FirstOrDefault(u => u.Subscription != SubscriptionType.Console),
                ComputerName = SystemUtils.GetMachineComputerDescriptionOrName(),
                MachineId = UHWIDEngine.UID,
                ConnectionUrl = userServer?.ConnectionUrl,
                IsStarted = userServer != null ? userServer.IsStarted : false,
                BleProximityEnabled = ApplicationManager.Default.BleProximityEnabled
            });
        }

        private static string GetClientIpAddress(HttpRequestMessage request)
        {
            var ownInContextKey = "MS_HttpContext";
            var webOwinContextKey = "MS_OwinContext";
            var selfHostINContextKey = "System.ServiceModel.Channels.RemoteEndpointMessageProperty";
            // Contexts are tried in order: ASP.NET HttpContext, self-hosted OWIN, then the WCF
            // remote endpoint. The first present, non-null entry wins, and null means none
            // matched. Members are bound at run time through dynamic, so an entry without them
            // throws only then.
            if (request.Properties.ContainsKey(ownInContextKey))
            {
                var owinContext = request.Properties[ownInContextKey] as dynamic;

                if (owinContext != null)
                {
                    return owinContext.Request.UserHostAddress;
                }
            }

            if (request.Properties.ContainsKey(webOwinContextKey)) // Self Hosted OWIN
            {
                var owinContext = request.Properties[webOwinContextKey] as dynamic;
                if (owinContext != null)
                {
                    return owinContext.Request.RemoteIpAddress;
                }
            }

            if (request.Properties.ContainsKey(selfHostINContextKey))
            {
                var selfHostContext = request.Properties[selfHostINContextKey] as dynamic;
                if (selfHostContext != null)
                {
                    return selfHostContext.Address;
                }
            }

            return null;
        }
    }
}
