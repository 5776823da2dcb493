using System;
using Galvitia.Service.Enumeration;

namespace Galvitia.Service.Data
{
    /// <summary>
    /// One line of AirServer's console output, parsed.
    /// </summary>
    public class AirServerOutputData
    {
        public DateTime Time { get; set; }

        public AirServerProtocolEnum Protocol { get; set; }

        public AirServerStateEnum State { get; set; }

        public long SessionId { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The whole line, colour codes removed.
        /// </summary>
        public string Output { get; set; }
    }
}
