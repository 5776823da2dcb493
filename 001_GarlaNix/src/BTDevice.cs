/*
 * Holds the tracked device's Bluetooth address, name, last signal strength, last-seen time,
 * monitored id and timeout flag.
 */
using System;

namespace GarlaNix
{
    public class BTDevice
    {
        public ulong Address { get; set; }

        public string Name { get; set; }

        public short Rssi { get; set; }

        public DateTimeOffset DiscoveredTime { get; set; }

        public string ServiceUuid { get; set; }

        public bool InTimeOut { get; set; }
    }
}
