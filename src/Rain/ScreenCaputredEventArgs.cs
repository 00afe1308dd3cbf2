/*
 * Carries the bitmap of the selected screen region to handlers when a capture completes.
 */
using System;
using System.Drawing;

namespace Rain
{
    /// <summary>
    /// 截屏完成：选中区域的图像
    /// </summary>
    public class ScreenCaputredEventArgs : EventArgs
    {
        public ScreenCaputredEventArgs(Bitmap bmp)
        {
            Bmp = bmp;
        }

        public Bitmap Bmp { get; private set; }
    }
}
