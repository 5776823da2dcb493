/*
 * Data record for one app entry: a Guid identifier, a display name and an icon string.
 */
using System;

namespace GarlaNix
{
    public class AppItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
    }
}
