// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): client settings.
using System.Net.Http;

namespace Dropbox.Api
{
    /// <summary>
    /// Settings of a <see cref="DropboxClient"/>.
    /// </summary>
    public class DropboxClientConfig
    {
        public DropboxClientConfig(string userAgent, int maxRetriesOnError)
        {
            UserAgent = userAgent;
            MaxRetriesOnError = maxRetriesOnError;
        }

        /// <summary>
        /// The HTTP client used for every request; a new one when not set.
        /// </summary>
        public HttpClient HttpClient { get; set; }

        internal string UserAgent { get; }

        internal int MaxRetriesOnError { get; }
    }
}
