/*
 * Holds one pie chart legend entry, a dot colour and three strings, and raises PropertyChanged on
 * every assignment, equal values included. Each property passes this instance as the sender to the
 * private helper, which forwards it with the property's name.
 */
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace Rain.PieControls
{
    /// <summary>
    /// Class that contains the color and name for the pie chart's legend.
    /// </summary>
    public class LegendItem : INotifyPropertyChanged
    {
        /// <summary>
        /// These fields are written only through their properties, so each change is announced.
        /// </summary>
        private Color color;
        private string note;
        private string noteNum;
        private string totalNote;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the color to the indicator.
        /// </summary>
        public Color DotColor
        {
            get => color;
            set
            {
                color = value;
                onPropertyChanged(this, "DotColor");
            }
        }

        public string Note
        {
            get => note;
            set
            {
                note = value;
                onPropertyChanged(this, "Note");
            }
        }

        public string NoteNum
        {
            get => noteNum;
            set
            {
                noteNum = value;
                onPropertyChanged(this, "NoteNum");
            }
        }

        public string TotalNote
        {
            get => totalNote;
            set
            {
                totalNote = value;
                onPropertyChanged(this, "TotalNote");
            }
        }

        /// <summary>
        /// A new PropertyChangedEventArgs is built on every call, and nothing happens when no
        /// handler is attached.
        /// </summary>
        private void onPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
