/*
 * Holds a 2D transform state: an X and Y offset, a scale factor and a rotation angle. Each
 * property raises PropertyChanged only when its value differs. It starts with no offset, scale 1
 * and angle 0, which leaves a target unchanged. There is no reset method, so returning to that
 * state means setting the four properties back one by one.
 */
using System.Windows;
using System.ComponentModel;

namespace Rain
{
    public class TransformVM : INotifyPropertyChanged
    {
        private double translateX;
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

        private double translateY;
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
        /// <summary>
        /// The scale starts at 1 rather than the default 0, because a factor of 0 would shrink a
        /// target to nothing.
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
        private double rotateAngle;
        public double RotateAngle
        {
            get { return rotateAngle; }
            set
            {
                // Angles are compared as stored, without wrapping, so going from 360 to 0 counts
                // as a change and raises an event.
                if (value != rotateAngle)
                {
                    rotateAngle = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RotateAngle"));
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
