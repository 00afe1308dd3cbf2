/*
 * Holds an invite code string and its QR code image for display, and announces each through
 * PropertyChanged. Both setters notify on every assignment without comparing against the old
 * value.
 */
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class QRcodeVM : INotifyPropertyChanged
    {
        private string inviteCode;

        public string InviteCode
        {
            get { return inviteCode; }
            set
            {
                inviteCode = value;
                OnPropertyChanged(new PropertyChangedEventArgs("InviteCode"));
            }
        }

        /// <summary>
        /// Both fields stay null until assigned, so anything that reads them before then gets null.
        /// </summary>
        private ImageSource qrcodeImage;

        public ImageSource QRcodeImage
        {
            get { return qrcodeImage; }
            set
            {
                qrcodeImage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("QRcodeImage"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
