// Stand-in for Microsoft.Owin.StaticFiles.StaticFileOptions: a folder served under a request path.
using Microsoft.Owin.FileSystems;

namespace Microsoft.Owin.StaticFiles
{
    public class StaticFileOptions
    {
        public PhysicalFileSystem FileSystem { get; set; }

        public PathString RequestPath { get; set; }
    }
}
