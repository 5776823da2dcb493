// Stand-in for Owin's IAppBuilder: what a Startup class asked the pipeline for, in the order asked.
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    public interface IAppBuilder
    {
        IList<string> DefaultFileNames { get; }

        IList<StaticFileOptions> StaticFiles { get; }

        bool AllowAllOrigins { get; set; }

        HttpConfiguration WebApiConfiguration { get; set; }

        HubConfiguration SignalRConfiguration { get; }

        /// <summary>
        /// A member here rather than an extension, so SignalR.Core's own MapSignalR (built against the
        /// strong-named Owin) is not looked at. The real SignalR middleware needs the Katana runtime, which is
        /// not served: WebApp hands requests under /signalr to SignalR.Core's hub dispatcher itself.
        /// </summary>
        IAppBuilder MapSignalR(HubConfiguration configuration);
    }
}
