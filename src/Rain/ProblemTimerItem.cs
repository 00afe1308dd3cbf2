using System.ComponentModel;
using System.Windows.Media;
using Rain.Data;

namespace Rain
{
    /// <summary>
    /// One time limit option for sending a problem: Num in NumScale units (UNDEFINE for the rows
    /// without a number), the unit text in the selected language, an optional picture, and
    /// whether choosing it sends the problem (false on the placeholder row).
    /// </summary>
    public class ProblemTimerItem : INotifyPropertyChanged
    {
        public ProblemTimerItem(string num, string unitKey, TimeScale numScale, System.Drawing.Bitmap image = null, bool sendable = true)
        {
            Num = num;
            UnitKey = unitKey;
            Unit = unitKey;
            NumScale = numScale;
            if (image != null)
            {
                Image = ImageUtils.BitmapToImageSource(image);
            }
            Sendable = sendable;
        }

        public string Num { get; private set; }

        public string UnitKey { get; private set; }

        public TimeScale NumScale { get; private set; }

        public ImageSource Image { get; private set; }

        public bool Sendable { get; private set; }

        /// <summary>
        /// Set with the unit's key; holds the unit's text in the selected language.
        /// </summary>
        private string unit;
        public string Unit
        {
            get { return unit; }
            set
            {
                unit = EvdeTix.Globals.ThisAddIn.LanguageHelperObj.GetMsgLableValue(value, true);
                OnPropertyChanged(new PropertyChangedEventArgs("Unit"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
