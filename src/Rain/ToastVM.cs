/*
 * Holds a toast's text and three flags for top, centre and bottom placement, all starting true.
 * The flags notify only on change. TipText notifies on every assignment, so setting the same
 * message again still raises an event that listeners can react to.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class ToastVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing here keeps the three flags exclusive, so any combination can be set, including
        /// all three true.
        /// </summary>
        private bool topTip = true;
        public bool TopTip
        {
            get { return topTip; }
            set
            {
                if (value != topTip)
                {
                    topTip = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TopTip"));
                }
            }
        }

        private bool centerTip = true;
        public bool CenterTip
        {
            get { return centerTip; }
            set
            {
                if (value != centerTip)
                {
                    centerTip = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CenterTip"));
                }
            }
        }

        private bool bottomTip = true;
        public bool BottomTip
        {
            get { return bottomTip; }
            set
            {
                if (value != bottomTip)
                {
                    bottomTip = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("BottomTip"));
                }
            }
        }

        /// <summary>
        /// The text is null until a message is assigned.
        /// </summary>
        private string tipText;
        public string TipText
        {
            get { return tipText; }
            set
            {
                tipText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TipText"));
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
