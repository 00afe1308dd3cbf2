using System.Drawing;
using QRCoder;

namespace Rain.Data
{
    public static class QRCodeUtils
    {
        /// <summary>
        /// Draws the QR code of the text.
        /// </summary>
        public static Bitmap JPCreateQRCode(string text)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
            using (QRCode code = new QRCode(data))
            {
                // Each QR module is drawn 10 pixels square, with error-correction level Q.
                return code.GetGraphic(10);
            }
        }
    }
}
