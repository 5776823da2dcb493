/*
 * Plain settings holder: a disconnect flag, the AppItem list, a version string, two feature
 * switches and an optional default screen rectangle, left null when unset.
 */
using System.Collections.Generic;
using System.Drawing;

namespace GarlaNix
{
    public class PodSettings
    {
        public bool AlwaysDisconnectUser { get; set; }
        public List<AppItem> AppList { get; set; }
        public string ProductVersion { get; set; }
        public bool ActivateJupiter { get; set; }
        public bool DisplayFloatSideBar { get; set; }
        public Rectangle? DefaultScreenSize { get; set; }
       
    }
}
