using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Galvitia.Core.Helpers
{
    /// <summary>
    /// Conversions of images for the pipe and the settings.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// The image as base64 PNG; null when there is no bitmap to encode.
        /// </summary>
        public static string ImageSourceToBase64(ImageSource image)
        {
            if (!(image is BitmapSource bitmap))
                return null;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The image scaled to fit width x height (aspect kept) and encoded as JPEG of the given quality (1-100).
        /// </summary>
        public static byte[] CompressAndResizeByteImage(int quality, int width, int height, byte[] image)
        {
            var source = new BitmapImage();
            using (var input = new MemoryStream(image))
            {
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = input;
                source.EndInit();
            }

            var scale = Math.Min((double)width / source.PixelWidth, (double)height / source.PixelHeight);
            var resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));

            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// The image the bytes hold; null when there are none. A frozen image can be used on any
        /// thread.
        /// </summary>
        public static ImageSource ByteArrayToImageSource(byte[] bytes, bool freeze = false)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            if (freeze)
                image.Freeze();

            return image;
        }

        /// <summary>
        /// The bytes of a PNG file the user picks; throws when none is picked.
        /// </summary>
        public static byte[] SelectPNG()
        {
            var dialog = new OpenFileDialog { Filter = "PNG|*.png" };
            dialog.ShowDialog();
            return File.ReadAllBytes(dialog.FileName);
        }
    }
}
