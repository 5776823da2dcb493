/*
 * Holds a classic device's raw id bytes for native calls, plus decoded id, serial and firmware
 * text.
 */
namespace AlviTec.VClassic
{
    internal class DeviceInfo
    {
        #region Properties

        internal byte[] Id { get; set; }

        internal string DeviceId { get; set; }

        internal string SerialNumber { get; set; }

        internal string FirmwareVersion { get; set; }
        #endregion
    }
}
