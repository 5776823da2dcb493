// Stand-in for WinRT Windows.Media.Audio, Windows.Media.Render and Windows.Media.MediaProperties: the audio graph.
// A plain stand-in for the audio devices: creating a graph reports that no device is available.
using System;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Render;

namespace Windows.Media.Render
{
    public enum AudioRenderCategory
    {
        Other = 0,
        Media = 11,
    }
}

namespace Windows.Media.MediaProperties
{
    public sealed class AudioEncodingProperties
    {
    }
}

namespace Windows.Media.Audio
{
    public enum QuantumSizeSelectionMode
    {
        SystemDefault = 0,
        LowestLatency = 1,
    }

    public enum AudioGraphCreationStatus
    {
        Success = 0,
        DeviceNotAvailable = 1,
    }

    public enum AudioDeviceNodeCreationStatus
    {
        Success = 0,
        DeviceNotAvailable = 1,
    }

    public sealed class AudioGraphSettings
    {
        public AudioGraphSettings(AudioRenderCategory audioRenderCategory)
        {
        }

        public QuantumSizeSelectionMode QuantumSizeSelectionMode { get; set; }
    }

    public sealed class CreateAudioGraphResult
    {
        public AudioGraphCreationStatus Status { get; internal set; }

        public AudioGraph Graph { get; internal set; }
    }

    public sealed class CreateAudioDeviceOutputNodeResult
    {
        public AudioDeviceNodeCreationStatus Status { get; internal set; }

        public AudioDeviceOutputNode DeviceOutputNode { get; internal set; }
    }

    public sealed class CreateAudioDeviceInputNodeResult
    {
        public AudioDeviceNodeCreationStatus Status { get; internal set; }

        public AudioDeviceInputNode DeviceInputNode { get; internal set; }
    }

    public sealed class AudioDeviceOutputNode
    {
    }

    public sealed class AudioDeviceInputNode
    {
        public void AddOutgoingConnection(AudioDeviceOutputNode destination)
        {
        }
    }

    public sealed class AudioGraph : IDisposable
    {
        public AudioEncodingProperties EncodingProperties { get; } = new AudioEncodingProperties();

        /// <summary>
        /// Always reports DeviceNotAvailable with a null Graph, even on a machine where WinRT would
        /// find a device.
        /// </summary>
        public static IAsyncOperation<CreateAudioGraphResult> CreateAsync(AudioGraphSettings settings) =>
            TaskAsync.FromResult(new CreateAudioGraphResult { Status = AudioGraphCreationStatus.DeviceNotAvailable });

        public IAsyncOperation<CreateAudioDeviceOutputNodeResult> CreateDeviceOutputNodeAsync() =>
            TaskAsync.FromResult(new CreateAudioDeviceOutputNodeResult { Status = AudioDeviceNodeCreationStatus.DeviceNotAvailable });

        public IAsyncOperation<CreateAudioDeviceInputNodeResult> CreateDeviceInputNodeAsync(MediaCategory category, AudioEncodingProperties encodingProperties, DeviceInformation device) =>
            TaskAsync.FromResult(new CreateAudioDeviceInputNodeResult { Status = AudioDeviceNodeCreationStatus.DeviceNotAvailable });

        public void Start()
        {
        }

        public void Dispose()
        {
        }
    }
}
