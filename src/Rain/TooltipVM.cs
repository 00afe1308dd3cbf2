/*
 * Holds a single tooltip text and raises PropertyChanged on each assignment, whether or not the
 * text changed.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class TooltipVM : INotifyPropertyChanged
    {
        /// <summary>
        /// The text starts null until a caller assigns it.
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
