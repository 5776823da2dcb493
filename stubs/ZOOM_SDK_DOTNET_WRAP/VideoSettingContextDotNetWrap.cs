// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Video settings of the Zoom client.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Video settings of the Zoom client. Settings are accepted and have no effect here.
    /// </summary>
    public class VideoSettingContextDotNetWrap
    {
        public SDKError EnableHDVideo(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }

        public SDKError EnableAutoTurnOffVideoWhenJoinMeeting(bool bEnable)
        {
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
