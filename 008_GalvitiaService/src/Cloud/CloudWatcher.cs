/*
 * Keeps one file watcher per cloud-managed file and uploads that file through its cloud service
 * when it changes on disk. StartMonitor builds a CloudFileWatcher for a folder and file name. If a
 * watcher already exists for the combined path, StartMonitor only moves that watcher's
 * LastDownloadTime to now. OnChanged runs on watcher threads and skips uploads for five seconds
 * after that stamp, so writes made by a download are not sent straight back. OnError removes and
 * disposes a failing watcher, and Dispose tears all of them down; every change to the shared list
 * happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galvitia.Core;
using Galvitia.Service.Interface.Cloud;

namespace Galvitia.Service.Cloud
{
    public class CloudWatcher : IDisposable
    {
        /// <summary>
        /// Shared between StartMonitor, OnError and Dispose, and used as their lock object; entries
        /// are told apart by FilePath.
        /// </summary>
        private readonly List<CloudFileWatcher> _watchers = new List<CloudFileWatcher>();

        public void Dispose()
        {
            lock (_watchers)
            {
                _watchers.ForEach(w => w.Dispose());
                _watchers.Clear();
            }
        }

        public void StartMonitor(string path, ICloudService cloudService, ADManagerFile adManagerFile)
        {
            var filePath = Path.Combine(path, adManagerFile.Name);

            lock (_watchers)
            {
                // A repeat call for the same path counts as a fresh download: the stamp moves to
                // now and opens a new five-second window in which changes are not uploaded.
                if (_watchers.Any(w => w.FilePath == filePath))
                {
                    _watchers.First(w => w.FilePath == filePath).LastDownloadTime = DateTime.Now;
                    return;
                }

                var watcher = new CloudFileWatcher(path, cloudService, adManagerFile);

                watcher.Changed += OnChanged;
                watcher.Error += OnError;

                _watchers.Add(watcher);
            }
        }
        /// <summary>
        /// Events are raised on FileSystemWatcher threads, while the watcher list is changed
        /// under a lock.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // Only content changes lead to an upload; the filter set on the watcher can also
            // report other change types.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }

            try
            {
                var watcher = (CloudFileWatcher)sender;

                // watch out: check download completed within N seconds

                if (DateTime.Now.Subtract(watcher.LastDownloadTime).TotalSeconds > 5)
                {
                    // Example: with LastDownloadTime at 10:00:00, a write at 10:00:03 is ignored
                    // and one at 10:00:07 uploads. The call is not awaited, so the catch below
                    // sees only exceptions thrown before it returns.
                    watcher.CloudService.TryUploadFileAsync(watcher.ManagerFile, e.FullPath, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(CloudWatcher) + "." + nameof(this.OnChanged));
            }
        }
        private void OnError(object sender, ErrorEventArgs e)
        {
            var exception = e.GetException();

            // Buffer overflows are not logged, but the watcher is still removed and disposed like
            // any other failure.
            if (!(exception is InternalBufferOverflowException))
            {
                Logger.Error(exception, nameof(CloudWatcher) + "." + nameof(this.OnError));
            }

            var watcher = (CloudFileWatcher)sender;

            lock (_watchers)
            {
                // Removal comes before disposal, so a later StartMonitor for the same path finds
                // no entry and builds a new watcher.
                _watchers.Remove(watcher);
            }

            watcher.Dispose();
        }
    }

    /// <summary>
    /// A FileSystemWatcher filtered to a single file name in one folder, not recursive, that also
    /// carries the cloud service and file used for uploads.
    /// </summary>
    public class CloudFileWatcher : FileSystemWatcher
    {
        public string FilePath { get; private set; }
        public ICloudService CloudService { get; private set; }
        public ADManagerFile ManagerFile { get; private set; }
        /// <summary>
        /// Starts at creation time, so changes in the first five seconds after a watcher is made
        /// are also skipped.
        /// </summary>
        public DateTime LastDownloadTime { get; set; } = DateTime.Now;
        public CloudFileWatcher(string path, ICloudService cloudService, ADManagerFile adManagerFile)
            : base(path, adManagerFile.Name)
        {
            // Built the same way as the path in StartMonitor, which uses it as the lookup key.
            FilePath = System.IO.Path.Combine(path, adManagerFile.Name);
            CloudService = cloudService;
            ManagerFile = adManagerFile;

            IncludeSubdirectories = false;
            EnableRaisingEvents = true;

            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
        }
    }
}
