using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rain
{
    /// <summary>
    /// A student card: avatar, name (Text) and student number (Text2), with a separator line
    /// below that a horizontal row of cards hides.
    /// </summary>
    public partial class ImageTextBlock : UserControl
    {
        public ImageTextBlock()
        {
            InitializeComponent();
        }

        public ImageSource Image
        {
            get { return img.Source; }
            set { img.Source = value; }
        }

        public string Text
        {
            get { return txt.Text; }
            set { txt.Text = value; }
        }

        public string Text2
        {
            get { return txt2.Text; }
            set { txt2.Text = value; }
        }

        public Visibility LineVisibility
        {
            get { return line.Visibility; }
            set { line.Visibility = value; }
        }
    }
}
