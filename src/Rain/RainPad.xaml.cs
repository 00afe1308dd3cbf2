/*
 * Drives a WPF pad that shows a lesson QR code and invite code, then hands off to a presentation
 * after a click, the Enter key or a countdown. The pad has two layouts. MainGrid is the full-size
 * pad and MinimizationGrid is the compact one, and SetPadState switches between them. Loading and
 * QR text come in through AdjustComponent, ChangeQRCode and DownloadAndShowQRCode. ResumeButton
 * then enables the launch button and starts a thread-pool countdown. Launching always ends in the
 * two-argument DoLaunchPresentation, which minimizes and hides the pad and notifies the global
 * add-in. Timer callbacks run off the UI thread, so every UI access from them goes through
 * Dispatcher.Invoke.
 */
using Rain.Conf;
using Rain.Data;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Rain
{
    /// <summary>
    /// RainPad.xaml 的交互逻辑
    /// </summary>
    public partial class RainPad : System.Windows.Controls.UserControl, IWin
    {
        /// <summary>
        /// Backing field for IsActive; it is compared before each write so clients are not notified
        /// about unchanged values.
        /// </summary>
        bool _isActive = false;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                // Only a real change sends the "rainpadactive" message, so setting the same value
                // again sends nothing to the active client.
                if (_isActive != value)
                {
                    _isActive = value;
                    EvdeTix.Globals.ThisAddIn.SendToActiveClient(new
                    { type = "rainpadactive", active = _isActive });
                }
            }
        }
        /// <summary>
        /// Language helper taken from the control's own resources; the constructor and SetLange set
        /// it to the add-in's selected culture.
        /// </summary>
        public LanguageHelper LHO;

        /// <summary>
        /// Runs on every visibility change. Hiding closes the overlays and pauses both timers, and
        /// showing refreshes the bar and fades the pad in.
        /// </summary>
        private void RainPad_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Both timers are paused with Change(Infinite) and kept, not disposed, so
            // StartLaunchCountDown and MouseEnter can restart them later.
            if (this.Visibility != Visibility.Visible)
            {
                helpGrid.Visibility = Visibility.Collapsed;
                reconnectConfirmGrid.Visibility = Visibility.Collapsed;
                // The timers are created lazily, so either may still be null if the pad was hidden
                // before any countdown or hover started.
                if (_launch_CountDown != null)
                {
                    _launch_CountDown.Change(Timeout.Infinite, Timeout.Infinite);
                }
                if (_btnShowFullScreen_MouseHoverCounter != null)
                {
                    _btnShowFullScreen_MouseHoverCounter.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            else
            {
                // parentWin must already be set through SetParent with an NTWin; the as-cast below
                // is dereferenced directly.
                EvdeTix.Globals.ThisAddIn.RainPadShown();
                // The bar panel is shown only while a device is attached; the tip view is
                // collapsed here rather than shown, unlike in SetBarVisibility.
                if ((this.parentWin as NTWin).HasRainUSBDevice)
                {
                    if (barTipView.Visibility == Visibility.Visible)
                    {
                        barTipView.Visibility = Visibility.Collapsed;
                    }
                    barPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    barPanel.Visibility = Visibility.Collapsed;
                }
                // In the full layout, animations on Opacity are cleared so the local value 1 takes
                // effect at once; otherwise the pad fades in from 0 to 1 over 200 ms.
                if (this.MainGrid.Visibility == Visibility.Visible)
                {
                    // Passing null removes the animations applied to Opacity; without this the
                    // local assignment on the next line could be masked.
                    this.BeginAnimation(OpacityProperty, null);
                    this.Opacity = 1;
                    if ((this.parentWin as NTWin).HasRainUSBDevice)
                        SelectDefaultButton();
                }
                else
                {
                    System.Windows.Media.Animation.DoubleAnimation opacityAni = new System.Windows.Media
                                              .Animation.DoubleAnimation(0, 1,
                    new Duration(new TimeSpan(0, 0, 0, 0, 200)));
                    // Compose hands off from any running Opacity animation instead of replacing it
                    // outright.
                    this.BeginAnimation(OpacityProperty, opacityAni, System.Windows.Media.Animation.HandoffBehavior.Compose);

                }
            }
        }

        /// <summary>
        /// Builds the pad in its full layout with the loading indicator visible. The whole body
        /// sits in an empty catch, so a failure partway leaves later steps undone without an error.
        /// </summary>
        public RainPad()
        {
            try
            {
                InitializeComponent();
                // LHO is null if the resource is missing or is not a LanguageHelper, and the next
                // line would then throw into the empty catch.
                LHO = this.Resources["LanguageHelper"] as LanguageHelper;
                LHO.SetLanguage(EvdeTix.Globals.ThisAddIn.LanguageHelperObj.SelectedLanguage.CultureName);

                MainGrid.Visibility = Visibility.Visible;

                helpimg.Source = ImageUtils.BitmapToImageSource(EvdeTix.Globals.ThisAddIn.LanguageHelperObj.GetMsgLableBitmap("help_detail",
                                                                                   true));
                helpGrid.Visibility = Visibility.Collapsed;

                loading.Visibility = Visibility.Visible;

                this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(RainPad_IsVisibleChanged);
                MinimizationGrid.Visibility = Visibility.Collapsed;
                label_Bottom.Content = LHO.GetMsgLableValue("aglessonstart", true);
                _launch_CountDown = null;
                // One ContainerVM is shared as DataContext by several views, so a change to its
                // scale values reaches all of them.
                CVM = new ContainerVM();
                // 1366×768 is the baseline layout size; heights such as 100 * HeightScale / 768
                // come to exactly 100 at this scale.
                CVM.HeightScale = 768;
                CVM.WidthScale = 1366;
                codeGrid.DataContext = CVM;
                button.DataContext = CVM;
                barPanelView.DataContext = CVM;
                barTipView.DataContext = CVM;
                logoView.DataContext = CVM;
                buttonView.DataContext = CVM;
                logoGrid.Background = CResources.Back.BitmapToImageBrush();
                logoImg.Source = CResources.WhiteLogo.BitmapToImageSource();
            }
            catch
            {

            }
            // Set after the try block so the handle starts at 0 even if initialization threw;
            // DoLaunchPresentation does its add-in work only when the handle is above 0.
            SlideShowWndHandle = 0;
        }

        /// <summary>
        /// Reapplies the add-in's selected culture and reloads the localized help image. It can be
        /// called from any thread because it marshals to the UI thread.
        /// </summary>
        public void SetLange()
        {
            this.Dispatcher.Invoke
            (new Action(() =>
            {
                LHO.SetLanguage(EvdeTix.Globals.ThisAddIn
                .LanguageHelperObj.SelectedLanguage.CultureName);
                helpimg.Source = ImageUtils.BitmapToImageSource(EvdeTix
                .Globals.ThisAddIn.LanguageHelperObj
                .GetMsgLableBitmap("help_detail",
                true));
            }));
        }
        /// <summary>
        /// Shared scale and binding model; AdjustComponent, ZoomChecked and ZoomUnchecked read
        /// HeightScale from it.
        /// </summary>
        public ContainerVM CVM;
        /// <summary>
        /// Source for the QR image when QRCodeText is empty; DownloadAndShowQRCode does nothing
        /// while this is null.
        /// </summary>
        public string QRCodeURL;
        public string QRCodeText;
        /// <summary>
        /// Cached QR image. Null means it still has to be produced; ChangeQRCode resets it, and a
        /// failed download leaves it null.
        /// </summary>
        public ImageSource QRCodeImg;
        /// <summary>
        /// Thread-pool timer for the launch countdown, reused once created and paused with
        /// Change(Infinite).
        /// </summary>
        private Timer _launch_CountDown = null;
        /// <summary>
        /// Seconds left before an automatic launch. ResumeButton sets it to 5 when resuming or 2
        /// otherwise, and each tick decrements it.
        /// </summary>
        private int _launch_RemainingTime = 5;
        /// <summary>
        /// True while the mouse is over the full-screen button; a launch is then held back until
        /// the hover counter reaches 2.
        /// </summary>
        private bool _btnShowFullScreen_IsMouseOver = false;
        private Timer _btnShowFullScreen_MouseHoverCounter = null;
        /// <summary>
        /// Hover ticks of about one second each. It is capped at 3, reset to 0 by mouse movement,
        /// and reset by SetState_MouseLeave.
        /// </summary>
        private int _btnShowFullScreen_MouseHoverTime = 0;
        /// <summary>
        /// Hosting window; every use casts it to NTWin, so it must be an NTWin.
        /// </summary>
        private Window parentWin;
        private double height;
        private double width;
        /// <summary>
        /// Must be called with an NTWin before the pad is shown or closed; it also subscribes to
        /// device changes so the bar follows plug and unplug events.
        /// </summary>
        public void SetParent(Window win)
        {
            parentWin = win;
            (parentWin as NTWin).RainUSBDeviceChanged
               += RainPad_RainUSBDeviceChanged;
        }

        private void RainPad_RainUSBDeviceChanged(object sender, EventArgs e)
        {
            SetBarVisibility();
        }

        /// <summary>
        /// Shows either the bar panel and focuses the default control when a device is present, or
        /// only the tip view when none is present.
        /// </summary>
        public void SetBarVisibility()
        {
            if ((this.parentWin as NTWin).HasRainUSBDevice)
            {
                barTipView.Visibility = Visibility.Collapsed;
                barPanel.Visibility = Visibility.Visible;
                SelectDefaultButton();
            }
            else
            {
                barTipView.Visibility = Visibility.Visible;
                barPanel.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Handle of the slideshow window; DoLaunchPresentation runs the add-in launch steps only
        /// when it is above 0.
        /// </summary>
        public int SlideShowWndHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Keeps only the most recent entries: 5 image paths and 3 names.
        /// </summary>
        public List<string> ImageList = new List<string>();
        public List<string> NameList = new List<string>();
        /// <summary>
        /// Counts every call to UpdateSignIn and is never reduced by the list trimming.
        /// </summary>
        int count = 0;
        /// <summary>
        /// Appends one sign-in and drops the oldest entries first so each list stays within its
        /// cap.
        /// </summary>
        public void UpdateSignIn(string name, string path)
        {
            count++;
            // Example: with 5 paths stored, the oldest is removed before the new one is added, so
            // the count stays at 5.
            if (ImageList.Count == 5)
                ImageList.RemoveAt(0);
            if (NameList.Count == 3)
                NameList.RemoveAt(0);
            ImageList.Add(path);
            NameList.Add(name);
            StringBuilder temp = StringUtils.ToString(NameList, '、');
            temp.Replace('、', '等', temp.Length - 1, 1);
        }

        /// <summary>
        /// Closes the pad. When the launch button is disabled, the user must first confirm
        /// cancelling the upload.
        /// </summary>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Because of short-circuit evaluation, the confirmation dialog appears only when
            // button.IsEnabled is false; an enabled button closes at once.
            if (this.button.IsEnabled || System.Windows.Forms.MessageBoxManager
                .Show_InvokeRequired(LHO.GetMsgLableValue("cancelupload",
                   true), LHO.GetMsgLableValue("String_PRODUCTNAME_RAIN", true),
                   System.Windows.Forms.MessageBoxButtons.OKCancel,
                   System.Windows.Forms.MessageBoxIcon.Question,
                   System.Windows.Forms.MessageBoxDefaultButton.Button1) ==
                   System.Windows.Forms.DialogResult.OK)
            {

                (this.parentWin as NTWin).DoRainUSBDeviceChanged(false);
                // Order matters: the pad is minimized, the zoom is hidden and the upload is
                // stopped before the parent window hides and the slideshow ends.
                SetPadState(false);
                EvdeTix.Globals.ThisAddIn.HideQRCodeZoom();
                EvdeTix.Globals.ThisAddIn.StopUpload();

                this.parentWin.Hide();
                EvdeTix.Globals.ThisAddIn.SlideShowWnd_EndShow();
            }
        }

        /// <summary>
        /// Stores the size and resets the QR layout to its unzoomed values, then disables the
        /// buttons until ResumeButton enables them again.
        /// </summary>
        public void AdjustComponent(double width, double height)
        {
            this.height = height;

            this.width = width;

            this.qrCodeGrid.Width = 480;

            this.inviteLabel.FontSize = 34;


            // With HeightScale 768 the row is 100 high; at HeightScale 1080 it would be 100 * 1080
            // / 768 = 140.625.
            invitecodeRow.Height = new GridLength(100 * CVM.HeightScale / 768);
            invitecodeVbox.VerticalAlignment = VerticalAlignment.Top;
            inviteCodePanel.Height = 80;
            inviteCodeLabel.FontSize = 64;
            buttonLable.Content = LHO.GetMsgLableValue("lessonconnect", true);
            button.IsEnabled = false;
            showZBtn.IsEnabled = false;
            label_Bottom.Content = LHO.GetMsgLableValue("aglessonstart", true);
        }

        /// <summary>
        /// Shows the invite code and records the new QR source. Clearing QRCodeImg makes the next
        /// DownloadAndShowQRCode call build the image again.
        /// </summary>
        public void ChangeQRCode(string url, string inviteStr, string codeStr)
        {
            inviteCodeLabel.Text = inviteStr;
            inviteLabel.Visibility = Visibility.Visible;
            inviteCodeLabel.Visibility = Visibility.Visible;
            EvdeTix.Globals.ThisAddIn.ActiveLesson.QRCVM.InviteCode = inviteStr;

            this.QRCodeURL = url;
            this.QRCodeImg = null;
            QRCodeText = codeStr;
        }

        /// <summary>
        /// Produces the QR image on a background thread and then applies it on the UI thread. It
        /// does nothing when there is no URL or an image is already cached.
        /// </summary>
        public void DownloadAndShowQRCode()
        {
            if (this.QRCodeURL != null && this.QRCodeImg == null)
            {
                System.Threading.Thread thr = new System.Threading.Thread(() =>
                 {
                     try
                     {
                         // An empty QRCodeText means the image is loaded from QRCodeURL; otherwise
                         // it is generated locally from the text.
                         if (string.IsNullOrEmpty(QRCodeText))
                             QRCodeImg = EvdeTix.Utils.BitmapImageToImageSource(QRCodeURL);
                         else
                            QRCodeImg=
                                 QRCodeUtils.JPCreateQRCode(QRCodeText).BitmapToImageSource();

                     }
                     catch
                     {

                     }
                     // Runs even after a failure, so the loading indicator is always hidden; a
                     // null image gives an empty brush and leaves scaleBtn hidden.
                     this.Dispatcher.Invoke(new Action(() =>
                     {
                         qrcodeLabel.Background =
                              new ImageBrush(QRCodeImg);
                         EvdeTix.Globals
                              .ThisAddIn.ActiveLesson.QRCVM
                              .QRcodeImage = QRCodeImg;
                         loading.Visibility = Visibility.Collapsed;
                         if (QRCodeImg != null)
                         {
                             scaleBtn.Visibility = Visibility.Visible;
                         }
                     }));
                 });
                thr.Start();
            }
        }
        /// <summary>
        /// Sets the zoom from outside: 1 unzooms, 2 zooms, and any other value only expands the
        /// pad. It passes replay false, so the reported codes are 1 or 2.
        /// </summary>
        public void ZoomQRCode(int size)
        {
            // The pad is switched to the full layout first so the zoom applies to the visible QR
            // code.
            if (this.MainGrid.Visibility != Visibility.Visible)
            {
                SetPadState(true);
            }
            switch (size)
            {
                case 1:
                    {
                        if (scaleBtn.IsChecked == true)
                        {
                            ZoomOut(false);
                        }
                        break;
                    }
                case 2:
                    {
                        if (scaleBtn.IsChecked == false)
                        {
                            ZoomIn(false);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns 2 when zoomed and 1 when not, adding 100 for replay: zoomed with replay gives
        /// 102, unzoomed with replay gives 101.
        /// </summary>
        public int GetQRCodeState(bool replay = false)
        {
            if (scaleBtn.IsChecked == true)
            {
                return replay ? 102 : 2;
            }

            return replay ? 101 : 1;
        }

        /// <summary>
        /// Enables the launch buttons and starts the auto-launch countdown: 5 seconds when
        /// resuming, 2 for a fresh start.
        /// </summary>
        public void ResumeButton(bool isResuming)
        {
            button.IsEnabled = true;
            showZBtn.IsEnabled = true;
            if (isResuming)
            {
                buttonLable.Content = LHO.GetMsgLableValue("lessoncontinue",
                    true);
                _launch_RemainingTime = 5;
            }
            else
            {
                buttonLable.Content = LHO.GetMsgLableValue("lessonstart", true);
                _launch_RemainingTime = 2;
            }

            label_Bottom.Content = LHO.GetMsgLableValue("aglessoncontinue", true);
            // Starts the countdown only if the pad is minimized; in the full layout it waits for a
            // click or Enter.
            StartLaunchCountDown();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            DoLaunchPresentation();
        }

        #region 放大二维码
        /// <summary>
        /// Carries the replay flag from ZoomIn or ZoomOut to the toggle handler, which reports
        /// 101/102 instead of 1/2 and then resets it to false.
        /// </summary>
        private bool replay = false;
        /// <summary>
        /// Zooms through scaleBtn so one code path does the layout and reporting. If the pad is
        /// already zoomed, only a replay request is reported, as 102.
        /// </summary>
        public void ZoomIn(bool replay)
        {
            if (scaleBtn.IsChecked != true)
            {
                this.replay = replay;
                scaleBtn.IsChecked = true;
            }
            else
            {
                // No toggle happens here, so the zoom handler would not report; the replay code is
                // sent directly.
                if (replay)
                {
                    EvdeTix.Globals.ThisAddIn.QRCodeZoomed(102);
                }
            }
        }

        /// <summary>
        /// Mirror of ZoomIn: unzooms through scaleBtn, or reports 101 for a replay when the pad is
        /// already unzoomed.
        /// </summary>
        public void ZoomOut(bool replay)
        {
            if (scaleBtn.IsChecked != false)
            {
                this.replay = replay;
                scaleBtn.IsChecked = false;
            }
            else
            {
                if (replay)
                {
                    EvdeTix.Globals.ThisAddIn.QRCodeZoomed(101);
                }
            }
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            helpGrid.Visibility = Visibility.Visible;
        }

        private void helpCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            helpGrid.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region 默认选择按钮

        /// <summary>
        /// 根据焦点设置默认选择的按钮
        /// </summary>
        public void SelectDefaultButton()
        {
            // With the bar shown, focus goes to the QR label unless the launch button already has
            // focus; in the minimized layout it goes to the full-screen button.
            if (barPanel.Visibility == Visibility.Visible && !button.IsFocused)
            {
                qrcodeLabel.Focus();
            }
            else if (MinimizationGrid.Visibility == Visibility.Visible)
            {
                button_ShowFullScreen.Focus();
            }
        }

        #endregion

        #region 键盘操作

        /// <summary>
        /// Maps WinForms keys: Right/Down and Left/Up move focus, Return activates. Nothing is done
        /// when the pad is hidden or the key is already handled.
        /// </summary>
        internal void DoKeyDown(System.Windows.Forms.Keys key, ref bool handled)
        {
            if (this.Visibility == Visibility.Visible && !handled)
            {
                // The mask test fails when modifier bits such as Shift, Control or Alt are set, so
                // combined keys are ignored.
                if ((key & System.Windows.Forms.Keys.KeyCode) == key)
                {
                    switch (key)
                    {
                        case System.Windows.Forms.Keys.Right:
                        case System.Windows.Forms.Keys.Down:
                            DoDown(ref handled);
                            break;
                        case System.Windows.Forms.Keys.Left:
                        case System.Windows.Forms.Keys.Up:
                            DoUp(ref handled);
                            break;
                        case System.Windows.Forms.Keys.Return:
                            DoEnter(ref handled);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// WPF-key counterpart of the WinForms overload, copying the handled flag back to e.
        /// </summary>
        internal void DoKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (this.Visibility == Visibility.Visible && !e.Handled)
            {
                bool handled = e.Handled;
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Right:
                    case System.Windows.Input.Key.Down:
                        DoDown(ref handled);
                        break;
                    case System.Windows.Input.Key.Left:
                    case System.Windows.Input.Key.Up:
                        DoUp(ref handled);
                        break;
                    case System.Windows.Input.Key.Return:
                        DoEnter(ref handled);
                        break;
                    default:
                        break;
                }
                e.Handled = handled;
            }
        }

        /// <summary>
        /// Focuses the QR label in the full layout and always marks the key handled, even when
        /// focus did not move.
        /// </summary>
        private void DoUp(ref bool handled)
        {
            if (MainGrid.Visibility == Visibility.Visible)
            {
                qrcodeLabel.Focus();
            }
            handled = true;
        }

        /// <summary>
        /// Focuses the launch button only in the full layout and only while it is enabled, but
        /// always marks the key handled.
        /// </summary>
        private void DoDown(ref bool handled)
        {
            if (MainGrid.Visibility == Visibility.Visible && button.IsEnabled)
            {
                button.Focus();
            }
            handled = true;
        }

        /// <summary>
        /// Return launches when the enabled launch button has focus, or toggles the zoom when the
        /// QR label has focus. Otherwise the key is left unhandled.
        /// </summary>
        internal void DoEnter(ref bool handled)
        {
            if (button.IsEnabled && button.IsFocused)
            {
                button_Click(button, null);
                handled = true;
            }
            else if (qrcodeLabel.IsFocused)
            {
                scaleBtn.IsChecked = !scaleBtn.IsChecked;
                handled = true;
            }
        }
        #endregion
        /// <summary>
        /// Applies the zoomed layout, a wider grid and smaller invite text, then reports 2, or 102
        /// for a replay, and keeps the QR label's focus.
        /// </summary>
        private void ZoomChecked(object sender, RoutedEventArgs e)
        {
            // Focus is read before the layout changes and restored afterwards so keyboard users
            // keep their place on the QR label.
            bool labelFocused = qrcodeLabel.IsFocused;

            this.qrCodeGrid.Width = 624;
            this.inviteLabel.FontSize = 30;
            // At HeightScale 768 the row shrinks from 100 to 46.
            invitecodeRow.Height = new GridLength(46 * CVM.HeightScale / 768);
            invitecodeVbox.VerticalAlignment = VerticalAlignment.Bottom;
            inviteCodePanel.Height = 46;
            inviteCodeLabel.FontSize = 30;
            EvdeTix.Globals.ThisAddIn.QRCodeZoomed(
                replay ? 102 : 2);
            replay = false;

            if (labelFocused)
            {
                qrcodeLabel.Focus();
            }
        }

        /// <summary>
        /// Restores the unzoomed layout used by AdjustComponent and reports 1, or 101 for a replay.
        /// </summary>
        private void ZoomUnchecked(object sender, RoutedEventArgs e)
        {
            bool labelFocused = qrcodeLabel.IsFocused;
            this.qrCodeGrid.Width = 480;
            this.inviteLabel.FontSize = 34;

            invitecodeRow.Height = new GridLength(100 * CVM.HeightScale / 768);
            invitecodeVbox.VerticalAlignment = VerticalAlignment.Top;
            inviteCodePanel.Height = 80;
            inviteCodeLabel.FontSize = 64;
            EvdeTix.Globals.ThisAddIn.QRCodeZoomed(
                replay ? 101 : 1);
            replay = false;

            if (labelFocused)
            {
                qrcodeLabel.Focus();
            }
        }

        private void button_ShowFullScreen_Click(object sender, RoutedEventArgs e)
        {
            SetPadState(true);
        }

        /// <summary>
        /// true shows the full layout and false the minimized one. It also stops the countdown and
        /// resets the hover state in either case.
        /// </summary>
        public void SetPadState(bool fullScreen)
        {
            // Pausing here means a pending automatic launch is dropped whenever the layout
            // changes.
            if (_launch_CountDown != null)
            {
                _launch_CountDown.Change(Timeout.Infinite, Timeout.Infinite);
            }
            SetState_MouseLeave();

            try
            {
                if (fullScreen)
                {
                    MinimizationGrid.Visibility = Visibility.Collapsed;
                    MainGrid.Visibility = Visibility.Visible;
                }
                else
                {

                    MinimizationGrid.Visibility = Visibility.Visible;
                    MainGrid.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {

            }
        }

        #region 启动演示倒计时

        /// <summary>
        /// Starts or restarts one-second ticks, but only in the minimized layout.
        /// </summary>
        private void StartLaunchCountDown()
        {
            if (MinimizationGrid.Visibility == Visibility.Visible)
            {
                if (_launch_CountDown == null)
                {
                    _launch_CountDown = new Timer(LaunchCountDown_Tick, this, 1000, 1000);
                }
                else
                {
                    _launch_CountDown.Change(1000, 1000);
                }
            }
        }

        /// <summary>
        /// Thread-pool callback: decrements the remaining seconds and either launches or schedules
        /// the next tick. Example: starting at 2, the first tick leaves 1 and the second reaches 0
        /// and launches.
        /// </summary>
        private void LaunchCountDown_Tick(object sender)
        {
            // Each tick first stops the timer and reschedules only if needed, so ticks never
            // overlap.
            _launch_CountDown.Change(Timeout.Infinite, Timeout.Infinite);
            _launch_RemainingTime--;
            if (_launch_RemainingTime <= 0)
            {
                // At 0, a hovering mouse delays the launch until it has rested for 2 hover ticks;
                // the hover tick then launches through MouseLeave.
                if (!_btnShowFullScreen_IsMouseOver
                    || _btnShowFullScreen_MouseHoverTime >= 2)
                {
                    this.Dispatcher.Invoke(new Action(() => { LaunchPresentation(); }), null);
                }
            }
            else
            {
                _launch_CountDown.Change(1000, 1000);
            }

        }

        /// <summary>
        /// Counts seconds of hover. Once it reaches 2 and the countdown has expired, it triggers
        /// the launch path in MouseLeave; otherwise it reschedules.
        /// </summary>
        private void BtnMouseHoverCounter_Tick(object sender)
        {
            _btnShowFullScreen_MouseHoverCounter.Change(Timeout.Infinite, Timeout.Infinite);
            // The cap stops incrementing after 3 and keeps the value from growing without bound.
            if (_btnShowFullScreen_MouseHoverTime <= 2)//防止溢出     
                _btnShowFullScreen_MouseHoverTime++;
            if (_btnShowFullScreen_MouseHoverTime >= 2 && _launch_RemainingTime <= 0)
            {
                // Called from a thread-pool thread, which is why MouseLeave reads MainGrid through
                // the dispatcher.
                button_ShowFullScreen_MouseLeave(this, null);
            }
            else
            {
                _btnShowFullScreen_MouseHoverCounter.Change(1000, 1000);
            }

        }

        private void grid_Bottom_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LaunchPresentation();
        }

        /// <summary>
        /// Starts or restarts the one-second hover counter when the mouse enters the full-screen
        /// button.
        /// </summary>
        private void button_ShowFullScreen_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _btnShowFullScreen_IsMouseOver = true;
            if (_btnShowFullScreen_MouseHoverCounter == null)
            {
                _btnShowFullScreen_MouseHoverCounter = new Timer(BtnMouseHoverCounter_Tick, this, 1000, 1000);
            }
            else
            {
                _btnShowFullScreen_MouseHoverCounter.Change(1000, 1000);
            }
        }

        /// <summary>
        /// Resets the hover state and launches if the countdown has already expired while the pad
        /// is still minimized.
        /// </summary>
        private void button_ShowFullScreen_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            SetState_MouseLeave();
            // MainGrid is read through Dispatcher.Invoke because this method also runs from the
            // hover timer's thread.
            if (_launch_RemainingTime <= 0 && this.Dispatcher.Invoke(() => this.MainGrid.Visibility) !=
                Visibility.Visible)
            {
                this.Dispatcher.Invoke(new Action(() => { LaunchPresentation(); }), null);
            }
        }

        /// <summary>
        /// Clears the hover flag, pauses the hover counter and resets its count to 0 so the next
        /// hover starts fresh.
        /// </summary>
        private void SetState_MouseLeave()
        {
            _btnShowFullScreen_IsMouseOver = false;
            if (_btnShowFullScreen_MouseHoverCounter != null)
            {
                _btnShowFullScreen_MouseHoverCounter.Change(Timeout.Infinite, Timeout.Infinite);
                _btnShowFullScreen_MouseHoverTime = 0;
            }
        }

        /// <summary>
        /// Any movement restarts the hover count, so a launch needs 2 seconds of the mouse resting
        /// on the button.
        /// </summary>
        private void button_ShowFullScreen_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_btnShowFullScreen_IsMouseOver)
            {
                _btnShowFullScreen_MouseHoverTime = 0;
            }
        }

        #endregion

        /// <summary>
        /// Starts the launch: it runs immediately in the full layout, or after a 200 ms fade-out
        /// when minimized.
        /// </summary>
        private void DoLaunchPresentation()
        {
            (this.parentWin as NTWin).DoRainUSBDeviceChanged(false);
            if (this.MainGrid.Visibility == Visibility.Visible)
            {
                DoLaunchPresentation(null, null);
                return;
            }

            System.Windows.Media.Animation.DoubleAnimation opacityAni = new System.Windows.Media.Animation.DoubleAnimation(1, 0, new Duration(new TimeSpan(0, 0, 0, 0, 200)));
            System.Windows.Media.Animation.Storyboard mediaAnimations = new System.Windows.Media.Animation.Storyboard();
            System.Windows.Media.Animation.Storyboard.SetTarget(opacityAni, this);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(opacityAni, new PropertyPath("Opacity"));
            mediaAnimations.Children.Add(opacityAni);
            // The two-argument overload runs when the fade completes, so the pad is hidden only
            // after it becomes transparent.
            mediaAnimations.Completed += DoLaunchPresentation;
            mediaAnimations.Begin(this);
        }

        /// <summary>
        /// Finishes a launch by minimizing, hiding the zoom, deactivating and hiding the pad. The
        /// add-in steps, the presentation request and the sign-in refresh run only when
        /// SlideShowWndHandle is above 0.
        /// </summary>
        private void DoLaunchPresentation(object sender, EventArgs e)
        {
            EvdeTix.Globals.ThisAddIn.log("EvdeTix Do Launch Presentation",
                    Config.LogLevel.DEBUG);
            this.SetPadState(false);
            EvdeTix.Globals.ThisAddIn.HideQRCodeZoom();
            this.IsActive = false;
            this.Visibility = Visibility.Hidden;
            // With a handle of 0 (the constructor's value), the pad is hidden but no presentation
            // request is sent.
            if (this.SlideShowWndHandle > 0)
            {

                EvdeTix.Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        EvdeTix.Globals.ThisAddIn.ResetMagicBoxPos();
                        EvdeTix.Globals.ThisAddIn.RefreshProblemPad();
                        EvdeTix.Globals.ThisAddIn.log("DoLaunchPresentation",
                            Config.LogLevel.INFO);
                    }
                    catch
                    {

                    }
                }));
                // Requested after the add-in repositioning step, which runs synchronously on its
                // dispatcher.
                EvdeTix.Globals.ThisAddIn.SendToActiveClient(new
                    { type = "tryshowpresentation" });
                EvdeTix.Globals.ThisAddIn.Participations.StartUpdateList();
                SignInList.CalledList(EvdeTix.Globals.ThisAddIn
                    .ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID()
                , 0, SignInList.CalledListPageSize);
            }
        }

        /// <summary>
        /// Public launch entry point; it launches only while the launch button is enabled, which
        /// AdjustComponent turns off and ResumeButton turns on.
        /// </summary>
        public void LaunchPresentation()
        {
            if (button.IsEnabled)
            {
                DoLaunchPresentation();
            }
        }

        /// <summary>
        /// Launches the presentation without the button-enabled check, then asks the add-in to show
        /// the zoomed QR code.
        /// </summary>
        private void ScaleQRCode_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    DoLaunchPresentation();
                }
                catch
                {

                }
            }));
            // Runs after the synchronous Invoke, so the launch has already begun when the zoom is
            // shown.
            EvdeTix.Globals.ThisAddIn.ShowQRCodeZoom(true);
        }

        /// <summary>
        /// Shows the upload-failure overlay with localized texts and hides the add-in's current
        /// message.
        /// </summary>
        internal void ReconnectConfirm()
        {
            if (reconnectConfirmGrid.Visibility != Visibility.Visible)
            {
                reconnectConfirmGrid.Visibility = Visibility.Visible;
            }
            reconnectMsg_textblock.Text = LHO.GetMsgLableValue("String_UPLOAD_ERRORMSG_UPLOADFAILED");
            reconnectTip_textblock.Content = LHO.GetMsgLableValue("renewprestip");
            retry_button.Content = LHO.GetMsgLableValue("retry");
            skip_button.Content = LHO.GetMsgLableValue("skip");
            EvdeTix.Globals.ThisAddIn.HideMessage();
        }

        /// <summary>
        /// Closes the failure overlay and asks the add-in to retry the upload.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (reconnectConfirmGrid.Visibility == Visibility.Visible)
            {
                reconnectConfirmGrid.Visibility = Visibility.Collapsed;
            }

            EvdeTix.Globals.ThisAddIn.RetryUpload();
        }

        /// <summary>
        /// Closes the failure overlay and launches without the button-enabled check in
        /// LaunchPresentation.
        /// </summary>
        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (reconnectConfirmGrid.Visibility == Visibility.Visible)
            {
                reconnectConfirmGrid.Visibility = Visibility.Collapsed;
            }

            DoLaunchPresentation();
        }
    }
}
