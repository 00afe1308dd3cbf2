/*
 * Holds one named value of a pie chart. PropertyChanged is raised with the property's name only
 * when Value or Name is set to something different; setting the same value again raises nothing.
 */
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
            get
            {
                return this.value;
            }
            set
            {
                // Exact comparison, so any change, however small, raises the event. NaN never
                // equals itself, so setting NaN again raises it each time.
                if (value != this.value)
                {
                    this.value = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Value"));
                }
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // String inequality compares content, so an equal string in a new instance raises
                // nothing.
                if (value != name)
                {
                    name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
