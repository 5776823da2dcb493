/*
 * Holds a window handle together with its name and class name.
 */
using System;

namespace Galvitia.Service.Data
{
    public class WindowInfo
    {
        public IntPtr Handle { get; set; }

        public string Name { get; set; }

        public string ClassName { get; set; }
    }
}
