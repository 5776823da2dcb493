// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): the files routes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Stone;
using Newtonsoft.Json.Linq;

namespace Dropbox.Api.Files.Routes
{
    /// <summary>
    /// Routes of the files namespace.
    /// </summary>
    public class FilesUserRoutes
    {
        private readonly DropboxRequestHandler handler;

        internal FilesUserRoutes(DropboxRequestHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Lists the entries of a folder, "" being the root (files/list_folder).
        /// </summary>
        public async Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false,
            bool includeDeleted = false, bool includeHasExplicitSharedMembers = false, bool includeMountedFolders = true,
            uint? limit = null, bool includeNonDownloadableFiles = true)
        {
            var arg = new Dictionary<string, object>
            {
                ["path"] = path,
                ["recursive"] = recursive,
                ["include_media_info"] = includeMediaInfo,
                ["include_deleted"] = includeDeleted,
                ["include_has_explicit_shared_members"] = includeHasExplicitSharedMembers,
                ["include_mounted_folders"] = includeMountedFolders,
                ["include_non_downloadable_files"] = includeNonDownloadableFiles,
            };
            if (limit.HasValue)
                arg["limit"] = limit.Value;

            var json = JObject.Parse(await handler.RpcAsync("files/list_folder", arg).ConfigureAwait(false));
            var entries = ((JArray)json["entries"] ?? new JArray()).OfType<JObject>().Select(e => Metadata.FromJson(e, null)).ToList();
            return new ListFolderResult(entries);
        }

        /// <summary>
        /// Downloads a file (files/download).
        /// </summary>
        public async Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var response = await handler.DownloadAsync("files/download", new Dictionary<string, object> { ["path"] = path }).ConfigureAwait(false);
            return new DownloadResponse<FileMetadata>(response);
        }

        /// <summary>
        /// Uploads a file of up to 150 MB (files/upload); without a mode an existing file is kept and the upload fails.
        /// </summary>
        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null)
        {
            var arg = new Dictionary<string, object> { ["path"] = path };
            if (mode != null)
                arg["mode"] = mode.Tag;

            var json = JObject.Parse(await handler.UploadAsync("files/upload", arg, body).ConfigureAwait(false));
            return (FileMetadata)Metadata.FromJson(json, "file");
        }
    }
}
