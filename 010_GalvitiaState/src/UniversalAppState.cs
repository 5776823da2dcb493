/*
 * Holds an app's folder path, manifest and executable file names, and a list of launch URIs.
 */
using System.Collections.Generic;

namespace Galvitia.State
{
    public class UniversalAppState
    {
        public string Path { get; set; }
        public string ManifestFile { get; set; }
        public string ExecutableFile { get; set; }

        public List<string> LaunchUris { get; set; }
    }
}
