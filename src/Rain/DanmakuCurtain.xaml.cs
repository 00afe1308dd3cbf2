/*
 * Builds the in-show overlay control and keeps its text in step with the selected language. The
 * constructor applies the language, hides the send, counting, roll-call and MOOC panels, and
 * builds the menu, tool and answer-timer item lists. It then binds view models, either created
 * here or taken from the control's resources, to their panels, and creates every timer in a
 * stopped state. SetMagicBoxPos places the floating app button against the right edge. SetLange
 * runs on the UI thread and reapplies the current culture to every item list and button caption.
 */
using static EvdeTix.Globals;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Rain
{
    public partial class DanmakuCurtain : UserControl, IWin, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {

        /// <summary>
        /// Tool items for the post grid, bound to postToolList and also indexed by key in
        /// postToolDics.
        /// </summary>
        private ObservableCollection<ToolItem> postToolItems;
        /// <summary>
        /// Same six keys as postToolItems but separate objects, so a change to a subject tool item
        /// never shows in the post toolbar.
        /// </summary>
        private ObservableCollection<ToolItem> subjToolItems;
        /// <summary>
        /// Not assigned in the constructor, so it is null until something else sets it.
        /// </summary>
        private MenuItem selectedMenu;
        private MenuItem danmuSwitch;
        /// <summary>
        /// Text and picture tool items keyed by their TKey, so the key can look up the item
        /// directly.
        /// </summary>
        private Dictionary<string, ToolItem> pictextDic;
        /// <summary>
        /// Answer-time choices bound to timerList: two header entries, then 30 seconds and 1 to 5
        /// minutes.
        /// </summary>
        private List<ProblemTimerItem> probTimers;
        /// <summary>
        /// A second set of time choices, using longer minute steps, that the constructor builds but
        /// does not bind.
        /// </summary>
        private List<ProblemTimerItem> sProbTimers;

        private const int MinuteMin = 1;
        private const int MinuteMax = 10;

        /// <summary>
        /// The public view models let other parts of the add-in push data into the overlay's
        /// panels.
        /// </summary>
        public PaperResVM PRVM;
        public ShowVM SAVM;
        public ShowVM SDVM;
        public TooltipVM TipVM;
        public MagicBoxVM MCBVM;
        public DanmuVM DVM;
        public ColumnVM ColVM;
        public PenVM Pen_VM;
        public AppBtnVM AppBVM;
        public BoardStatusVM BSVM;
        public ToastVM TaVM;
        public TransformVM RCTVM;


        /// <summary>
        /// Every dispatcher timer raises Tick on the UI thread, so its handler can touch controls
        /// without Dispatcher.Invoke.
        /// </summary>
        DispatcherTimer toastTimer, delayScrollTimer, laserTipTimer, BtnEnableTimer, RollCallTimer, RollCallTipTimer, delayMaskTimer, inkSyncTimer;

        private DanmakuManager dm;
        private bool slowDown;
        private Rain.Data.StudentInfo csi;
        private int? msgID;
        private long DT;
        private Thread sendThread;
        private Point? curPoint;
        private Point? txtStartPoint;
        private Point? txtCurPoint;
        private Point? colStartPoint;
        private Point? colCurPoint;
        /// <summary>
        /// These buttons are not created in the constructor, yet SetLange writes their Text, so
        /// they must be set before any language switch.
        /// </summary>
        private ImageVButton LiveBtn;
        private ImageVButton DanmuBtn;
        private ImageVButton ScreenSBtn;
        private ImageVButton QRCodeBtn;
        private ImageVButton WhiteBoardBtn;
        private ImageVButton MuteBtn;
        private ImageVButton RandomCallBtn;
        private ObservableCollection<ImageVButton> btList;
        private bool liveON;
        private bool liveMute;
        private bool whiteBoardOpen;
        private Size? lastSize;
        private EvdeTix.Pot.PotServer _potServer;
        private EvdeTix.LiveForm _LiveForm;
        private bool DragInProgress;
        private Point LastPoint;
        private HitType MouseHitType;
        private bool captured;
        private double x_shape;
        private double x_canvas;
        private double y_shape;
        private double y_canvas;
        private Point mouseDPos;
        private UIElement source;
        private const int PENCOLOR_RED = 0;
        private const int PENCOLOR_BLUE = 4;
        private const int PENCOLOR_BLACK = 6;
        private Dictionary<string, Cursor> cursorDict;
        private System.Drawing.Bitmap curBitmap;
        private long startDT;
        private long endDT;
        private int secCount = 2;
        private ObservableCollection<EvdeTix.Lesson.Slide> slides = new ObservableCollection<EvdeTix.Lesson.Slide>();
        private List<Button> MOOCPlayBtns = new List<Button>();
        public int interval = 60;
        private System.Windows.Ink.DrawingAttributes dattribute = new System.Windows.Ink.DrawingAttributes();
        private bool SWndActive = true;
        private readonly ScreenCaputre screenCaputre = new ScreenCaputre();
        private double qrMinWidth = 285d;
        private double qrMinHeight = 355d;
        private Dictionary<int, System.Drawing.Bitmap> bitmapDict = new Dictionary<int, System.Drawing.Bitmap>();
        private Color eraseColor = Color.FromArgb(255, 255, 255, 254);

        public DanmakuCurtain()
        {
            // InitializeComponent must come first, because every named element and the Resources
            // entries used below exist only after it runs.
            InitializeComponent();
            // The chart's two events carry ColumnControlRoutedEventArgs, so they are joined here.
            colChart.AddHandler(ColumnControl.ScaleEnlargeRoutedEvent, new EventHandler<ColumnControlRoutedEventArgs>(ScaleEnlarge_Click));
            colChart.AddHandler(ColumnControl.CloseWinRoutedEvent, new EventHandler<ColumnControlRoutedEventArgs>(CloseWindow_Click));
            // The as cast yields null if the resource is missing or of another type, and the next
            // line would then throw.
            LHO = this.Resources["LanguageHelper"] as LanguageHelper;
            LHO.SetLanguage(ThisAddIn.LanguageHelperObj.SelectedLanguage.CultureName);
            // Reordering runs after SetLanguage with the same culture name, so the layout follows
            // the language just applied.
            LangeReOrder(ThisAddIn.LanguageHelperObj.SelectedLanguage.CultureName);
            moocCanvas.Visibility = System.Windows.Visibility.Collapsed;
            sendViewbox.Visibility = Visibility.Collapsed;
            sendBtn.Visibility = Visibility.Collapsed;
            countingViewbox.Visibility = Visibility.Collapsed;
            callGrid.Visibility = Visibility.Collapsed;
            sendBtn.IsChecked = false;
            // All seven lists share one StatusChanged handler, which fires as each list generates
            // its item containers.
            menuList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            slideList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            danmuList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            postList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            paperList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            timerList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            subjReList.ItemContainerGenerator.StatusChanged += new EventHandler(CurItemContainerGenerator_StatusChanged);
            // Only danmu, post and roll call get a grid, matching the grids named with them; the
            // other five pass null.
            menuItems = new ObservableCollection<MenuItem>{
                new MenuItem("qrcode","menuitem_qrcode",null,"showqrcode",true),
                new MenuItem("thumbnail","menuitem_thumb",null,"showthumb",true),
                new MenuItem("sendpaper","menuitem_paper",null,"showpaper",true),
                new MenuItem("ondanmu","menuitem_danmuoff",null,"danmuon",true),
                new MenuItem("showdanmu","menuitem_danmu",danmuGrid,"showdanmu",true),
                new MenuItem("showpost","menuitem_post",postGrid,"showpost",true),
                new MenuItem("rollcall","menuitem_call",callGrid,"rollingcall",true),
                new MenuItem("endshow","menuitem_esc",null,"endshow",true)
            };
            postToolItems = new ObservableCollection<ToolItem>{
                 new ToolItem("toolnext","next"),
                new ToolItem("toolprevious","prev"),
                new ToolItem("toolenlarge","enlarge"),
                new ToolItem("toolnarrow","narrow"),
                new ToolItem("toolrotate","rotate"),
                new ToolItem("toolsendtoall","send")
            };
            subjToolItems = new ObservableCollection<ToolItem>{
                 new ToolItem("toolnext","next"),
                new ToolItem("toolprevious","prev"),
                new ToolItem("toolenlarge","enlarge"),
                new ToolItem("toolnarrow","narrow"),
                new ToolItem("toolrotate","rotate"),
                new ToolItem("toolsendtoall","send")
            };
            // Dictionary.Add throws ArgumentException on a repeated key, so every TKey in a tool
            // list must be unique.
            postToolDics = new Dictionary<string, ToolItem>();
            for (int i = 0; i < postToolItems.Count; i++)
            {
                postToolDics.Add(postToolItems[i].TKey, postToolItems[i]);
            }
            subjToolDics = new Dictionary<string, ToolItem>();
            for (int i = 0; i < subjToolItems.Count; i++)
            {
                subjToolDics.Add(subjToolItems[i].TKey, subjToolItems[i]);
            }
            // The danmu-off item is kept apart from menuItems, which holds only the danmu-on
            // entry.
            danmuSwitch = new MenuItem("offdanmu","menuitem_danmuon",null,"danmuoff",true);
            pictextDic = new Dictionary<string, ToolItem>();
            pictextDic.Add("toolshowtext", new ToolItem("toolshowtext","text"));
            pictextDic.Add("toolshowpic", new ToolItem("toolshowpic", "pic"));
            problemMenus = new List<MenuItem> {
                new MenuItem("sendproblem", "fason", null, "sendproblem", false),
                new MenuItem("answerdetail", "menu_n_detail", null, "showprobresult", false),
                new MenuItem("prolongtime", "menu_n_prolong", null, "limitprolong", false),
                new MenuItem("endproblem", "menu_n_end", null, "endproblem", false)
            };
            // The first two entries carry an image and a time scale of UNDEFINE; the first also
            // passes false, unlike every timed entry.
            probTimers = new List<ProblemTimerItem> {
                new ProblemTimerItem("","selecttime", TimeScale.UNDEFINE, RainData.Properties.Resources.timeselect, false),
                new ProblemTimerItem("","unlimit", TimeScale.UNDEFINE, RainData.Properties.Resources.counting),
                new ProblemTimerItem("30", "unit_s", TimeScale.SECOND),
            };
            // Runs for i = 1 to 5 inclusive and appends 1 to 5 minutes after the 30-second entry,
            // giving eight entries in all.
            for (int i = 1; i <= 5; i++)
            {
                probTimers.Add(new ProblemTimerItem(i.ToString(),"unit_m",TimeScale.MINUTE));
            }
            sProbTimers = new List<ProblemTimerItem>
            {
                new ProblemTimerItem("","selecttime", TimeScale.UNDEFINE, RainData.Properties.Resources.timeselect, false),
                new ProblemTimerItem("","unlimit", TimeScale.UNDEFINE, RainData.Properties.Resources.counting),
                new ProblemTimerItem("1", "unit_m", TimeScale.MINUTE),
                new ProblemTimerItem("3", "unit_m", TimeScale.MINUTE),
                new ProblemTimerItem("5", "unit_m", TimeScale.MINUTE),
                new ProblemTimerItem("10", "unit_m", TimeScale.MINUTE),
                new ProblemTimerItem("15", "unit_m", TimeScale.MINUTE),
                new ProblemTimerItem("20", "unit_m", TimeScale.MINUTE)
            };
            // Only probTimers is bound here; sProbTimers stays unbound in this constructor.
            timerList.ItemsSource = probTimers;
            menuList.ItemsSource = menuItems;
            // Index 0 selects the QR code entry, the first of the eight menu items.
            menuList.SelectedIndex = 0;
            // These two calls run before CVM is created and before any DataContext is set.
            InitMagicBox();
            InitWhiteBoardTool();
            CVM = new ContainerVM();
            // Setting DataContext on the control lets every child that has no DataContext of its
            // own inherit CVM.
            this.DataContext = CVM;
            paperGrid.DataContext = CVM;
            CDVM = new CountDownVM();
            countDownPanel.DataContext = CDVM;
            countingPanel.DataContext = CDVM;
            // One PaperResVM instance is shared by all the result, status and chart panels below,
            // so they always show the same quiz state.
            PRVM = new PaperResVM();
            collectPanel.DataContext = PRVM;
            statusPanel.DataContext = PRVM;
            zCountPanel.DataContext = PRVM;
            noResPanel.DataContext = PRVM;
            pieChart.DataContext = PRVM;
            collectBtn.DataContext = PRVM;
            quizResSucGrid.DataContext = PRVM;
            quizResFailedGrid.DataContext = PRVM;

            // PVM, SRVM and several other view models come from resources the XAML declares, so
            // XAML bindings and code use the same instance.
            PVM = this.Resources["PVM"] as PostVM;
            postGrid.DataContext = PVM;
            SRVM = this.Resources["SRVM"] as SubjReplyVM;
            subjQuesReplyGrid.DataContext = SRVM;
            replyGrid.DataContext = null;
            collectBtn.DataContext = null;
            SAVM = this.Resources["SAVM"] as ShowVM;
            // Both ShowVM instances read ShowDetail once, here, from the active user's config; a
            // later config change does not reach them.
            SAVM.ShowDetail = ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer;
            SDVM = this.Resources["SDVM"] as ShowVM;
            SDVM.ShowDetail = ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile;
            MCBVM = this.Resources["MCBVM"] as MagicBoxVM;

            // DVM, SCVM and QVM are created in code rather than taken from resources, so only
            // these assignments connect them to their grids.
            DVM = new DanmuVM();
            danmuCGrid.DataContext = DVM;

            SCVM = new SendConfirmVM();
            sendCGrid.DataContext = SCVM;

            QVM = new QuizVM();
            paperpanel.DataContext = QVM;
            ColVM = this.Resources["ColVM"] as ColumnVM;
            Pen_VM = this.Resources["Pen_VM"] as PenVM;
            AppBVM = this.Resources["AppBVM"] as AppBtnVM;
            AppBVM.MouseCapture = false;
            TipVM = this.Resources["TipVM"] as TooltipVM;
            BSVM = this.Resources["BSVM"] as BoardStatusVM;
            // The board starts unchecked and the tip shows the first board-switch hint.
            BSVM.BoardChecked = false;
            TaVM = this.Resources["TaVM"] as ToastVM;
            RCTVM = this.Resources["RCTVM"] as TransformVM;
            TipVM.TipText = RainData.Properties.Resources.boardswitchtip1;
            // Due time and period of Timeout.Infinite leave each thread-pool timer created but
            // idle until Change is called; its callbacks then run off the UI thread.
            doubtsUpdateTimer = new System.Threading.Timer(new TimerCallback(DoubtsUpdate_Tick), null, Timeout.Infinite, Timeout.Infinite);
            colChartUpdateTimer = new System.Threading.Timer(new TimerCallback(ColChartUpdate_Tick), null, Timeout.Infinite, Timeout.Infinite);
            synCountDownTimer = new System.Threading.Timer(new TimerCallback(SynCountDown_Tick), null, Timeout.Infinite, Timeout.Infinite);
            paperQuizTimer = new System.Threading.Timer(new TimerCallback(PaperQuizTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            quizListTimer = new System.Threading.Timer(new TimerCallback(QuizListTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            pieChartUpdateTimer = new System.Threading.Timer(new TimerCallback(PieChartUpdate_Tick), null, Timeout.Infinite, Timeout.Infinite);

            // A new DispatcherTimer stays disabled until Start is called, so none of these timers
            // tick yet.
            popupTimer = new DispatcherTimer();
            popupTimer.Interval = new TimeSpan(0, 0, 1);
            popupTimer.Tick += new EventHandler(PopupTimer_Tick);

            toastTimer = new DispatcherTimer();
            toastTimer.Interval = new TimeSpan(0, 0, 2);
            toastTimer.Tick += new EventHandler(ToastTimer_Tick);

            delayScrollTimer = new DispatcherTimer();
            // The five-argument TimeSpan is days, hours, minutes, seconds, milliseconds, so this
            // is 300 ms; the four-argument form below, as in (0, 0, 0, 3), is 3 seconds.
            delayScrollTimer.Interval = new TimeSpan(0,0,0,0,300);
            delayScrollTimer.Tick += new EventHandler(DelayScrollTimer_Tick);

            laserTipTimer = new DispatcherTimer();
            laserTipTimer.Interval = new TimeSpan(0, 0, 0, 3);
            laserTipTimer.Tick += new EventHandler(LaserTipTimer_Tick);

            BtnEnableTimer = new DispatcherTimer();
            BtnEnableTimer.Interval = new TimeSpan(0, 0, 0, 3);
            BtnEnableTimer.Tick += new EventHandler(BtnEnableTimer_Tick);

            RollCallTimer = new DispatcherTimer();
            // Roll call uses a 5-second interval, and its tip a 3-second one.
            RollCallTimer.Interval = new TimeSpan(0, 0, 0, 5);
            RollCallTimer.Tick += new EventHandler(RollCallTimer_Tick);
            RollCallTipTimer = new DispatcherTimer();
            RollCallTipTimer.Interval = new TimeSpan(0, 0, 0, 3);
            RollCallTipTimer.Tick += new EventHandler(RollCallTipTimer_Tick);

            delayMaskTimer = new DispatcherTimer();
            delayMaskTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            delayMaskTimer.Tick += new EventHandler(DelayMaskTimer_Tick);
            inkSyncTimer = new DispatcherTimer();
            inkSyncTimer.Interval = new TimeSpan(0, 0, 0, 1);
            inkSyncTimer.Tick += new EventHandler(InkSyncTimer_Tick);

            // The tool lists are bound last, after the key dictionaries were filled from the same
            // collections.
            postToolList.ItemsSource = postToolItems;
            subjToolList.ItemsSource = subjToolItems;
        }

        /// <summary>
        /// Starts true, so the first call to SetMagicBoxPos with always = false still places the
        /// button, and later such calls do nothing.
        /// </summary>
        private bool _magicBoxPosNeedInit = true;

        /// <summary>
        /// With the default always = true every call repositions. For example, WidthScale 1920 and
        /// HeightScale 1080 put appBtn at left 1852 and top (1080 - 68) / 2 = 506.
        /// </summary>
        public void SetMagicBoxPos(bool always = true)
        {
            if (always || _magicBoxPosNeedInit)
            {
                // The box is closed before the button moves, so it never stays open at the old
                // spot.
                MCBVM.BoxOpen = false;
                Canvas.SetLeft(appBtn, CVM.WidthScale - 68);
                Canvas.SetTop(appBtn, (CVM.HeightScale - 68) / 2);
                mCanvas.Visibility = Visibility.Visible;
                _magicBoxPosNeedInit = false;
            }
        }
        public void SetLange()
        {
            // Invoke is synchronous: a caller on another thread waits until the whole refresh has
            // run on the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // The new culture must be set before the key reassignments below, so that any text
                // they rebuild comes from it.
                LHO.SetLanguage(ThisAddIn.LanguageHelperObj.SelectedLanguage.CultureName);
                for (int i=0;i<menuItems.Count;i++)
                {
                    // Assigning each key to itself runs its setter again, so whatever the setter
                    // derives from the key is recomputed under the new language.
                    menuItems[i].TKey = menuItems[i].TKey;
                    menuItems[i].PKey = menuItems[i].PKey;
                }
                danmuSwitch.TKey = danmuSwitch.TKey;
                danmuSwitch.PKey = danmuSwitch.PKey;
                for (int i = 0; i < postToolItems.Count; i++)
                {
                    postToolItems[i].TKey = postToolItems[i].TKey;
                    postToolItems[i].PKey = postToolItems[i].PKey;
                }
                // ElementAt walks the dictionary on each call; with two entries this is cheap, and
                // Value is the stored item itself, so the assignment reaches it.
                for (int i = 0; i < pictextDic.Count; i++)
                {
                    pictextDic.ElementAt(i).Value.TKey = pictextDic.ElementAt(i).Value.TKey;
                    pictextDic.ElementAt(i).Value.PKey = pictextDic.ElementAt(i).Value.PKey;
                }
                for (int i = 0; i < subjToolItems.Count; i++)
                {
                    subjToolItems[i].TKey = subjToolItems[i].TKey;
                    subjToolItems[i].PKey = subjToolItems[i].PKey;
                }
                for (int i = 0; i < problemMenus.Count; i++)
                {
                    problemMenus[i].TKey = problemMenus[i].TKey;
                    problemMenus[i].PKey = problemMenus[i].PKey;
                }
                for (int i = 0; i < probTimers.Count; i++)
                {
                    // Timer entries rebuild their displayed unit from the stored UnitKey instead
                    // of a TKey/PKey pair.
                    probTimers[i].Unit = probTimers[i].UnitKey;
                }
                for(int i = 0; i < sProbTimers.Count; i++)
                {
                    sProbTimers[i].Unit = sProbTimers[i].UnitKey;
                }
                // The live and mute captions come from the liveON and liveMute fields, so each
                // button names the action that reverses its current state.
                if (liveON)
                {
                    LiveBtn.Text = RainData.Properties.Resources.turnofflive;
                }
                else
                {
                    LiveBtn.Text = RainData.Properties.Resources.startonlive;
                }
                if (liveMute)
                {
                    MuteBtn.Text = RainData.Properties.Resources.off_mute;
                }
                else
                {
                    MuteBtn.Text = RainData.Properties.Resources.onmute;
                }
                // Danmu state is read from the active lesson, not from a field of this control;
                // before any lesson (a language switch in helloexe) the button offers to turn it on.
                if (ThisAddIn.ActiveLesson != null && ThisAddIn.ActiveLesson.DanmuOn)
                {
                    DanmuBtn.Text = RainData.Properties.Resources.offdanmu;
                }
                else
                {
                    DanmuBtn.Text = RainData.Properties.Resources.ondanmu;
                }
                // The whiteBoardOpen field picks the whiteboard caption, offering to close the
                // board while it is open.
                if (whiteBoardOpen)
                {
                    WhiteBoardBtn.Text = RainData.Properties.Resources.offwhiteboards;
                }
                else
                {
                    WhiteBoardBtn.Text = RainData.Properties.Resources.whiteboards;
                }
                // These three captions do not depend on any state, so only the language changes
                // them.
                ScreenSBtn.Text = RainData.Properties.Resources.screensnap;
                QRCodeBtn.Text = RainData.Properties.Resources.qrcode;
                RandomCallBtn.Text = RainData.Properties.Resources.rollcall;
                // Reordering runs last, after every caption has its new text.
                LangeReOrder(ThisAddIn.LanguageHelperObj.SelectedLanguage.CultureName);
            }));
        }
    }
}
