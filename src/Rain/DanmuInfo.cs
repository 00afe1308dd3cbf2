/*
 * Holds one danmu entry for data binding. Only Message and Time raise PropertyChanged, and only
 * when the new value differs; User_id, ID and User_avatar_46 are plain properties whose changes
 * bindings won't see.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Windows;

namespace Rain
{
    public class DanmuInfo : INotifyPropertyChanged
    {
        public string Message
        {
            get { return _message; }
            set
            {
                // Skipping equal values avoids redundant notifications and binding refreshes.
                if (value != _message)
                {
                    _message = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Message"));
                }
            }
        }

        public int User_id { get; set; }
        public int ID { get; set; }
        public string User_avatar_46 { get; set; }

        public string Time
        {
            get { return _time; }
            set
            {
                if (value != _time)
                {
                    _time = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Time"));
                }
            }
        }

        private string _message;
        private string _time;
        
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            PropertyChanged?.Invoke(this, e);
        }
    }
}
