/*
 * Builds the OWIN pipeline for the self-hosted server, registering default files, the Whiteboard
 * plugin's static files, CORS, SignalR hubs and Web API controllers in that order.
 */
namespace GarlaNix
{
  #region Using Directives

  using System.Linq;
  using System.Net.Http.Formatting;
  using System.Net.Http.Headers;
  using System.IO;
  using Microsoft.Owin;
  using Microsoft.Owin.Cors;
  using Microsoft.Owin.FileSystems;
  using Microsoft.Owin.StaticFiles;
  using Owin;
  using Microsoft.AspNet.SignalR;
  using Microsoft.AspNet.SignalR.Hubs;
  using Path = System.IO.Path;
  using System.Web.Http;
  #endregion Using Directives


  /// <summary>
  /// Class Startup.
  /// </summary>
  internal class Startup
  {
    #region Public Methods

    /// <summary>
    /// Configurations the specified application.
    /// </summary>
    /// <param name="app">The application.</param>
    public void Configuration(IAppBuilder app)
    {
      // Create a new resolver and register it
      var resolver = new DefaultDependencyResolver();

      // The same resolver is set on GlobalHost and on the hub configuration, so these settings
      // apply to the hubs mapped below.
      var config = resolver.Resolve<Microsoft.AspNet.SignalR.Configuration.IConfigurationManager>();
      // Null removes SignalR's cap on incoming WebSocket message size.
      config.MaxIncomingWebSocketMessageSize = null;
      config.DefaultMessageBufferSize = 32;

      GlobalHost.DependencyResolver = resolver;

      var signalRHubConfig = new HubConfiguration()
      {
        EnableDetailedErrors = false,
        Resolver = resolver
      };


      // Registered before the static file middleware, so a request for the root is rewritten to
      // the Whiteboard index page before files are served.
      app.UseDefaultFiles(new DefaultFilesOptions()
      {
        DefaultFileNames = new[] { "plugins/Whiteboard/index.html" }.ToList()
      });

      // we need the plugin path instead of the template path
      var whiteboardSourcePath = WhiteboardBase.FileUtils.GetAbsolutePath(@"{AppFolder}/plugins/Whiteboard");

      // If the plugin folder is missing, no static files are served under /plugins/Whiteboard.
      if (Directory.Exists(whiteboardSourcePath))
      {
        app.UseStaticFiles(new StaticFileOptions()
        {
          FileSystem = new PhysicalFileSystem(whiteboardSourcePath),
          RequestPath = new PathString("/plugins/Whiteboard"),
        });
      }

      // CORS is added ahead of SignalR and Web API, so both answer cross-origin requests.
      app.UseCors(CorsOptions.AllowAll);

      // http://stackoverflow.com/questions/19446669/combine-owin-selfhost-web-api-and-signalr
      app.MapSignalR(signalRHubConfig);

      var httpConfig = new System.Web.Http.HttpConfiguration();

      httpConfig.MapHttpAttributeRoutes();
      // Adding text/html lets a browser that asks for HTML receive JSON from the controllers.
      httpConfig.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

      httpConfig.Routes.MapHttpRoute(
                  name: "DefaultApi",
                  routeTemplate: "api/{controller}/{id}",
                  defaults: new { id = System.Web.Http.RouteParameter.Optional }
              );

      // Routes are tried in order, so a three-segment URL that matches DefaultApi is taken by it
      // before this route is considered.
      httpConfig.Routes.MapHttpRoute(
          name: "DefaultApiWithAction",
          routeTemplate: "api/{controller}/{action}/{id}",
          defaults: new { id = System.Web.Http.RouteParameter.Optional }
      );

      app.UseWebApi(httpConfig);

    }

    #endregion Public Methods
  }
}
