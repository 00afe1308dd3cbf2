/*
 * Exposes one bool, MouseCapture, for binding; its setter stores and raises PropertyChanged only
 * when the new value differs, so assigning the current value again sends no notification.
 */
using EvdeTix;
using System.ComponentModel;

namespace Rain
{
    public class AppBtnVM : INotifyPropertyChanged
    {
        private bool mouseCapture;

        public bool MouseCapture
        {
            get
            {
                return mouseCapture;
            }
            set
            {
                if (value != mouseCapture)
                {
                    mouseCapture = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MouseCapture"));
                }
            }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
