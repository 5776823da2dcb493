// Stand-in for QrCode.Net: a rendered code whose modules have a fixed side length.
namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public class FixedModuleSize : ISizeCalculation
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZoneModules)
        {
            ModuleSize = moduleSize;
            QuietZoneModules = quietZoneModules;
        }

        public int ModuleSize { get; set; }

        public QuietZoneModules QuietZoneModules { get; set; }

        public double GetModuleSize(int matrixWidth)
        {
            return ModuleSize;
        }
    }
}
