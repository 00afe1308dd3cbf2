/*
 * Draws a progress bar as a row of 7-pixel stripes, with some of the even stripes filled in green
 * up to a width set by Repaint. Repaint turns a 0–100 percentage into a pixel width, stores it in
 * _RepaintWidth and invalidates the control. OnPaint then draws from that stored width rather than
 * from the control's Value.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvdeTix
{
    public class VolumeBar : ProgressBar
    {
        /// <summary>
        /// Filled width in pixels, set only by Repaint. It starts at zero, so no stripe is green
        /// until Repaint is called.
        /// </summary>
        int _RepaintWidth;
        private IContainer components;

        public VolumeBar()
        {
            InitializeComponent();
            //以下2行解决闪烁问题  
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.DoubleBuffer, true);
        }

        public void Repaint(int value)
        {
            // Multiplying before dividing keeps integer precision. For example, 50 on a 140-pixel
            // bar gives 70.
            _RepaintWidth = value * this.Width / 100;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Brush brush = null;
            // Rounds Width/7 up so a partial last stripe is still drawn. For example, width 100
            // gives 15 stripes.
            int totalStep = this.Width % 7 == 0 ? this.Width / 7 : this.Width / 7 + 1;
            // Same rounding for the filled width. For example, 70 gives 10, so stripes 0, 2, 4, 6
            // and 8 turn green.
            int currentStep = _RepaintWidth % 7 == 0 ? _RepaintWidth / 7 : _RepaintWidth / 7 + 1;
            Rectangle rectangle = new Rectangle();
            for (int i = 0; i < totalStep; i++)
            {
                rectangle = new Rectangle(7 * i, 0, 7, this.Height);

                // Odd stripes always get the light gap colour, so only even stripes show the fill.
                if (i % 2 == 0)
                {
                    if (i < currentStep && currentStep != 0)
                    {
                        Color topColor = Color.FromArgb(177, 221, 99);
                        Color bottomColor = Color.FromArgb(127, 177, 107);
                        // The gradient spans the whole client area, so every green stripe gets the
                        // same top-to-bottom shading.
                        brush = new LinearGradientBrush(ClientRectangle, topColor, bottomColor, LinearGradientMode.Vertical);
                    }
                    else
                        brush = new SolidBrush(Color.FromArgb(238, 238, 238));
                }
                else
                {
                    brush = new SolidBrush(Color.FromArgb(248, 248, 248));
                }

                e.Graphics.FillRectangle(brush, rectangle);
                // Each stripe gets a new brush, which is disposed at once to release its GDI+
                // resources.
                brush.Dispose();
            }
        }

        #region 组件设计器生成的代码

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
