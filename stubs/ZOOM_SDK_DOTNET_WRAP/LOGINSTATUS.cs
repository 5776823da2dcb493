// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): login state reported to the login callback.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The login state reported to the login callback.
    /// </summary>
    public enum LOGINSTATUS
    {
        LOGIN_IDLE,
    }
}
