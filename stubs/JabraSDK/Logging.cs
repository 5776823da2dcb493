// Stand-in for the Jabra SDK (JabraSDK): where the SDK log goes.
namespace JabraSDK
{
    public enum Logging
    {
        Local
    }
}
