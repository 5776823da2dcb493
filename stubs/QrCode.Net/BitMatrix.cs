// Stand-in for QrCode.Net: the square module matrix of an encoded QR code (true = dark), without quiet zone.
namespace Gma.QrCodeNet.Encoding
{
    public class BitMatrix
    {
        private readonly bool[,] modules;

        internal BitMatrix(bool[,] modules)
        {
            this.modules = modules;
        }

        public int Width => modules.GetLength(0);

        public int Height => modules.GetLength(1);

        public bool this[int x, int y] => modules[x, y];
    }
}
