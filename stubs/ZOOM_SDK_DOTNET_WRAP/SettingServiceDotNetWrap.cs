// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): settings of the Zoom client.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Gives the setting groups of the Zoom client.
    /// </summary>
    public class SettingServiceDotNetWrap
    {
        private readonly GeneralSettingContextDotNetWrap generalSettings = new GeneralSettingContextDotNetWrap();
        private readonly AudioSettingContextDotNetWrap audioSettings = new AudioSettingContextDotNetWrap();
        private readonly ShareSettingContextDotNetWrap shareSettings = new ShareSettingContextDotNetWrap();
        private readonly VideoSettingContextDotNetWrap videoSettings = new VideoSettingContextDotNetWrap();

        public GeneralSettingContextDotNetWrap GetGeneralSettings() => generalSettings;

        public AudioSettingContextDotNetWrap GetAudioSettings() => audioSettings;

        public ShareSettingContextDotNetWrap GetShareSettings() => shareSettings;

        public VideoSettingContextDotNetWrap GetVideoSettings() => videoSettings;
    }
}
