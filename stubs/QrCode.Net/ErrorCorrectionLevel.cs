// Stand-in for QrCode.Net: the QR error correction levels.
namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }
}
