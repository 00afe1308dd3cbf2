using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// Countdown of a sent problem: whether it has a limit, is almost over or over, the time left
    /// as text and whether the problem was sent. Written from pool threads.
    /// </summary>
    public class CountDownVM : INotifyPropertyChanged
    {
        private bool hasLimit;
        public bool HasLimit
        {
            get { return hasLimit; }
            set
            {
                // Each setter raises only on a real change, under its name as a string literal;
                // renaming a property means renaming the string too.
                if (value != hasLimit)
                {
                    hasLimit = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("HasLimit"));
                }
            }
        }

        private bool almostEnd;
        public bool AlmostEnd
        {
            get { return almostEnd; }
            set
            {
                if (value != almostEnd)
                {
                    almostEnd = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("AlmostEnd"));
                }
            }
        }

        private bool ended;
        public bool Ended
        {
            get { return ended; }
            set
            {
                if (value != ended)
                {
                    ended = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Ended"));
                }
            }
        }

        private string cdTime;
        public string CDTime
        {
            get { return cdTime; }
            set
            {
                if (value != cdTime)
                {
                    cdTime = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CDTime"));
                }
            }
        }

        private bool isSend;
        public bool IsSend
        {
            get { return isSend; }
            set
            {
                if (value != isSend)
                {
                    isSend = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsSend"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Handlers run on whichever thread sets the property, a pool thread by the class
            // summary; nothing here switches to the UI thread.
            PropertyChanged?.Invoke(this, e);
        }
    }
}
