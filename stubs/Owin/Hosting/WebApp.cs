// Stand-in for Microsoft.Owin.Hosting.WebApp: runs a Startup class and serves its pipeline on HttpListener
// (static files, default file, CORS headers and preflight, SignalR hubs under /signalr through SignalR.Core's
// HubDispatcher, and Web API).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private const string SignalRPath = "/signalr";

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance(typeof(TStartup), true);
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });

            var listener = new HttpListener();
            listener.Prefixes.Add(url.Replace("://*:", "://+:").TrimEnd('/') + "/");
            listener.Start();

            var server = app.WebApiConfiguration != null ? new HttpServer(app.WebApiConfiguration) : null;
            var invoker = server != null ? new HttpMessageInvoker(server) : null;
            var cts = new CancellationTokenSource();
            if (app.SignalRConfiguration != null)
            {
                // As Katana's MapSignalR does when the host brings no data protection of its own.
                var protectedData = new DefaultProtectedData();
                app.SignalRConfiguration.Resolver.Register(typeof(IProtectedData), () => protectedData);
                app.SignalRConfiguration.Resolver.InitializeHost(typeof(TStartup).FullName, cts.Token);
            }

            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        return;
                    }

                    _ = Task.Run(() => ServeAsync(app, invoker, context, cts.Token));
                }
            });

            return new Host(listener, invoker, cts);
        }

        private static async Task ServeAsync(AppBuilder app, HttpMessageInvoker invoker, HttpListenerContext context, CancellationToken cancel)
        {
            var response = context.Response;
            try
            {
                if (app.AllowAllOrigins)
                {
                    var origin = context.Request.Headers["Origin"];
                    response.AddHeader("Access-Control-Allow-Origin", origin ?? "*");
                    if (origin != null)
                    {
                        response.AddHeader("Access-Control-Allow-Credentials", "true");
                    }

                    var preflight = context.Request.Headers["Access-Control-Request-Method"];
                    if (context.Request.HttpMethod == "OPTIONS" && preflight != null)
                    {
                        response.AddHeader("Access-Control-Allow-Methods", preflight);
                        var headers = context.Request.Headers["Access-Control-Request-Headers"];
                        if (headers != null)
                        {
                            response.AddHeader("Access-Control-Allow-Headers", headers);
                        }

                        return;
                    }
                }

                var path = context.Request.Url.AbsolutePath;
                // Only the root path and the first default name are tried here, while Katana's
                // default files middleware tries every name in any requested folder.
                if (path == "/" && app.DefaultFileNames.Any())
                {
                    path = "/" + app.DefaultFileNames.First().TrimStart('/');
                }

                // Static files, SignalR, then Web API run in this fixed order whatever order
                // Startup registered them in, while Katana runs middleware in registration order.
                var file = app.StaticFiles
                    .Where(s => path.StartsWith(s.RequestPath.Value + "/", StringComparison.OrdinalIgnoreCase))
                    .Select(s => Path.Combine(s.FileSystem.Root, path.Substring(s.RequestPath.Value.Length + 1)))
                    .FirstOrDefault(File.Exists);
                if (file != null)
                {
                    // Any method is served and no Content-Type is set, unlike Katana's static
                    // files, which answer GET and HEAD with a type from the extension.
                    var bytes = File.ReadAllBytes(file);
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false);
                    return;
                }

                var hubs = app.SignalRConfiguration;
                if (hubs != null && (path.Equals(SignalRPath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(SignalRPath + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    var dispatcher = new HubDispatcher(hubs);
                    dispatcher.Initialize(hubs.Resolver);
                    var hostContext = new HostContext(new SignalRRequest(context), new SignalRResponse(response, cancel));
                    // As Katana's SignalR middleware: Authorize registers the hubs the client names and runs their authorization.
                    if (!dispatcher.Authorize(hostContext.Request))
                    {
                        response.StatusCode = 403;
                        return;
                    }

                    await dispatcher.ProcessRequest(hostContext).ConfigureAwait(false);
                    return;
                }

                if (invoker == null)
                {
                    response.StatusCode = 404;
                    return;
                }

                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                }

                foreach (var key in context.Request.Headers.AllKeys)
                {
                    if (!request.Headers.TryAddWithoutValidation(key, context.Request.Headers[key]))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(key, context.Request.Headers[key]);
                    }
                }

                using (var answer = await invoker.SendAsync(request, cancel).ConfigureAwait(false))
                {
                    response.StatusCode = (int)answer.StatusCode;
                    if (answer.Content != null)
                    {
                        response.ContentType = answer.Content.Headers.ContentType?.ToString();
                        var bytes = await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false);
                    }
                }
            }
            catch
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private sealed class Host : IDisposable
        {
            private readonly HttpListener listener;
            private readonly HttpMessageInvoker invoker;
            private readonly CancellationTokenSource cts;

            public Host(HttpListener listener, HttpMessageInvoker invoker, CancellationTokenSource cts)
            {
                this.listener = listener;
                this.invoker = invoker;
                this.cts = cts;
            }

            public void Dispose()
            {
                cts.Cancel();
                listener.Close();
                invoker?.Dispose();
            }
        }
    }
}
