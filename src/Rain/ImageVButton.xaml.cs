/*
 * A WPF button whose text, picture, text brush and picture height are dependency properties. The
 * markup loaded by InitializeComponent and any style can therefore bind to them, while callers set
 * them like ordinary properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rain
{
    /// <summary>
    /// A button showing a picture above a line of text (the magic box buttons).
    /// </summary>
    public partial class ImageVButton : Button
    {
        /// <summary>
        /// Text, Image and FontColor register no metadata, so each starts as null until a caller or
        /// a style sets it.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ImageVButton));

        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(ImageSource), typeof(ImageVButton));

        public static readonly DependencyProperty FontColorProperty =
            DependencyProperty.Register("FontColor", typeof(Brush), typeof(ImageVButton));

        /// <summary>
        /// The default NaN is what WPF layout takes as an automatic size, unlike 0, which would be
        /// a real height of zero.
        /// </summary>
        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(double), typeof(ImageVButton), new PropertyMetadata(double.NaN));

        public ImageVButton()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public Brush FontColor
        {
            get { return (Brush)GetValue(FontColorProperty); }
            set { SetValue(FontColorProperty, value); }
        }

        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }
    }
}
