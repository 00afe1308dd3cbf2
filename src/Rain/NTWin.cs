/*
 * A topmost, borderless, transparent window that shows one page at a time: the RainPad, the
 * DanmakuCurtain or the SharedVersion control, taken from a fixed slot array. ActivePageIndex
 * records the page shown, and key presses, global hotkeys and mask-status queries are routed by
 * it. On Load, Ctrl+Alt+Shift+F6 to F9 are registered as global hotkeys. Each is mapped to
 * function names and then to a plain key combination, which NTWin_HotKeysCallBack acts on only
 * while the window is visible and a slide-show window handle is set. Two threading timers start
 * dormant and are armed by Change. A static WinForms timer debounces USB receiver checks. Closing
 * the window releases the hotkeys, stops both timers and closes the curtain's live and pot-server
 * connections.
 */
namespace Rain
{
    using Rain;
    using Rain.Conf;
    using Rain.Data;
    using EvdeTix;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Forms = System.Windows.Forms;

    internal class NTWin : Window
    {
        /// <summary>
        /// Tags for the mask status reports. Only "call" and "qrcode" are acted on by GetStatusCode
        /// and GetMaskObject.
        /// </summary>
        public const string MASK_TYPE_ALL = "all";
        public const string MASK_TYPE_CALL = "call";
        public const string MASK_TYPE_QRCODE = "qrcode";
        public const string MASK_TYPE_POST = "post";
        public const string MASK_TYPE_DANMU = "danmu";
        public const string MASK_TYPE_SUBJREPLY = "subjective";
        /// <summary>
        /// -1 means no page. The constructor sets it to RainPad_Ctrl, and hiding the window resets
        /// it to that value.
        /// </summary>
        public int ActivePageIndex = -1;
        public RainPad p;
        public SharedVersion sv;
        /// <summary>
        /// Eight slots indexed by the *_Ctrl constants. The constructor fills only slots 0, 3 and
        /// 5; the others stay null here.
        /// </summary>
        private UserControl[] pages = new UserControl[8];
        public DanmakuCurtain dc;
        public const int RainPad_Ctrl = 0;
        public const int DanmakuCurtain_Ctrl = 3;
        public const int SharedVersion_Ctrl = 5;
        public int F8Count = 0;
        /// <summary>
        /// 0 means no slide-show window is known. The hotkey dispatch in NTWin_HotKeysCallBack runs
        /// only while this is positive.
        /// </summary>
        private int _slideShowWndHandle = 0;
        public bool NeedToActiveSlideShowWnd = false;
        public int SlideShowWndHandle {
          get
          {
            return _slideShowWndHandle;
          }
          set
          {
            if (_slideShowWndHandle != value)
                _slideShowWndHandle = value;
          }
        }
        public System.Threading.Timer timerRolling;
        private System.Threading.Timer timer;
        private HotKeys _hotKeys = null;

        public NTWin()
        {
            base.Topmost = true;
            base.WindowStyle = WindowStyle.None;
            base.ShowInTaskbar = false;
            base.AllowsTransparency = true;
            base.ResizeMode = ResizeMode.NoResize;
            base.Background = Brushes.Transparent;
            this.p = new RainPad();
            this.pages[RainPad_Ctrl] = this.p;
            this.dc = new DanmakuCurtain();
            this.pages[DanmakuCurtain_Ctrl] = this.dc;
            this.dc.SetParent(this);
            this.sv = new SharedVersion();
            this.pages[SharedVersion_Ctrl] = this.sv;
            this.sv.SetParent(this);          
            base.Content = this.p;
            this.p.SetParent(this);
            this.ActivePageIndex = RainPad_Ctrl;
            // A due time and period of -1 leave both timers stopped until something calls Change
            // on them; the rolling timer is armed from outside through the public field.
            this.timer = new System.Threading.Timer(new TimerCallback(this.Timer_Tick), null, -1, -1);
            this.timerRolling = new System.Threading.Timer(new TimerCallback(this.RollingTimer_Tick), null, -1, -1);
            base.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.NTWin_IsVisibleChanged);
            base.Closed += new EventHandler(this.Window_Closed);
            this.Loaded += NTWin_Loaded;
        }

