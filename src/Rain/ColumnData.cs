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
            get => name;
            set { name = value; OnPropertyChanged("Name"); }
        }

        public double Value
        {
            get => value;
            set { this.value = value; OnPropertyChanged("Value"); }
        }

        public bool IsHighlight
        {
            get => isHighlight;
            set { isHighlight = value; OnPropertyChanged("IsHighlight"); }
        }

        public string Descript
        {
            get => descript;
            set { descript = value; OnPropertyChanged("Descript"); }
        }

        public double HeightScale
        {
            get => heightScale;
            set { heightScale = value; OnPropertyChanged("HeightScale"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
