/*
 * Holds the state of a box that opens and shows text content with an icon. Listeners are notified
 * through PropertyChanged. BoxOpen, ShowContent and Content raise the event only when the new
 * value differs from the stored one. IconImage raises it on every assignment, even when the same
 * image is assigned again.
 */
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class MagicBoxVM : INotifyPropertyChanged
    {
        private bool boxOpen;
        public bool BoxOpen
        {
            get { return boxOpen; }
            set
            {
                // Equal values are skipped, so listeners are never told about a change that did
                // not happen: setting true twice raises one event.
                if (value != boxOpen)
                {
                    boxOpen = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("BoxOpen"));
                }
            }
        }
        private bool showContent;
        public bool ShowContent
        {
            get { return showContent; }
            set
            {
                if (value != showContent)
                {
                    showContent = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ShowContent"));
                }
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

        private string content;
        public string Content
        {
            get { return content; }
            set
            {
                // String != compares contents, so a different string instance with the same
                // characters is treated as unchanged and raises nothing.
                if (value != content)
                {
                    content = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Content"));
                }
            }
        }

        private ImageSource iconImage;
        public ImageSource IconImage
        {
            get { return iconImage; }
            set
            {
                // There is no comparison here, so assigning the same ImageSource again still
                // raises a notification.
                iconImage = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IconImage"));
            }
        }
    }
}
