using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// One bar of the column chart; the chart sets HeightScale and IsHighlight after it shows the bar.
    /// </summary>
    public class ColumnData : INotifyPropertyChanged
    {
        private string name;
        private double value;
        private bool isHighlight;
        private string descript;
        private double heightScale;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // String == compares contents, so an equal string in another instance raises
                // nothing.
                if (value != name)
                {
                    name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public double Value
        {
            get
            {
                return this.value;
            }
            set
            {
                // NaN != NaN is true, so setting NaN raises the event every time, even when NaN is
                // already stored.
                if (value != this.value)
                {
                    this.value = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Value"));
                }
            }
        }

        public bool IsHighlight
        {
            get
            {
                return isHighlight;
            }
            set
            {
                if (value != isHighlight)
                {
                    isHighlight = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsHighlight"));
                }
            }
        }

        public string Descript
        {
            get
            {
                return descript;
            }
            set
            {
                if (value != descript)
                {
                    descript = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Descript"));
                }
            }
        }

        public double HeightScale
        {
            get
            {
                return heightScale;
            }
            set
            {
                if (value != heightScale)
                {
                    heightScale = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("HeightScale"));
                }
            }
        }

        /// <summary>
        /// Public, so callers can raise a change for any name, including names this class lacks.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
