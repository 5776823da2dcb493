// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): result of listing a folder.
using System.Collections.Generic;

namespace Dropbox.Api.Files
{
    /// <summary>
    /// Entries of a folder listing.
    /// </summary>
    public class ListFolderResult
    {
        internal ListFolderResult(IList<Metadata> entries)
        {
            Entries = entries;
        }

        public IList<Metadata> Entries { get; }
    }
}
