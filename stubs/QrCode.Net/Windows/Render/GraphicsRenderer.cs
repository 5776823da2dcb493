// Stand-in for QrCode.Net: draws a QR code with System.Drawing and writes it as an image.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public class GraphicsRenderer
    {
        private readonly ISizeCalculation sizeCalculation;
        private readonly Brush darkBrush;
        private readonly Brush lightBrush;

        public GraphicsRenderer(ISizeCalculation sizeCalculation, Brush darkBrush, Brush lightBrush)
        {
            this.sizeCalculation = sizeCalculation;
            this.darkBrush = darkBrush;
            this.lightBrush = lightBrush;
        }

        public void WriteToStream(BitMatrix matrix, ImageFormat imageFormat, Stream stream)
        {
            double moduleSize = sizeCalculation.GetModuleSize(matrix.Width);
            int quietZone = (int)sizeCalculation.QuietZoneModules;
            int side = (int)Math.Round(moduleSize * (matrix.Width + 2 * quietZone));
            using (var bitmap = new Bitmap(side, side))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.FillRectangle(lightBrush, 0, 0, side, side);
                    for (int y = 0; y < matrix.Height; y++)
                    {
                        for (int x = 0; x < matrix.Width; x++)
                        {
                            if (matrix[x, y])
                            {
                                graphics.FillRectangle(darkBrush, (float)((x + quietZone) * moduleSize), (float)((y + quietZone) * moduleSize), (float)moduleSize, (float)moduleSize);
                            }
                        }
                    }
                }
                bitmap.Save(stream, imageFormat);
            }
        }
    }
}
