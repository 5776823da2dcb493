using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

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
    }
}
