using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace GalbeLix.ViewModel.Helper
{
    /// <summary>
    /// Icons of application files as image bytes.
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// The icon Windows shows for the file, as PNG bytes.
        /// </summary>
        public static byte[] ExtractIconToBiteArray(string filePath)
        {
            using (var icon = Icon.ExtractAssociatedIcon(filePath))
            using (var bitmap = icon.ToBitmap())
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
