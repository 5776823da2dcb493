// Stand-in for WinRT Windows.Media.Devices: default audio device ids, device selectors and the audio device controller.
// A plain stand-in for the OS audio devices: there is no default device.
namespace Windows.Media.Devices
{
    public enum AudioDeviceRole
    {
        Default = 0,
        Communications = 1,
    }

    public static class MediaDevice
    {
        public static string GetDefaultAudioRenderId(AudioDeviceRole role) => string.Empty;

        public static string GetDefaultAudioCaptureId(AudioDeviceRole role) => string.Empty;

        public static string GetAudioCaptureSelector() => "AudioCapture";

        public static string GetAudioRenderSelector() => "AudioRender";

        public static string GetVideoCaptureSelector() => "VideoCapture";
    }

    public sealed class AudioDeviceController
    {
        public bool Muted { get; set; }

        public float VolumePercent { get; set; }
    }
}
