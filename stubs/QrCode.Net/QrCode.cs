// Stand-in for QrCode.Net: an encoded QR code.
namespace Gma.QrCodeNet.Encoding
{
    public class QrCode
    {
        internal QrCode(BitMatrix matrix)
        {
            Matrix = matrix;
        }

        public BitMatrix Matrix { get; }
    }
}
