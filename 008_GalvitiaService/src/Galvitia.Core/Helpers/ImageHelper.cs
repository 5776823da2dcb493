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
