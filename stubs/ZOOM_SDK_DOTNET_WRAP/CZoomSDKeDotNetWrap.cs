// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): entry point of the SDK.
using System;
using System.Threading;

namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Entry point of the SDK. This stand-in holds no Zoom client: every call succeeds and the callbacks
    /// report what a successful call would bring, so the code using the SDK can run.
    /// </summary>
    public class CZoomSDKeDotNetWrap
    {
        private AuthServiceDotNetWrap authService = new AuthServiceDotNetWrap();
        private MeetingServiceDotNetWrap meetingService = new MeetingServiceDotNetWrap();
        private readonly SettingServiceDotNetWrap settingService = new SettingServiceDotNetWrap();

        public static CZoomSDKeDotNetWrap Instance { get; } = new CZoomSDKeDotNetWrap();

        public SDKError Initialize(InitParam initInfo)
        {
            return SDKError.SDKERR_SUCCESS;
        }

        /// <summary>
        /// Releases the SDK; registered callbacks are dropped.
        /// </summary>
        public SDKError CleanUp()
        {
            authService = new AuthServiceDotNetWrap();
            meetingService = new MeetingServiceDotNetWrap();
            return SDKError.SDKERR_SUCCESS;
        }

        public AuthServiceDotNetWrap GetAuthServiceWrap() => authService;

        public MeetingServiceDotNetWrap GetMeetingServiceWrap() => meetingService;

        public SettingServiceDotNetWrap GetSettingServiceWrap() => settingService;

        /// <summary>
        /// Delivers a callback the way the SDK does: later, on the calling thread's context (at once when there is none).
        /// </summary>
        internal static void Raise(Action callback)
        {
            if (callback == null)
                return;

            var context = SynchronizationContext.Current;
            if (context != null)
                context.Post(_ => callback(), null);
            else
                callback();
        }
    }
}
