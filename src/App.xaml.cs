using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace EvdeTix
{
    /// <summary>
    /// The program's hub: Globals.ThisAddIn returns it, and every part calls it. Internal like
    /// AppServer, which it exposes. The parts that need the lesson, the overlay and the
    /// connections live in App.Hub.cs, App.Overlay.cs and App.SlideShow.cs.
    /// </summary>
    internal partial class App : Application
    {
        /// <summary>Endpoint text ("ip:port") of the add-in that spoke last; AppServer keeps it.</summary>
        public string ActiveAddin { get; set; }

        /// <summary>AppServer's auto-quit countdown flag.</summary>
        public bool Closing { get; set; }

        /// <summary>The slide show runs on a shared (public) computer; set by BeginSlideShow.</summary>
        public bool SharedVersion { get; set; }

        /// <summary>True while TryGetAvatar downloads the user's avatar.</summary>
        public bool DownloadingUserAvatar { get; set; }

        /// <summary>1-based index of the slide on screen; 0 when none.</summary>
        public int CurrentSlideIndex { get; set; }

        /// <summary>True while the presenter view drives the slides, so App neither hides pads nor forwards navigation.</summary>
        public bool NPIsAlive { get; set; }

        /// <summary>True while a login is being waited for.</summary>
        public bool ShowingLogin { get; set; }

        // Slide-show window rectangle (w*) and the add-in's area rectangle (a*), as the add-in sends them.
        public double wWidth, wHeight, wLeft, wTop, wRight, wBottom;
        public double aWidth, aHeight, aLeft, aTop, aRight, aBottom;

        /// <summary>The message window of ShowMsgForm; also the owner of RainProtocol's network prompt.</summary>
        public MessageWindow msgForm;
        private MessageWindow _messageWin;
        private MediaPlayerWindow _mediaPlayer;
        private QRCodeZoomWindow _qrCodeZoom;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            StartParts();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            StopParts();
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        private void OnUI(Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        #region Message windows
        /// <summary>
        /// Shows the message window; a null actionButtonText means no action button, the action
        /// button reconnects, and seconds &gt; 0 closes the window after that many seconds.
        /// </summary>
        public void ShowMsgForm(string message, string actionButtonText, string closeButtonText, int seconds)
        {
            OnUI(() =>
            {
                if (msgForm == null)
                    msgForm = new MessageWindow();
                msgForm.ShowText(message, null, actionButtonText, closeButtonText, seconds * 1000, MsgFormAction);
            });
        }

        public void HideMsgForm()
        {
            OnUI(() => msgForm?.HideText());
        }

        /// <summary>Brings the message window to the front when it is showing.</summary>
        public void MessageWinActive()
        {
            OnUI(() =>
            {
                if (msgForm != null && msgForm.IsVisible)
                    msgForm.Activate();
            });
        }
        #endregion

        public void HideQRCodeZoom()
        {
            OnUI(() => _qrCodeZoom?.Hide());
        }

        public void HideMediaPlayer()
        {
            OnUI(() => _mediaPlayer?.Stop());
        }

        #region user32: the slide-show window
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const int VK_RETURN = 0x0D;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_PRIOR = 0x21;
        private const int VK_NEXT = 0x22;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Gives the focus back to the slide-show window.</summary>
        public void SlideShowWndActivate(int slideShowWndHandle)
        {
            if (slideShowWndHandle > 0 && IsWindow((IntPtr)slideShowWndHandle))
                SetForegroundWindow((IntPtr)slideShowWndHandle);
        }

        /// <summary>Activates the slide-show window and posts it the key presses, in order.</summary>
        private bool SendSlideShowKeys(int hwnd, params int[] keys)
        {
            if (hwnd <= 0 || !IsWindow((IntPtr)hwnd))
                return false;
            SetForegroundWindow((IntPtr)hwnd);
            foreach (int vk in keys)
            {
                PostMessage((IntPtr)hwnd, WM_KEYDOWN, (IntPtr)vk, IntPtr.Zero);
                PostMessage((IntPtr)hwnd, WM_KEYUP, (IntPtr)vk, (IntPtr)unchecked((int)0xC0000001));
            }
            return true;
        }

        /// <summary>The keys that make the slide show go to a slide: its number, then Enter.</summary>
        internal static int[] GotoSlideKeys(int slideIndex)
        {
            string digits = slideIndex.ToString();
            int[] keys = new int[digits.Length + 1];
            for (int i = 0; i < digits.Length; i++)
                keys[i] = digits[i]; // VK_0..VK_9 equal '0'..'9'
            keys[digits.Length] = VK_RETURN;
            return keys;
        }
        #endregion
    }
}
