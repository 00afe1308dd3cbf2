/*
 * View model holding binding flags for the notice bar and navigation buttons, scale values, the
 * PPT position and size, and a selected BaseVM that Hide can turn off. Hide clears
 * SelectView.IsVisible and, when asked, finds the application's NTWin and passes its
 * SlideShowWndHandle to Globals.ThisAddIn.SlideShowWndActivate. The window lookup runs until an
 * NTWin is found; after that the cached window is reused.
 */
using EvdeTix;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Rain
{
    public class ContainerVM : INotifyPropertyChanged
    {
        private List<BaseVM> _vmList;
        /// <summary>
        /// Cached by the first ResetPointerType call that finds an NTWin and reused after that;
        /// null until then.
        /// </summary>
        private Window Win;

        /// <summary>
        /// The view Hide acts on; it must be set before Hide is called, since Hide reads it without
        /// a null check.
        /// </summary>
        public BaseVM SelectView;

        public ContainerVM() {
            _vmList = new List<BaseVM>();
        }

        private bool _noticeBarVisible;

        private bool _navigateBtnVisible;

        /// <summary>
        /// Initial values returned by HeightScale and WidthScale until a caller assigns new ones.
        /// </summary>
        private double _heightScale = 768;
        private double _widthScale = 1366;
        //ppt左上角坐标
        private double _pptHeight;
        private double _pptWidth;
        private double _pptLeft;
        private double _pptTop;
        private double _pptRight;
        private double _pptBottom;


        public bool NoticeBarVisible
        {
            get
            {
                return _noticeBarVisible;
            }
            set
            {
                if (value != _noticeBarVisible)
                {
                    _noticeBarVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("NoticeBarVisible"));
                }
            }
        }

        public bool NavigateBtnVisible
        {
            get
            {
                return _navigateBtnVisible;
            }
            set
            {
                if (value != _navigateBtnVisible)
                {
                    _navigateBtnVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("NavigateBtnVisible"));
                }
            }
        }






        /// <summary>
        /// Unlike the two flags above, the scale and PPT setters store and notify on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public double HeightScale
        {
            get
            {
                return _heightScale;
            }
            set
            {
                _heightScale = value;
                OnPropertyChanged(new PropertyChangedEventArgs("HeightScale"));
            }
        }

        public double WidthScale
        {
            get
            {
                return _widthScale;
            }
            set
            {
                _widthScale = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WidthScale"));
            }
        }

        public double PPTHeight
        {
            get { return _pptHeight; }
            set
            {
                _pptHeight = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTHeight"));
            }
        }
        public double PPTWidth
        {
            get { return _pptWidth; }
            set
            {
                _pptWidth = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTWidth"));
            }
        }
        public double PPTLeft
        {
            get { return _pptLeft; }
            set
            {
                _pptLeft = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTLeft"));
            }
        }
        public double PPTTop
        {
            get { return _pptTop; }
            set
            {
                _pptTop = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTTop"));
            }
        }
        public double PPTRight
        {
            get { return _pptRight; }
            set
            {
                _pptRight = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTRight"));
            }
        }
        public double PPTBottom
        {
            get { return _pptBottom; }
            set
            {
                _pptBottom = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PPTBottom"));
            }
        }



        /// <summary>
        /// 属性改变
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run synchronously on the calling thread; nothing happens while none is
        /// attached.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public void Show(BaseVM selView)
        {
        }

        public void Hide(bool activateSlideShow)
        {
            SelectView.IsVisible = false;

            // Passing false only hides the view; no window lookup or slide show call happens.
            if (activateSlideShow)
            {
                ResetPointerType();
            }
        }

        private void ResetPointerType()
        {
            // Win is the overlay window, the application's NTWin, found on first use.
            Win = Win ?? Application.Current.Windows.OfType<NTWin>().FirstOrDefault();
            // Requires an NTWin to be open: if none is found, Win stays null and this line throws,
            // and the next call searches again.
            Globals.ThisAddIn.SlideShowWndActivate((Win as NTWin).SlideShowWndHandle);
        }
    }
}
