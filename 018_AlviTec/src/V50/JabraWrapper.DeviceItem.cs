/*
 * Holds one Jabra device's connection type, error status, firmware and name; ToString prints name,
 * firmware and bracketed status.
 */
using JabraSDK;

namespace AlviTec.V50
{
    class DeviceItem
    {
        public DeviceConnectionType DeviceConnectionType { get; set; }

        public ErrorStatus ErrorStatus { get; set; }

        public string FirmwareVersion { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} [{2}]", Name, FirmwareVersion, ErrorStatus);
        }
    }
}
