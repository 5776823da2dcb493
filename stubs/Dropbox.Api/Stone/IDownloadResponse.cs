// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): response of a download route.
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api.Stone
{
    /// <summary>
    /// A downloaded file's content.
    /// </summary>
    public interface IDownloadResponse<TResponse>
    {
        Task<Stream> GetContentAsStreamAsync();
    }
}
