// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Meeting behaviour options.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Meeting behaviour options. Settings are accepted and have no effect here.
    /// </summary>
    public class MeetingConfigurationDotNetWrap
    {
        public void EnableAutoEndOtherMeetingWhenStartMeeting(bool bEnable)
        {
        }

        public void EnableAutoAdjustMicVolumeWhenJoinAudio(bool bEnable)
        {
        }

        public void EnableAutoAdjustSpeakerVolumeWhenJoinAudio(bool bEnable)
        {
        }

        public void EnableAutoHideJoinAudioDialog(bool bEnable)
        {
        }

        public void EnableToolTipsShow(bool bEnable)
        {
        }
    }
}