        /// <summary>
        /// 一些语言切换的操作
        /// </summary>
        public void SetLange()
        {
            this.dc.SetLange();
            this.p.SetLange();
            this.sv.SetLange();
        }

        /// <summary>
        /// 滚动回答
        /// </summary>
        /// <param name="sender"></param>
        private void RollingTimer_Tick(object sender)
        {
            // The timer is stopped before the work is queued to the dispatcher, so a slow RollOne
            // cannot overlap the next tick. It is armed again only while dc.interval stays under
            // 300 ms. For example, an interval of 120 re-arms at 120 ms, and once the interval
            // reaches 300 or more the rolling button is reset and the call is stopped.
            timerRolling.Change(-1, -1);
            this.Dispatcher.Invoke(new Action(() =>
            {
                dc.RollOne();
                if (dc.interval < 300)
                {
                    timerRolling.Change(dc.interval, dc.interval);
                }
                else
                {
                    dc.SetRollingBtn(false);
                    dc.SetCallStop();
                }
            }));
        }

        /// <summary>
        /// 时间轴结束
        /// </summary>
        /// <param name="obj"></param>
        private void Timer_Tick(object obj)
        {
            // The time-line tick only stops its own timer.
            timer.Change(-1, -1);
        }

        public void HideTimeLimit()
        {
            // CDVM may be null before a countdown has been set up, hence the check.
            if (dc.CDVM != null)
            {
                dc.CDVM.IsSend = false;
            }
        }

