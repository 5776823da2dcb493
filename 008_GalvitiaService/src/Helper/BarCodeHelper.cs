using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using System.Windows.Media;
using System.Windows;


namespace Galvitia.Service.Helper
{
    public class BarCodeHelper
    {
        public static Brush Encode(string text)
        {
            // Lowest error correction keeps the symbol smallest. Each module is 5 units wide, with
            // a two-module quiet zone.
            QrEncoder encoder = new QrEncoder(ErrorCorrectionLevel.L);
            QrCode barcode = encoder.Encode(text);
            var renderer = new DrawingBrushRenderer(new FixedModuleSize(5, QuietZoneModules.Two), Brushes.Black, Brushes.White);
            // Frozen: drawn on the thread the connection URL arrives on, shown on the UI thread.
            var brush = renderer.DrawBrush(barcode.Matrix);
            brush.Freeze();
            return brush;
        }

       
    }
}
