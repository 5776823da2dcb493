// Stand-in for QrCode.Net: how big a rendered QR code and its modules are.
namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public interface ISizeCalculation
    {
        QuietZoneModules QuietZoneModules { get; set; }

        /// <summary>Side length of a module for a matrix of the given width.</summary>
        double GetModuleSize(int matrixWidth);
    }
}
