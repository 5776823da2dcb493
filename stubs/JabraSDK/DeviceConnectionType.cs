// Stand-in for the Jabra SDK (JabraSDK): how a device is attached.
namespace JabraSDK
{
    public enum DeviceConnectionType
    {
    }
}
