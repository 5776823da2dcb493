// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): kind of user starting or joining a meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The kind of user starting or joining a meeting.
    /// </summary>
    public enum SDKUserType
    {
        SDK_UT_WITHOUT_LOGIN,
    }
}
