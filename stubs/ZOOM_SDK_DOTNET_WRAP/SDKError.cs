// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): result of an SDK call.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The result of an SDK call.
    /// </summary>
    public enum SDKError
    {
        SDKERR_SUCCESS,
    }
}
