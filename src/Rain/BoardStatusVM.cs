/*
 * Wraps a single BoardChecked flag for binding and raises PropertyChanged only when an assignment
 * actually changes it.
 */
using EvdeTix;
using System.ComponentModel;

namespace Rain
{
    public class BoardStatusVM : INotifyPropertyChanged
    {
        private bool boardChecked;

        public bool BoardChecked
        {
            get
            {
                return boardChecked;
            }
            set
            {
                // Assigning the current value skips both the store and the notification, so a
                // two-way binding writing back the same value causes no extra event.
                if (value != boardChecked)
                {
                    boardChecked = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("BoardChecked"));
                }
            }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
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
