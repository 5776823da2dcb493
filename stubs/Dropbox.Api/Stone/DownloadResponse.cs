// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): response of a download route.
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dropbox.Api.Stone
{
    /// <summary>
    /// Reads the content from the HTTP response of a download route.
    /// </summary>
    internal class DownloadResponse<TResponse> : IDownloadResponse<TResponse>
    {
        private readonly HttpResponseMessage response;

        public DownloadResponse(HttpResponseMessage response)
        {
            this.response = response;
        }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return response.Content.ReadAsStreamAsync();
        }
    }
}
