// Stand-in for Katana's OWIN request as SignalR.Core reads it: an HttpListener request seen as SignalR's IRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;

namespace Microsoft.Owin.Hosting
{
    internal class SignalRRequest : IRequest
    {
        private readonly HttpListenerRequest request;
        private readonly Lazy<Task<INameValueCollection>> form;

        public SignalRRequest(HttpListenerContext context)
        {
            request = context.Request;
            User = context.User;
            QueryString = new NameValues(request.QueryString);
            Headers = new NameValues(request.Headers);
            Cookies = request.Cookies.Cast<System.Net.Cookie>()
                .GroupBy(c => c.Name)
                .ToDictionary(g => g.Key, g => new Microsoft.AspNet.SignalR.Cookie(g.Key, g.First().Value, g.First().Domain, g.First().Path), StringComparer.OrdinalIgnoreCase);
            form = new Lazy<Task<INameValueCollection>>(ReadFormAsync);
        }

        public Uri Url => request.Url;

        public string LocalPath => request.Url.AbsolutePath;

        public INameValueCollection QueryString { get; }

        public INameValueCollection Headers { get; }

        public IDictionary<string, Microsoft.AspNet.SignalR.Cookie> Cookies { get; }

        public IPrincipal User { get; }

        /// <summary>
        /// Always empty here, unlike Katana, where SignalR's request Environment is the OWIN
        /// environment of the request.
        /// </summary>
        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();

        public Task<INameValueCollection> ReadForm() => form.Value;

        private async Task<INameValueCollection> ReadFormAsync()
        {
            var body = string.Empty;
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    body = await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }

            return new NameValues(HttpUtility.ParseQueryString(body));
        }
    }
}
