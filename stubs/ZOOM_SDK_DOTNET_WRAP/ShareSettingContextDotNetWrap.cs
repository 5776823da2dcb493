// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Share settings of the Zoom client.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Share settings of the Zoom client. Settings are accepted and have no effect here.
    /// </summary>
    public class ShareSettingContextDotNetWrap
    {
        public SDKError EnableGreenBorderWhenShare(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
