// Stand-in for QrCode.Net: draws a QR code as a WPF DrawingBrush.
using System.Windows;
using System.Windows.Media;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public class DrawingBrushRenderer
    {
        private readonly ISizeCalculation sizeCalculation;
        private readonly Brush darkBrush;
        private readonly Brush lightBrush;

        public DrawingBrushRenderer(ISizeCalculation sizeCalculation, Brush darkBrush, Brush lightBrush)
        {
            this.sizeCalculation = sizeCalculation;
            this.darkBrush = darkBrush;
            this.lightBrush = lightBrush;
        }

        public DrawingBrush DrawBrush(BitMatrix matrix)
        {
            double moduleSize = sizeCalculation.GetModuleSize(matrix.Width);
            int quietZone = (int)sizeCalculation.QuietZoneModules;
            double side = moduleSize * (matrix.Width + 2 * quietZone);
            var modules = new GeometryGroup();
            for (int y = 0; y < matrix.Height; y++)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        modules.Children.Add(new RectangleGeometry(new Rect((x + quietZone) * moduleSize, (y + quietZone) * moduleSize, moduleSize, moduleSize)));
                    }
                }
            }
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(lightBrush, null, new RectangleGeometry(new Rect(0, 0, side, side))));
            drawing.Children.Add(new GeometryDrawing(darkBrush, null, modules));
            return new DrawingBrush(drawing);
        }
    }
}