        private void NTWin_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the window hides, the time-line timer stops and a page that loads data drops
            // it. The window also falls back to the RainPad, so the next show always starts on the
            // main pad.
            if (!base.IsVisible)
            {
                this.timer.Change(-1, -1);
                if (typeof(ILoadingData).IsAssignableFrom(this.pages[this.ActivePageIndex].GetType()))
                {
                    (this.pages[this.ActivePageIndex] as ILoadingData).ClearData();
                }
                if (!(this.pages[this.ActivePageIndex] is RainPad))
                {
                    base.Content = this.p;
                    this.ActivePageIndex = RainPad_Ctrl;
                }
            }
        }

        public void ShowWin(int winID, int param, bool resetPos = true)
        {
            // An index outside 0..7 is ignored and leaves the current page as it is.
            if (winID >= 0 && winID < this.pages.Length)
            {
                // Content is cleared before the page is assigned, so that re-showing the page
                // already displayed still detaches and re-attaches it; setting the same value
                // again would be no change to WPF.
                base.Content = null;
                base.Content = this.pages[winID];
                if (typeof(RainPad).IsAssignableFrom(this.pages[winID].GetType()))
                {
                    this.p.IsActive = true;
                    this.p.SetBarVisibility();
                    Globals.ThisAddIn.NTWinActivate(true);
                }
                else
                {
                    this.p.IsActive = false;
                }
                if (typeof(DanmakuCurtain).IsAssignableFrom(this.pages[winID].GetType()))
                {
                    // The curtain's notice bar follows whether a USB receiver is known to be
                    // present.
                    dc.CVM.NoticeBarVisible = HasRainUSBDevice;
                    this.dc.SetMagicBoxPos(resetPos);
                }
                this.ActivePageIndex = winID;
            }
        }

        public int GetStatusCode(string type)
        {
            // -1 means no status applies. The call state is asked only while the curtain is shown
            // and the QR-code state only while the pad is shown; any other type gives -1.
            int result = -1;
            switch (type)
            {
                case MASK_TYPE_CALL:
                    if (ActivePageIndex == DanmakuCurtain_Ctrl)
                        result = this.dc.GetStatusCode(type);
                    break;
                case MASK_TYPE_QRCODE:
                    if (ActivePageIndex == RainPad_Ctrl)
                        result = this.p.GetQRCodeState(false);
                    break;
            }
            return result;
        }

        public object GetMaskObject()
        {
            // Returns an anonymous object of Type and State, plus TotalCount for a call. It
            // returns null on other pages, or when the curtain reports a call state of -1.
            object result = null;
            switch (ActivePageIndex)
            {
                case RainPad_Ctrl:
                    int qrState = this.p.GetQRCodeState(false);
                    result = new
                    {
                        Type = MASK_TYPE_QRCODE,
                        State = qrState
                    };
                    break;
                case DanmakuCurtain_Ctrl:
                    int callState = dc.GetStatusCode(MASK_TYPE_CALL);
                    if (callState > -1)
                    {
                        result = new
                        {
                            Type = MASK_TYPE_CALL,
                            State = callState,
                            TotalCount = Globals.ThisAddIn.Participations.Count
                        };
                    }
                    break;
            }
            return result;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
                // Hotkeys are released first, so no global key press reaches this window while it
                // tears down.
                ReleaseHotKeys();
                // The rolling call and the time-line timer fire no more against the closed window.
                timerRolling.Change(-1, -1);
                timer.Change(-1, -1);
                if (this.dc != null)
                {
                    // Each close step has its own try, so a failure in CloseLive does not skip
                    // ClosePotServer.
                    try
                    {
                        this.dc.CloseLive();
                    }
                    catch
                    {
                    }
                    try
                    {
                        this.dc.ClosePotServer();
                    }
                    catch
                    {
                    }
                }
        }

        #region HotKeys
        /// <summary>
        /// Maps each global hotkey to function names that are tried in order. F9 tries Close and
        /// then Menu until one of them sets handled.
        /// </summary>
        private static Dictionary<Forms.Keys, List<string>> _hotKeyMap = new Dictionary<Forms.Keys, List<string>>() {
                    {RAINF6,new List<string>(){"Back"}},
                    {RAINF7,new List<string>(){"ThumbnailList"}},
                    {RAINF8,new List<string>(){"Enter" }},
                    {RAINF9,new List<string>(){"Close","Menu"}}
                };

        /// <summary>
        /// Translates each function name into the key combination that NTWin_HotKeysCallBack
        /// switches on, for example "ThumbnailList" to Alt+Shift+F3.
        /// </summary>
        private static Dictionary<string, Forms.Keys> _functionKeyMap = new Dictionary<string, Forms.Keys>()
                {
                    {"Menu",Forms.Keys.F10 | Forms.Keys.Shift | Forms.Keys.Alt},
                    {"ThumbnailList",Forms.Keys.F3 | Forms.Keys.Shift | Forms.Keys.Alt},
                    {"Close",Forms.Keys.Escape},
                    {"Enter",Forms.Keys.Return},
                    {"Back",Forms.Keys.Back}
                }; 
        #endregion

        private void ReleaseHotKeys()
        {
            if (this._hotKeys != null)
            {
                try
                {
                    // Both handlers are removed, although only HotKeys_KeyCallBack is added in
                    // NTWin_Loaded; removing a delegate that was never added has no effect in C#.
                    this._hotKeys.KeyCallBack -= new HotKeys.HotKeyCallBackHanlder(this.HotKeys_KeyCallBack);
                    this._hotKeys.KeyCallBack -= new HotKeys.HotKeyCallBackHanlder(this.NTWin_HotKeysCallBack);
                    this._hotKeys.Dispose();
                    this._hotKeys = null;
                }
                catch
                {
                }
            }
        }

        private void NTWin_Loaded(object sender, RoutedEventArgs e)
        {
            // Registration happens on Load rather than in the constructor. The four combinations
            // use the same modifiers as the RAINF6..RAINF9 constants, so _hotKeyMap lookups match
            // them.
            _hotKeys = new HotKeys(this);
            this._hotKeys.KeyCallBack += this.HotKeys_KeyCallBack;
            _hotKeys.Regist(KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift, Forms.Keys.F6);
            _hotKeys.Regist(KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift, Forms.Keys.F7);
            _hotKeys.Regist(KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift, Forms.Keys.F8);
            _hotKeys.Regist(KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift, Forms.Keys.F9);
            
            Globals.ThisAddIn.log("NTWin Loaded", Config.LogLevel.ONLYDEBUG);
            // Size logging is wrapped in a try, so that a logging failure cannot break the Loaded
            // handler.
            try {
                Globals.ThisAddIn.log($"NTWin size: {this.Width}X{this.Height}", Config.LogLevel.INFO);
                Globals.ThisAddIn.log($"NTWin location: {this.Left}X{this.Top}", Config.LogLevel.INFO);
                Globals.ThisAddIn.log($"NTWin actual size: {this.ActualWidth}X{this.ActualHeight}", Config.LogLevel.INFO);
            } catch {

            }
        }

        private void HotKeys_KeyCallBack(Forms.Keys vk, ref bool handled)
        {
            // Only mapped, still-unhandled hotkeys are processed. Any of them marks the USB
            // receiver as present. The window is brought forward only when the pad is the active
            // page, before the functions run.
            if (_hotKeyMap.ContainsKey(vk) && (!handled))
            {
                DoRainUSBDeviceChanged(true);//全局热键统一用来检测雨课堂开启
                if (ActivePageIndex == RainPad_Ctrl)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            this.Activate();
                        }
                        catch { }
                    }));
                }
                DoHotKeyCallBack(vk, ref handled);

            }
        }

        private void DoHotKeyCallBack(Forms.Keys vk, ref bool handled)
        {
            // Function names are tried in map order and stop at the first one that sets handled. A
            // name whose key is None or missing is skipped.
            if (_hotKeyMap[vk] != null)
            {
                foreach (string v in _hotKeyMap[vk])
                {
                    if (handled)
                        break;

                    if (_functionKeyMap.ContainsKey(v) && _functionKeyMap[v] != Forms.Keys.None)
                    {
                        NTWin_HotKeysCallBack(_functionKeyMap[v], ref handled);
                    }
                }
                // Triple-F8 detection. The first unhandled RAINF8 stamps f8Time and the third is
                // checked against it. Presses at 0 s, 0.8 s and 1.5 s show the laser tip. Presses
                // at 0 s, 1 s and 2.5 s reset the count to 0 without showing it, so counting
                // restarts on the next press. Any other hotkey, or an F8 that was handled, also
                // resets the count.
                if (vk == RAINF8 && !handled)
                {
                    if (F8Count == 0)
                    {
                        this.f8Time = DateTime.Now;
                    }
                    F8Count += 1;
                    if (F8Count >= 3)
                    {
                        if ((DateTime.Now - f8Time).TotalSeconds <= 2)//匹配连续3次F8
                        {
                            F8Count = 0;
                            f8Time = DateTime.MinValue;
                            this.dc.ShowLaserTip();
                        }
                        else
                        {
                            F8Count = 0;
                        }
                    }
                }
                else
                {
                    F8Count = 0;
                }
            }
        }

        private DateTime f8Time;

        private void NTWin_HotKeysCallBack(Forms.Keys vk, ref bool handled)
        {
            // Each step sets handled only when it consumes the key, so the DoHotKeyCallBack loop
            // goes on to the next function name otherwise.
            if (handled)
            {
                return;
            }
            if (this.Visibility == Visibility.Visible)
            {
                if (SlideShowWndHandle > 0)
                {
                    // Masking with KeyCode strips the modifiers for the switch. The F3 and F10
                    // cases then compare the full value, so they need exactly Alt+Shift.
                    switch (vk & Forms.Keys.KeyCode)
                    {
                        case Forms.Keys.F3:
                            if (vk == (Forms.Keys.F3 | Forms.Keys.Shift | Forms.Keys.Alt) && ActivePageIndex == DanmakuCurtain_Ctrl && dc.CanThumbnailAct())
                            {
                                // The same key toggles the thumbnail strip: it slides out if shown
                                // and appears otherwise.
                                if (dc.ThumbnaiShown)
                                {
                                    dc.AnimateSlideOut();
                                }
                                else
                                {
                                    dc.ShowThumbnail();
                                }
                                handled = true;
                            }
                            break;
                        case Forms.Keys.Back:
                            switch (ActivePageIndex)
                            {
                                // The pad and shared-screen preview ignore Back. The curtain
                                // decides for itself. Any other valid page is closed and the
                                // curtain is shown in its place.
                                case RainPad_Ctrl:           //主窗口
                                case SharedVersion_Ctrl:    //共享屏幕预览窗口
                                    break;
                                case DanmakuCurtain_Ctrl:
                                    dc.HideCurUIElement(ref handled, true);
                                    break;
                                default:
                                    if (this.ActivePageIndex > -1)
                                    {
                                        Globals.ThisAddIn.HideNTWin();
                                        Globals.ThisAddIn.ShowDanmakuCurtain(true, true);
                                        handled = true;
                                    }
                                    break;
                            }
                            break;
                        case Forms.Keys.Escape:
                            // Escape follows the same page rules as Back, except that the curtain
                            // receives false as its second argument.
                            if (ActivePageIndex == DanmakuCurtain_Ctrl)
                            {
                                dc.HideCurUIElement(ref handled, false);
                            }
                            else if (ActivePageIndex == RainPad_Ctrl || ActivePageIndex == SharedVersion_Ctrl)
                            {
                                break;
                            }
                            else
                            {
                                Globals.ThisAddIn.HideNTWin();
                                Globals.ThisAddIn.ShowDanmakuCurtain(true, true);
                                handled = true;
                            }
                            break;
                        case Forms.Keys.F10:
                            if (vk == (Forms.Keys.F10 | Forms.Keys.Shift | Forms.Keys.Alt) && ActivePageIndex == DanmakuCurtain_Ctrl)
                            {
                                // When the menu cannot open, the key instead closes whatever
                                // curtain element is currently up.
                                if (dc.CanMenuActive)
                                {
                                    dc.ShowMenu();
                                    handled = true;
                                }
                                else
                                {
                                    dc.HideCurUIElement(ref handled, false);
                                }
                            }
                            break;
                        case Forms.Keys.Return:
                            switch (ActivePageIndex)
                            {
                                case RainPad_Ctrl:
                                        // Enter goes to the active page, which decides whether it
                                        // consumed the key; other pages ignore it.
                                        this.p.DoEnter(ref handled);
                                    break;
                                case DanmakuCurtain_Ctrl:
                                        dc.DoEnter(ref handled);
                                    break;
                            }
                            break;
                    }
                }

            }
        }

        private void DoKeyDown(Forms.Keys key, ref bool handled)
        {
            // Passes a WinForms key code to the pad or curtain when visible and not yet handled;
            // other pages ignore it.
            if (this.Visibility == Visibility.Visible && (!handled))
            {
                switch(ActivePageIndex)
                {
                    case DanmakuCurtain_Ctrl:
                        dc.DoKeyDown(key, ref handled);
                        break;
                    case RainPad_Ctrl:
                        p.DoKeyDown(key, ref handled);
                        break;
                }
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The active page gets the key first. The SharedVersion and other pages only log it.
            if (this.Visibility == Visibility.Visible && !e.Handled)
            {
                switch (ActivePageIndex)
                {
                    case DanmakuCurtain_Ctrl:
                        Globals.ThisAddIn.log($"NTWin DC DoKeyDown: {e.Key}", Config.LogLevel.INFO);
                        dc.DoKeyDown(e);
                        break;
                    case RainPad_Ctrl:
                        Globals.ThisAddIn.log($"NTWin P DoKeyDown: {e.Key}", Config.LogLevel.INFO);
                        p.DoKeyDown(e);
                        break;
                    case SharedVersion_Ctrl:
                        Globals.ThisAddIn.log($"NTWin SV DoKeyDown: {e.Key}", Config.LogLevel.INFO);
                        break;
                    default:
                        Globals.ThisAddIn.log($"NTWin (default) DoKeyDown: {e.Key}", Config.LogLevel.INFO);
                        break;
                }
            }
            // Keys the curtain leaves unhandled go to the slide show. Navigation keys page forward
            // or back and are marked handled. Escape ends the show but stays unhandled, so base
            // processing still sees it.
            if (!e.Handled && ActivePageIndex == DanmakuCurtain_Ctrl && dc.CanActiveSlideWnd())
            {
                try
                {
                    Globals.ThisAddIn.log("OnPreviewKeyDown activate slide window", Config.LogLevel.ONLYDEBUG);
                    dc.ActiveSlideShowWnd();
                }
                catch { }
                switch (e.Key)
                {
                    case Key.Return:
                    case Key.Space:
                    case Key.Next:
                    case Key.Right:
                    case Key.Down:
                    case Key.N:
                        Globals.ThisAddIn.log($"NTWin ViewNext", Config.LogLevel.INFO);
                        Globals.ThisAddIn.SlideShowWnd_ViewNext();
                        e.Handled = true;
                        break;
                    case Key.Prior:
                    case Key.Left:
                    case Key.Up:
                    case Key.P:
                        Globals.ThisAddIn.log($"NTWin ViewPrevious", Config.LogLevel.INFO);
                        Globals.ThisAddIn.SlideShowWnd_ViewPrevious();
                        e.Handled = true;
                        break;
                    case Key.Escape:
                        Globals.ThisAddIn.log($"NTWin EndShow", Config.LogLevel.INFO);
                        Globals.ThisAddIn.SlideShowWnd_EndShow();
                        break;
                    default:
                        break;
                }

            }
            // The base handler runs only for keys that are still unhandled.
            if (!e.Handled)
            {
                base.OnPreviewKeyDown(e);
            }
        }

        /// <summary>
        /// Raised on the window's dispatcher by DoRainUSBDeviceChanged, and only when the presence
        /// value actually changes.
        /// </summary>
        internal event EventHandler RainUSBDeviceChanged;

        [DefaultValue(false)]
        internal bool HasRainUSBDevice
        {
            get
            {
                return _hasRainUSBDevice;
            }
            set
            {
                _hasRainUSBDevice = value;
            }
        }

        [DefaultValue(null)]
        internal string DeviceVersion
        {
            get;
            set;
        }

        private bool _hasRainUSBDevice = false;

        internal void DoRainUSBDeviceChanged(bool hasDevice)
        {
            // Repeated reports of the same state raise nothing. Handlers are invoked synchronously
            // on the UI thread, and any exception they throw is swallowed.
            if (this.HasRainUSBDevice != hasDevice)
            {
                this.HasRainUSBDevice = hasDevice;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (RainUSBDeviceChanged != null)
                            RainUSBDeviceChanged(this, null);
                    }
                    catch { }
                }));
            }
        }

        /// <summary>
        /// Each global hotkey value carries all three modifiers, matching the combinations
        /// registered in NTWin_Loaded.
        /// </summary>
        private const Forms.Keys RAINF6 = Forms.Keys.F6 | Forms.Keys.Shift | Forms.Keys.Control | Forms.Keys.Alt;
        private const Forms.Keys RAINF7 = Forms.Keys.F7 | Forms.Keys.Shift | Forms.Keys.Control | Forms.Keys.Alt;
        private const Forms.Keys RAINF8 = Forms.Keys.F8 | Forms.Keys.Shift | Forms.Keys.Control | Forms.Keys.Alt;
        private const Forms.Keys RAINF9 = Forms.Keys.F9 | Forms.Keys.Shift | Forms.Keys.Control | Forms.Keys.Alt;

        /// <summary>
        /// One timer is shared by every caller of CheckUSBDeviceChangedAsync, whichever window is
        /// involved.
        /// </summary>
        private static System.Windows.Forms.Timer _timerFindUSBReceiver = null;

        /// <summary>
        /// Debounces receiver checks. Each call restarts the 1600 ms countdown, and the tick stops
        /// the timer before checking once. For example, three calls 0.5 s apart yield a single
        /// check 1.6 s after the last call. The result goes through
        /// Globals.ThisAddIn.DoRainUSBDeviceChanged, not through this window's method.
        /// </summary>
        public static void CheckUSBDeviceChangedAsync(int? vendorID = null)
        {
            if (_timerFindUSBReceiver == null)
            {
                _timerFindUSBReceiver = new System.Windows.Forms.Timer();
                _timerFindUSBReceiver.Interval = 1600;
                _timerFindUSBReceiver.Tick += (sender, e) =>
                {
                    _timerFindUSBReceiver.Stop();
                    string deviceVer;
                    var hasUSBDevice = USBDeviceUtils.HasUSBReceiver(out deviceVer, null);
                    Globals.ThisAddIn.DoRainUSBDeviceChanged(hasUSBDevice);
                };
            }
            if (_timerFindUSBReceiver.Enabled)
            {
                _timerFindUSBReceiver.Stop();
            }
            _timerFindUSBReceiver.Start();
        }
    }
}
