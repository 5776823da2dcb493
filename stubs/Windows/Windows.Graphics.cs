// Stand-in for WinRT Windows.Graphics.Imaging and Windows.Graphics.Display: software bitmaps, the JPEG encoder and
// the display's rotation preference. Plain: bitmaps come only from capture frames, which this stand-in never has.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Unknown = 0,
        Rgba8 = 30,
        Bgra8 = 87,
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format) => new SoftwareBitmap();

        public void Dispose()
        {
        }
    }

    public sealed class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new Guid("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");

        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) => TaskAsync.FromResult(new BitmapEncoder());

        public void SetSoftwareBitmap(SoftwareBitmap bitmap)
        {
        }

        public IAsyncAction FlushAsync() => TaskAsync.Completed();
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
    }

    public sealed class DisplayInformation
    {
        public static DisplayOrientations AutoRotationPreferences { get; set; }
    }
}
