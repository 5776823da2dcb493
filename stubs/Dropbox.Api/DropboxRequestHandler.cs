// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): sends the calls to the Dropbox API v2 over HTTP.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dropbox.Api
{
    /// <summary>
    /// Calls the Dropbox API v2: RPC routes on the API host (JSON in, JSON out), download and upload routes
    /// on the content host (arguments in the Dropbox-API-Arg header). Server errors and rate limits are retried.
    /// </summary>
    internal class DropboxRequestHandler
    {
        private const string ApiHost = "https://api.dropboxapi.com/2/";
        private const string ContentHost = "https://content.dropboxapi.com/2/";

        private readonly string accessToken;
        private readonly DropboxClientConfig config;

        public DropboxRequestHandler(string accessToken, DropboxClientConfig config, HttpClient httpClient)
        {
            this.accessToken = accessToken;
            this.config = config;
            HttpClient = httpClient;
        }

        public HttpClient HttpClient { get; }

        /// <summary>
        /// Calls an RPC route; <paramref name="arg"/> null sends no body. Returns the response JSON.
        /// </summary>
        public async Task<string> RpcAsync(string route, object arg)
        {
            using (var response = await SendAsync(() =>
            {
                var request = NewRequest(ApiHost + route);
                if (arg != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(arg), Encoding.UTF8, "application/json");
                return request;
            }, config.MaxRetriesOnError, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls a download route; the response body is the file content.
        /// </summary>
        public Task<HttpResponseMessage> DownloadAsync(string route, object arg)
        {
            return SendAsync(() =>
            {
                var request = NewRequest(ContentHost + route);
                request.Headers.Add("Dropbox-API-Arg", ArgHeader(arg));
                return request;
            }, config.MaxRetriesOnError, HttpCompletionOption.ResponseHeadersRead);
        }

        /// <summary>
        /// Calls an upload route with <paramref name="body"/> as content; not retried, as the stream is read once.
        /// </summary>
        public async Task<string> UploadAsync(string route, object arg, Stream body)
        {
            using (var response = await SendAsync(() =>
            {
                var request = NewRequest(ContentHost + route);
                request.Headers.Add("Dropbox-API-Arg", ArgHeader(arg));
                request.Content = new StreamContent(body ?? new MemoryStream());
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return request;
            }, 0, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        private HttpRequestMessage NewRequest(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (!string.IsNullOrEmpty(config.UserAgent))
                request.Headers.UserAgent.TryParseAdd(config.UserAgent);
            return request;
        }

        private static string ArgHeader(object arg)
        {
            // HTTP headers carry ASCII only, so other characters are sent as \u escapes.
            return JsonConvert.SerializeObject(arg, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
        }

        private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> newRequest, int retries, HttpCompletionOption completion)
        {
            for (var attempt = 0; ; attempt++)
            {
                var response = await HttpClient.SendAsync(newRequest(), completion).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return response;

                var status = (int)response.StatusCode;
                var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.Dispose();
                if ((status >= 500 || status == 429) && attempt < retries)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt + 1)).ConfigureAwait(false);
                    continue;
                }
                throw new HttpRequestException($"Dropbox API error {status} ({(HttpStatusCode)status}): {body}");
            }
        }
    }
}
