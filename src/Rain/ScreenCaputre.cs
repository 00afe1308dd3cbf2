/*
 * Captures a rectangle of the virtual screen. StartCaputre copies all monitors into a bitmap
 * first, then shows a topmost borderless window painted with that frozen image, on which a mouse
 * drag marks the selection and everything outside it is darkened. On release the drag is converted
 * to device pixels; a drag that is too small is replaced by an area of the previous size centred
 * on the release point. The area is then clipped to the bitmap and the cut-out is raised with
 * ScreenCaputred. Escape raises ScreenCaputreCancelled. Both paths call Finish, which closes the
 * window and disposes the bitmap, after which StartCaputre can run again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Bitmap = System.Drawing.Bitmap;
using Path = System.Windows.Shapes.Path;

namespace Rain
{
    /// <summary>
    /// 区域截屏：先截下整个屏幕，再在置顶的蒙版上拖出一个矩形，Esc 取消
    /// </summary>
    public class ScreenCaputre
    {
        public event EventHandler<ScreenCaputredEventArgs> ScreenCaputred;
        public event EventHandler ScreenCaputreCancelled;

        private Window mask;
        private Bitmap screen;
        private Path shade;
        private Rectangle frame;
        /// <summary>
        /// Set on button down and cleared on release; mouse moves without it draw nothing.
        /// </summary>
        private Point? start;
        private int minSide;
        private Size? lastSize;

        /// <summary>
        /// 开始截屏
        /// </summary>
        /// <param name="minSide">the shortest side in pixels a dragged area must have; a shorter drag counts as a click</param>
        /// <param name="lastSize">size in pixels of the previous capture; a click takes an area of this size around the click point</param>
        public void StartCaputre(int minSide, Size? lastSize)
        {
            // A capture already on screen ignores the call until Finish clears mask.
            if (mask != null)
                return;
            this.minSide = minSide;
            this.lastSize = lastSize;

            // The screen is taken before the mask shows, so the mask itself is never captured.
            var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            screen = new Bitmap(bounds.Width, bounds.Height);
            using (var g = System.Drawing.Graphics.FromImage(screen))
            {
                // bounds.Location can be negative when a monitor lies left of or above the primary
                // one. Bitmap pixel (0,0) is always the virtual screen's top-left corner, matching
                // the mask window's origin.
                g.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            }

            shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), IsHitTestVisible = false };
            frame = new Rectangle { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            var canvas = new Canvas { Background = new ImageBrush(Rain.Data.ImageUtils.BitmapToImageSource(screen)) };
            canvas.Children.Add(shade);
            canvas.Children.Add(frame);

            mask = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                Content = canvas,
                Cursor = Cursors.Cross
            };
            mask.MouseLeftButtonDown += Mask_MouseLeftButtonDown;
            mask.MouseMove += Mask_MouseMove;
            mask.MouseLeftButtonUp += Mask_MouseLeftButtonUp;
            mask.KeyDown += Mask_KeyDown;
            mask.Show();
            mask.Activate();
            ShowSelection(Rect.Empty);
        }

        private void Mask_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Finish();
                ScreenCaputreCancelled?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Mask_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            start = e.GetPosition(mask);
            // Capturing the mouse keeps move and release events arriving even when the pointer
            // leaves the window.
            mask.CaptureMouse();
        }

        private void Mask_MouseMove(object sender, MouseEventArgs e)
        {
            if (start.HasValue)
                ShowSelection(new Rect(start.Value, e.GetPosition(mask)));
        }

        private void Mask_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!start.HasValue)
                return;
            mask.ReleaseMouseCapture();
            Point end = e.GetPosition(mask);
            // Maps window units to device pixels. At 150% scaling, a drag from (10,10) to (110,60)
            // becomes (15,15) to (165,90), or 150 by 75 pixels. The two-point Rect constructor
            // orders the corners, so dragging up or left works too.
            Matrix toPixels = PresentationSource.FromVisual(mask).CompositionTarget.TransformToDevice;
            Rect area = new Rect(toPixels.Transform(start.Value), toPixels.Transform(end));
            start = null;
            // With minSide 10, a 6 by 40 pixel drag counts as a click.
            if (area.Width < minSide || area.Height < minSide)
            {
                if (!lastSize.HasValue)
                {
                    // With no previous size, a click only resets the shade and the mask stays
                    // open.
                    ShowSelection(Rect.Empty);
                    return;
                }
                Point at = toPixels.Transform(end);
                // With lastSize 200 by 100 and a release at pixel (50,300), this gives x -50 to
                // 150 and y 250 to 350. The intersection below trims it to x 0 to 150.
                area = new Rect(at.X - lastSize.Value.Width / 2, at.Y - lastSize.Value.Height / 2, lastSize.Value.Width, lastSize.Value.Height);
            }
            area.Intersect(new Rect(0, 0, screen.Width, screen.Height));
            // Truncating to int can turn a sliver into zero width, which Clone cannot take, so it
            // counts as empty and the mask stays open.
            if (area.IsEmpty || (int)area.Width == 0 || (int)area.Height == 0)
            {
                ShowSelection(Rect.Empty);
                return;
            }
            // The copy is made before Finish disposes screen, and it is passed to the event
            // handlers.
            var bmp = screen.Clone(new System.Drawing.Rectangle((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height), screen.PixelFormat);
            Finish();
            ScreenCaputred?.Invoke(this, new ScreenCaputredEventArgs(bmp));
        }

        /// <summary>
        /// 蒙版变暗，选区保持原亮度并加框
        /// </summary>
        private void ShowSelection(Rect sel)
        {
            // The shade covers the window in its own units, the same units as the mouse positions
            // in sel.
            Geometry all = new RectangleGeometry(new Rect(0, 0, mask.Width, mask.Height));
            shade.Data = sel.IsEmpty ? all : new CombinedGeometry(GeometryCombineMode.Exclude, all, new RectangleGeometry(sel));
            frame.Visibility = sel.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (!sel.IsEmpty)
            {
                Canvas.SetLeft(frame, sel.X);
                Canvas.SetTop(frame, sel.Y);
                frame.Width = sel.Width;
                frame.Height = sel.Height;
            }
        }

        private void Finish()
        {
            // Clearing mask lets StartCaputre begin a new capture.
            mask.Close();
            mask = null;
            screen.Dispose();
            screen = null;
        }
    }
}
