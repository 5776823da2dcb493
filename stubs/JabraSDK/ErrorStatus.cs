// Stand-in for the Jabra SDK (JabraSDK): a device's error state.
namespace JabraSDK
{
    public enum ErrorStatus
    {
    }
}
