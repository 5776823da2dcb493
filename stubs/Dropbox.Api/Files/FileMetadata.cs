// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): metadata of a file.
namespace Dropbox.Api.Files
{
    /// <summary>
    /// Metadata of a file.
    /// </summary>
    public class FileMetadata : Metadata
    {
    }
}
