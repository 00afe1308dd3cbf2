using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EvdeTix
{
    /// <summary>
    /// The lesson's QR code and invite code over the whole screen; a click or Escape closes it.
    /// </summary>
    public partial class QRCodeZoomWindow : Window
    {
        public QRCodeZoomWindow()
        {
            InitializeComponent();
        }

        public void ShowCode(ImageSource qrcode, string inviteCode, bool activate)
        {
            qrcodeImg.Source = qrcode;
            inviteText.Text = inviteCode;
            ShowActivated = activate;
            Show();
            if (activate)
                Activate();
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Hide();
        }
    }
}
