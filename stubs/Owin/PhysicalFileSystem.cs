// Stand-in for Microsoft.Owin.FileSystems.PhysicalFileSystem: files under a folder on disk.
namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem
    {
        public PhysicalFileSystem(string root)
        {
            Root = root;
        }

        public string Root { get; }
    }
}
