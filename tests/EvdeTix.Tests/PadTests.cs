using Rain.Data;
using Xunit;

namespace EvdeTix.Tests
{
    public class PadTests
    {
        [Fact]
        public void PadDrawsTheLessonsQRCodeFromItsCodeText()
        {
            using (var bmp = QRCodeUtils.JPCreateQRCode("https://127.0.0.1/lesson/1234"))
            {
                Assert.Equal(bmp.Width, bmp.Height);
                // 10 pixels a module: a white quiet zone of 4 modules, then the dark ring of the
                // top-left finder pattern.
                Assert.Equal(255, bmp.GetPixel(5, 5).R);
                Assert.Equal(0, bmp.GetPixel(45, 45).R);
            }
        }
    }
}
