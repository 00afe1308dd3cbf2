using Rain;
using Rain.Data;

namespace EvdeTix
{
    /// <summary>
    /// The slide show: the add-in hands over its window's handle, App activates that window and
    /// sends it the keys for next, previous, end and go-to.
    /// </summary>
    internal partial class App
    {
        private int _slideShowWnd;

        /// <summary>The slide show runs while its window is known (hwnd &gt; 0).</summary>
        public bool IsSlideShow
        {
            get { return _slideShowWnd > 0; }
        }

        public void SetSlideShowWnd(int hwnd)
        {
            _slideShowWnd = hwnd;
            OnUI(() =>
            {
                _ntWin.SlideShowWndHandle = hwnd;
                _ntWin.p.SlideShowWndHandle = hwnd;
            });
        }

        /// <summary>
        /// A slide show has begun in the window hwnd: the overlay shows the pad, or the shared
        /// computer's page when sv.
        /// </summary>
        public void BeginSlideShow(bool sv, int hwnd)
        {
            SharedVersion = sv;
            SetSlideShowWnd(hwnd);
            OnUI(() =>
            {
                // The pad and the shared computer's page take the logo the add-in chose (customlogo) before the show.
                _ntWin.p.logoGrid.Background = CResources.Back.BitmapToImageBrush();
                _ntWin.p.logoImg.Source = CResources.WhiteLogo.BitmapToImageSource();
                _ntWin.sv.back.Background = CResources.Back.BitmapToImageBrush();
                _ntWin.sv.logo.Source = CResources.WhiteLogo.BitmapToImageSource();
                ShowPage(sv ? NTWin.SharedVersion_Ctrl : NTWin.RainPad_Ctrl, true);
                DownloadQRCode();
            });
        }

        /// <summary>The slide show has ended: the overlay and its windows go.</summary>
        public void DoEndSlideShow()
        {
            CurrentSlideIndex = 0;
            SetSlideShowWnd(0);
            HideQRCodeZoom();
            HideMediaPlayer();
            HideNTWin();
        }

        /// <summary>Starts the lesson from the pad (the remote's "start").</summary>
        public void LaunchPresentation()
        {
            OnUI(() => _ntWin.p.LaunchPresentation());
        }

        public void SlideShowWnd_ViewNext()
        {
            SendSlideShowKeys(_slideShowWnd, VK_NEXT);
        }

        public void SlideShowWnd_ViewPrevious()
        {
            SendSlideShowKeys(_slideShowWnd, VK_PRIOR);
        }

        public void SlideShowWnd_EndShow()
        {
            SendSlideShowKeys(_slideShowWnd, VK_ESCAPE);
        }

        /// <summary>Goes to the 1-based slide: its number, then Enter.</summary>
        public void SlideShowWnd_GotoSlide(int slideIndex)
        {
            SendSlideShowKeys(_slideShowWnd, GotoSlideKeys(slideIndex));
        }

        /// <summary>
        /// The slide show shows a black page: the overlays and the video close, and the server
        /// is told.
        /// </summary>
        public void BlackPage()
        {
            HideAll(false);
            ClearProblemDisplay();
            HideMediaPlayer();
            if (ActiveLesson != null && ActivePres != null)
                RainMessager?.Send(new { op = "blackpage", lessonid = ActiveLesson.ID, presentation = ActivePres.PresentationID });
        }
    }
}
