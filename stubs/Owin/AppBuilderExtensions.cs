// Stand-in for the Katana IAppBuilder extensions (UseDefaultFiles, UseStaticFiles, UseCors, UseWebApi).
using System.Linq;
using System.Web.Http;
using Microsoft.Owin.Cors;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseDefaultFiles(this IAppBuilder app, DefaultFilesOptions options)
        {
            foreach (var name in options.DefaultFileNames)
            {
                app.DefaultFileNames.Add(name);
            }

            return app;
        }

        public static IAppBuilder UseStaticFiles(this IAppBuilder app, StaticFileOptions options)
        {
            app.StaticFiles.Add(options);
            return app;
        }

        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // Options other than AllowAll disable CORS here, while Katana applies their policy.
            app.AllowAllOrigins = options == CorsOptions.AllowAll;
            return app;
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.WebApiConfiguration = configuration;
            return app;
        }
    }
}
