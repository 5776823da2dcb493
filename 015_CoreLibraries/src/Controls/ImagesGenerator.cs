/*
 * Abstract base for generators that build output at a path from source paths collected with
 * AddSource. Subclasses implement the synchronous Generate. The GenerateAsync overloads run it on
 * a caller-supplied TaskFactory or on the thread pool and pass progress and cancellation straight
 * through.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLibraries.Controls
{
    public abstract class ImagesGenerator
    {
        /// <summary>
        /// Kept in insertion order. Duplicates are added as given, and nothing here ever removes
        /// entries.
        /// </summary>
        protected readonly List<string> Sources = new List<string>();
        public abstract bool Generate(string path, System.IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken));

        public void AddSource(string path) {
            this.Sources.Add(path);
        }

        public Task<bool> GenerateAsync(TaskFactory factory, string path, System.IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken)) {
            return factory.StartNew(() => Generate(path, progress, cancelToken));
        }
        
        public Task<bool> GenerateAsync(string path, System.IProgress<ProgressStatus> progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            return Task.Run(() => Generate(path, progress, cancelToken));
        }
    }
}
