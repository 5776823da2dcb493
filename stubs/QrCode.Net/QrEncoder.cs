// Stand-in for QrCode.Net: encodes text into a QR code, handed on to the QRCoder package.
using QRCoder;
using QRCoder.Exceptions;

namespace Gma.QrCodeNet.Encoding
{
    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel errorCorrectionLevel;

        public QrEncoder(ErrorCorrectionLevel errorCorrectionLevel)
        {
            this.errorCorrectionLevel = errorCorrectionLevel;
        }

        public QrCode Encode(string content)
        {
            QRCodeGenerator.ECCLevel level;
            switch (errorCorrectionLevel)
            {
                case ErrorCorrectionLevel.L: level = QRCodeGenerator.ECCLevel.L; break;
                case ErrorCorrectionLevel.Q: level = QRCodeGenerator.ECCLevel.Q; break;
                case ErrorCorrectionLevel.H: level = QRCodeGenerator.ECCLevel.H; break;
                default: level = QRCodeGenerator.ECCLevel.M; break;
            }
            var data = QRCodeGenerator.GenerateQrCode(content, level);
            // QRCoder's matrix carries its own quiet zone; the renderers here add theirs.
            int size = 21 + (data.Version - 1) * 4;
            int border = (data.ModuleMatrix.Count - size) / 2;
            var modules = new bool[size, size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    modules[x, y] = data.ModuleMatrix[y + border][x + border];
                }
            }
            return new QrCode(new BitMatrix(modules));
        }

        /// <summary>Returns false for content too long for a QR code.</summary>
        public bool TryEncode(string content, out QrCode qrCode)
        {
            try
            {
                qrCode = Encode(content);
                return true;
            }
            catch (DataTooLongException)
            {
                qrCode = null;
                return false;
            }
        }
    }
}
