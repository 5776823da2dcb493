// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): General settings of the Zoom client.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// General settings of the Zoom client. Settings are accepted and have no effect here.
    /// </summary>
    public class GeneralSettingContextDotNetWrap
    {
        public SDKError EnableAutoFullScreenVideoWhenJoinMeeting(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError EnableDualScreenMode(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
