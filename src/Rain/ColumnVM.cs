using System.ComponentModel;

namespace Rain
{
    /// <summary>
    /// Transform of the column chart, and whether it is shrunk aside (only then can it be dragged).
    /// </summary>
    public class ColumnVM : TransformVM
    {
        private bool zoomed;
        public bool Zoomed
        {
            get { return zoomed; }
            set
            {
                if (value != zoomed)
                {
                    zoomed = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Zoomed"));
                }
            }
        }
    }
}
