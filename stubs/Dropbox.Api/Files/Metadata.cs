// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): metadata of a file, folder or deleted entry.
using Newtonsoft.Json.Linq;

namespace Dropbox.Api.Files
{
    /// <summary>
    /// Metadata of an entry; <see cref="FileMetadata"/> and <see cref="FolderMetadata"/> for files and folders.
    /// </summary>
    public class Metadata
    {
        public string Name { get; internal set; }

        public string PathDisplay { get; internal set; }

        public bool IsFile => this is FileMetadata;

        public bool IsFolder => this is FolderMetadata;

        /// <summary>
        /// Reads an entry of the API's JSON; its ".tag" tells the kind, a missing tag means <paramref name="defaultTag"/>.
        /// </summary>
        internal static Metadata FromJson(JObject json, string defaultTag)
        {
            Metadata metadata;
            switch ((string)json[".tag"] ?? defaultTag)
            {
                case "file":
                    metadata = new FileMetadata();
                    break;
                case "folder":
                    metadata = new FolderMetadata();
                    break;
                default:
                    metadata = new Metadata();
                    break;
            }
            metadata.Name = (string)json["name"];
            metadata.PathDisplay = (string)json["path_display"];
            return metadata;
        }
    }
}
