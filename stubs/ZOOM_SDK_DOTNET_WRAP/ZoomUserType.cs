// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): kind of Zoom user starting a meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The kind of Zoom user starting a meeting.
    /// </summary>
    public enum ZoomUserType
    {
        ZoomUserType_APIUSER,
    }
}
