/*
 * Holds one flag for whether detail is shown, starting true, and raises PropertyChanged only when
 * the flag actually flips, so setting true on true is silent.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class ShowVM : INotifyPropertyChanged
    {
        private bool showDetail = true;
        public bool ShowDetail
        {
            get { return showDetail; }
            set
            {
                if (showDetail != value)
                {
                    showDetail = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ShowDetail"));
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
    }
}
