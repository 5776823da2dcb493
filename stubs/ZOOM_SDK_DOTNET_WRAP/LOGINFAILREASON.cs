// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): reason of a failed login.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The reason of a failed login.
    /// </summary>
    public enum LOGINFAILREASON
    {
        LoginFail_None,
    }
}
