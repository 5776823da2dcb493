// Stand-in for the Katana AppBuilder: holds what the Startup class configured for WebApp.
using System.Collections.Generic;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    internal class AppBuilder : IAppBuilder
    {
        public IList<string> DefaultFileNames { get; } = new List<string>();

        public IList<StaticFileOptions> StaticFiles { get; } = new List<StaticFileOptions>();

        public bool AllowAllOrigins { get; set; }

        public HttpConfiguration WebApiConfiguration { get; set; }

        public HubConfiguration SignalRConfiguration { get; private set; }

        /// <summary>
        /// This only stores the configuration, while SignalR's MapSignalR maps the hub endpoint.
        /// </summary>
        public IAppBuilder MapSignalR(HubConfiguration configuration)
        {
            SignalRConfiguration = configuration;
            return this;
        }
    }
}
