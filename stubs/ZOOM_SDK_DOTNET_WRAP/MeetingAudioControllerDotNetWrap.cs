// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): microphones in a meeting.
using System;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Mutes and unmutes a participant; each change is reported through the audio callback.
    /// </summary>
    public class MeetingAudioControllerDotNetWrap
    {
        private readonly MeetingServiceDotNetWrap meeting;
        private Action<IUserAudioStatusDotNetWrap[]> onUserAudioStatusChange;

        internal MeetingAudioControllerDotNetWrap(MeetingServiceDotNetWrap meeting)
        {
            this.meeting = meeting;
        }

        public void Add_CB_onUserAudioStatusChange(Action<IUserAudioStatusDotNetWrap[]> cb)
        {
            onUserAudioStatusChange += cb;
        }

        public SDKError MuteAudio(uint userid, bool allowUnmuteBySelf) => SetMuted(userid, true);

        public SDKError UnMuteAudio(uint userid) => SetMuted(userid, false);

        private SDKError SetMuted(uint userId, bool muted)
        {
            var self = meeting.Self;
            if (self != null && self.UserId == userId)
            {
                self.AudioMuted = muted;
                var callback = onUserAudioStatusChange;
                var change = new IUserAudioStatusDotNetWrap[] { new UserAudioStatusDotNetWrap(userId, muted ? AudioStatus.Audio_Muted : AudioStatus.Audio_UnMuted) };
                CZoomSDKeDotNetWrap.Raise(() => callback?.Invoke(change));
            }
            return SDKError.SDKERR_SUCCESS;
        }
    }
}
