/*
 * Holds the view state of one item that may carry a picture, text or both. It tracks what is
 * present and shown, whether sending is enabled, and the picture's zoom, rotation and pan, with
 * two flags for whether zooming further in or out is enabled. Every setter except ID stores the
 * value and raises PropertyChanged only when it differs from the current one. ClearStatus puts the
 * transform and both zoom flags back to their starting values through those setters, so listeners
 * hear about each field that actually moves.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class PicTextVM : INotifyPropertyChanged
    {
        /// <summary>
        /// ID is a plain auto property and raises no notification, so listeners that already read
        /// it keep the old value after a change.
        /// </summary>
        public int ID { get; set; }

        private bool hasPic = false;
        public bool HasPic
        {
            get { return hasPic; }
            set
            {
                if (value != hasPic)
                {
                    hasPic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("HasPic"));
                }
            }
        }
        private bool hasText = false;
        public bool HasText
        {
            get { return hasText; }
            set
            {
                if (value != hasText)
                {
                    hasText = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("HasText"));
                }
            }
        }

        /// <summary>
        /// The starting values are no picture, no text, picture shown, sending enabled, scale 1,
        /// angle 0, both zoom directions enabled and no offset. ClearStatus restores all of these
        /// except the first four.
        /// </summary>
        private bool showPic = true;
        public bool ShowPic
        {
            get { return showPic; }
            set
            {
                if (value != showPic)
                {
                    showPic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ShowPic"));
                }
            }
        }

        private bool sendEnable = true;
        public bool SendEnable
        {
            get { return sendEnable; }
            set
            {
                if (value != sendEnable)
                {
                    sendEnable = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SendEnable"));
                }
            }
        }

        /// <summary>
        /// Doubles are compared exactly, so a computed scale of 1.0000001 counts as different from
        /// 1 and notifies.
        /// </summary>
        private double zoomScale = 1;
        public double ZoomScale
        {
            get { return zoomScale; }
            set
            {
                if (value != zoomScale)
                {
                    zoomScale = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ZoomScale"));
                }
            }
        }

        private double rotateAngle = 0;
        public double RotateAngle
        {
            get { return rotateAngle; }
            set
            {
                if (value != rotateAngle)
                {
                    rotateAngle = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RotateAngle"));
                }
            }
        }

        private bool maxScaleEnable = true;
        public bool MaxScaleEnable
        {
            get { return maxScaleEnable; }
            set
            {
                if (value != maxScaleEnable)
                {
                    maxScaleEnable = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MaxScaleEnable"));
                }
            }
        }

        private bool minScaleEnable = true;
        public bool MinScaleEnable
        {
            get { return minScaleEnable; }
            set
            {
                if (value != minScaleEnable)
                {
                    minScaleEnable = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("MinScaleEnable"));
                }
            }
        }

        private double translateX = 0;
        public double TranslateX
        {
            get { return translateX; }
            set
            {
                if (value != translateX)
                {
                    translateX = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TranslateX"));
                }
            }
        }

        private double translateY = 0;
        public double TranslateY
        {
            get { return translateY; }
            set
            {
                if (value != translateY)
                {
                    translateY = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TranslateY"));
                }
            }
        }

        // Unzoomed, unrotated and centred, as each new post or answer starts.
        public void ClearStatus()
        {
            // Each assignment goes through its setter, so only differing fields raise events. For
            // a picture at scale 2, panned to (40, 0), with angle 0 and both flags true, the reset
            // raises two events: ZoomScale and TranslateX. HasPic, HasText, ShowPic and SendEnable
            // are not touched.
            ZoomScale = 1;
            RotateAngle = 0;
            MinScaleEnable = true;
            MaxScaleEnable = true;
            TranslateX = 0;
            TranslateY = 0;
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
