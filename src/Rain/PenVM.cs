/*
 * Holds pen settings, a stroke width and a brush, for listeners that observe PropertyChanged, and
 * each setter notifies only on a real change.
 */
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class PenVM : INotifyPropertyChanged
    {
        /// <summary>
        /// The width starts at 10. The brush starts null until a caller assigns one.
        /// </summary>
        private double penWidth = 10;
        public double PenWidth
        {
            get { return penWidth; }
            set
            {
                if (value != penWidth)
                {
                    penWidth = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("PenWidth"));
                }
            }
        }
        
        private Brush penColor;
        public Brush PenColor
        {
            get { return penColor; }
            set
            {
                // Brush does not override equality, so this compares references: a new brush of
                // the same colour still counts as a change.
                if (value != penColor)
                {
                    penColor = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("PenColor"));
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
