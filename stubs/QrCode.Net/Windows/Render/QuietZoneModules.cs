// Stand-in for QrCode.Net: the width of the blank margin in modules.
namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules
    {
        Zero = 0,
        Two = 2,
        Four = 4
    }
}
