using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rain.Data
{
    public static class ImageUtils
    {
        public static ImageSource BitmapToImageSource(this Bitmap bmp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                ms.Position = 0;

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream inside EndInit, so disposing the MemoryStream
                // afterwards is fine; Freeze lets other threads use the image.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public static ImageBrush BitmapToImageBrush(this Bitmap bmp)
        {
            return new ImageBrush(BitmapToImageSource(bmp));
        }

        public static Bitmap RTB2Bitmap(RenderTargetBitmap rtb)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                // A Bitmap built from a stream needs that stream for its whole life, so it is
                // copied into a new Bitmap before the stream is disposed.
                using (Bitmap bmp = new Bitmap(ms))
                    return new Bitmap(bmp);
            }
        }

        /// <summary>
        /// A new bitmap of the first one's size: the first, with the second drawn over it.
        /// </summary>
        public static Bitmap MergeBitmaps(Bitmap first, Bitmap second)
        {
            Bitmap merged = new Bitmap(first.Width, first.Height);
            using (Graphics g = Graphics.FromImage(merged))
            {
                g.DrawImage(first, 0, 0, first.Width, first.Height);
                // The second image is drawn at its own size from the top-left. Any part past the
                // first's size is clipped, and a smaller one leaves the rest of the first visible.
                g.DrawImage(second, 0, 0, second.Width, second.Height);
            }
            return merged;
        }
    }
}
