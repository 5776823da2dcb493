// Stand-in for QrCode.Net: a rendered code of a fixed side length, quiet zone included.
namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public class FixedCodeSize : ISizeCalculation
    {
        public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZoneModules)
        {
            QrCodeWidth = qrCodeWidth;
            QuietZoneModules = quietZoneModules;
        }

        public int QrCodeWidth { get; set; }

        public QuietZoneModules QuietZoneModules { get; set; }

        public double GetModuleSize(int matrixWidth)
        {
            return (double)QrCodeWidth / (matrixWidth + 2 * (int)QuietZoneModules);
        }
    }
}
