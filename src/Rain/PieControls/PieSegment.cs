using System.ComponentModel;

namespace Rain.PieControls
{
    /// <summary>
    /// One slice of a pie chart: its share is Value against the collection's total.
    /// </summary>
    public class PieSegment : INotifyPropertyChanged
    {
        private double value;
        private string name;

        public event PropertyChangedEventHandler PropertyChanged;

        public double Value
        {
            get => value;
            set { this.value = value; OnPropertyChanged("Value"); }
        }

        public string Name
        {
            get => name;
            set { name = value; OnPropertyChanged("Name"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
