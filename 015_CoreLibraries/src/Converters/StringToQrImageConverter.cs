/*
 * Encodes the bound string as a QR code at error correction level M and returns the rendered image
 * as PNG bytes. It returns null when the value is null or the text cannot be encoded.
 */
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Data;

namespace CoreLibraries.Converters
{
    public class StringToQrImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) { return null; }
            var textToEncode = (string)value;

            var encoder = new QrEncoder(ErrorCorrectionLevel.M);
            QrCode qrCode;
            if (encoder.TryEncode(textToEncode, out qrCode))
            {
                // The object initializer runs after the constructor, so the quiet zone ends up
                // four modules wide, not the two passed in.
                var renderer = new GraphicsRenderer(new FixedCodeSize(500, QuietZoneModules.Two)
                {
                    QuietZoneModules = QuietZoneModules.Four
                }, Brushes.Black, Brushes.White);

                using (var stream = new MemoryStream())
                {
                    renderer.WriteToStream(qrCode.Matrix, ImageFormat.Png, stream);
                    // ToArray copies the bytes out, so the returned array stays usable after the
                    // stream is disposed.
                    return stream.ToArray();
                }
            }
            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Two way conversion is not supported.");
        }
    }
}
