// Stand-in for the Jabra SDK (JabraSDK): the device members AlviTec's JabraWrapper reads.
namespace JabraSDK
{
    public interface IDevice
    {
        DeviceConnectionType DeviceConnectionType { get; }

        ErrorStatus ErrorStatus { get; }

        string FirmwareVersion { get; }

        string Name { get; }

        void DeviceLoggingConfiguration(bool enable);
    }
}
