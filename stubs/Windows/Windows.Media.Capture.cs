// Stand-in for WinRT Windows.Media.Capture and Windows.Media.Capture.Frames: a plain stand-in for the capture
// devices. With no devices, initializing a capture fails as it does on a machine without one.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;

namespace Windows.Media.Capture
{
    public enum StreamingCaptureMode
    {
        AudioAndVideo = 0,
        Audio = 1,
        Video = 2,
    }

    public enum MediaCaptureSharingMode
    {
        ExclusiveControl = 0,
        SharedReadOnly = 1,
    }

    public enum MediaCaptureMemoryPreference
    {
        Auto = 0,
        Cpu = 1,
    }

    public enum MediaCategory
    {
        Other = 0,
    }

    public delegate void MediaCaptureFailedEventHandler(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs);

    public sealed class MediaCaptureFailedEventArgs
    {
        public string Message { get; internal set; }
    }

    public sealed class MediaCaptureInitializationSettings
    {
        public string AudioDeviceId { get; set; }

        public string VideoDeviceId { get; set; }

        public StreamingCaptureMode StreamingCaptureMode { get; set; }

        public MediaCaptureSharingMode SharingMode { get; set; }

        public MediaCaptureMemoryPreference MemoryPreference { get; set; }
    }

    public sealed class MediaCapture : IDisposable
    {
        public event MediaCaptureFailedEventHandler Failed;

        public AudioDeviceController AudioDeviceController { get; private set; }

        public IReadOnlyDictionary<string, MediaFrameSource> FrameSources { get; } = new Dictionary<string, MediaFrameSource>();

        /// <summary>
        /// Always faults, whatever the settings. The exception surfaces only on await or AsTask.
        /// </summary>
        public IAsyncAction InitializeAsync(MediaCaptureInitializationSettings mediaCaptureInitializationSettings) =>
            TaskAsync.Failed<bool>(new InvalidOperationException("No capture devices are available."));

        public IAsyncAction StartPreviewAsync() =>
            TaskAsync.Failed<bool>(new InvalidOperationException("The capture is not initialized."));

        public IAsyncOperation<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource inputSource, string outputSubtype) =>
            TaskAsync.Failed<MediaFrameReader>(new InvalidOperationException("The capture is not initialized."));

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Capture.Frames
{
    public enum MediaFrameReaderStartStatus
    {
        Success = 0,
        UnknownFailure = 1,
    }

    public sealed class VideoMediaFrameFormat
    {
        public uint Width { get; internal set; }

        public uint Height { get; internal set; }
    }

    public sealed class MediaFrameFormat
    {
        public VideoMediaFrameFormat VideoFormat { get; internal set; }

        public string Subtype { get; internal set; }
    }

    public sealed class MediaFrameSource
    {
        public IReadOnlyList<MediaFrameFormat> SupportedFormats { get; } = new MediaFrameFormat[0];

        public IAsyncAction SetFormatAsync(MediaFrameFormat format) => TaskAsync.Completed();
    }

    public sealed class VideoMediaFrame
    {
        public SoftwareBitmap SoftwareBitmap { get; internal set; }
    }

    public sealed class MediaFrameReference : IDisposable
    {
        public VideoMediaFrame VideoMediaFrame { get; internal set; }

        public void Dispose() => VideoMediaFrame?.SoftwareBitmap?.Dispose();
    }

    public sealed class MediaFrameArrivedEventArgs
    {
    }

    public sealed class MediaFrameReader : IDisposable
    {
        public event TypedEventHandler<MediaFrameReader, MediaFrameArrivedEventArgs> FrameArrived;

        public MediaFrameReference TryAcquireLatestFrame() => null;

        /// <summary>
        /// Always UnknownFailure, so no frame ever arrives.
        /// </summary>
        public IAsyncOperation<MediaFrameReaderStartStatus> StartAsync() => TaskAsync.FromResult(MediaFrameReaderStartStatus.UnknownFailure);

        public void Dispose()
        {
        }
    }
}
