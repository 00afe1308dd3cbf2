/*
 * Holds an ID and a Danmu text for binding; both setters store and notify on every assignment
 * without comparing to the old value.
 */
using System.ComponentModel;
using System.Windows;

namespace Rain
{
    public class DanmuVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at -1, so an instance whose ID was never assigned reads -1 rather than 0.
        /// </summary>
        private int id = -1;

        private string danmu;
        public int ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ID"));
            }
        }

        public string Danmu
        {
            get
            {
                return danmu;
            }
            set
            {
                danmu = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Danmu"));
            }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // No handler attached means the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
