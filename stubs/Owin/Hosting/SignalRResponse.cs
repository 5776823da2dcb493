// Stand-in for Katana's OWIN response as SignalR.Core writes it: an HttpListener response seen as SignalR's IResponse.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hosting;

namespace Microsoft.Owin.Hosting
{
    internal class SignalRResponse : IResponse
    {
        private readonly HttpListenerResponse response;

        public SignalRResponse(HttpListenerResponse response, CancellationToken cancel)
        {
            this.response = response;
            CancellationToken = cancel;
        }

        public CancellationToken CancellationToken { get; }

        public int StatusCode
        {
            get => response.StatusCode;
            set => response.StatusCode = value;
        }

        public string ContentType
        {
            get => response.ContentType;
            set => response.ContentType = value;
        }

        public void Write(ArraySegment<byte> data) => response.OutputStream.Write(data.Array, data.Offset, data.Count);

        public Task Flush() => response.OutputStream.FlushAsync();
    }
}
