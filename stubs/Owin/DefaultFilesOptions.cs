// Stand-in for Microsoft.Owin.StaticFiles.DefaultFilesOptions: the file served for the site root.
using System.Collections.Generic;

namespace Microsoft.Owin.StaticFiles
{
    public class DefaultFilesOptions
    {
        public IList<string> DefaultFileNames { get; set; } = new List<string>();
    }
}
