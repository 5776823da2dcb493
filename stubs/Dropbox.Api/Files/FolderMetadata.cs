// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): metadata of a folder.
namespace Dropbox.Api.Files
{
    /// <summary>
    /// Metadata of a folder.
    /// </summary>
    public class FolderMetadata : Metadata
    {
    }
}
