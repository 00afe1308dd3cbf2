/*
 * Drives the overlay panels of the classroom curtain control: slide thumbnails, the problem menu
 * and timer options, a paper/quiz folder browser, a shared send-confirmation popup, and viewers
 * for student posts and subjective-question replies. Click handlers that need confirmation store
 * the action to run in SendMethod, fill SendConfirmVM and call ShowConfirm; the confirm button
 * then runs that stored action. Background System.Threading timers are paused with
 * Change(Infinite, Infinite) when their grid is hidden, and the quiz list timer is restarted with
 * Change(0, 500) whenever the paper grid is visible. Most item clicks only act once the item's
 * scale transform exceeds 1. Post and reply navigation moves the list selection, refreshes the
 * tool buttons and reports the shown item through RainMessager.
 */
using EvdeTix.Lesson;
using Rain.Conf;
using EvdeTix;
using RainData;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace Rain
{
    /// <summary>
    /// DanmakuCurtain.xaml 的交互逻辑,控制弹幕窗体的内容
    /// </summary>
    public partial class DanmakuCurtain : UserControl, IWin
    {
        /// <summary>
        /// Signature of the action the confirmation popup runs when the user confirms; it takes no
        /// arguments and reads everything it needs from the current selection.
        /// </summary>
        private delegate void SendDelegate();
        /// <summary>
        /// Pending confirm action. PaperItemClick, CollectPaper_Click, SendPost_Click and
        /// SendSubjReply_Click assign it before ShowConfirm. SendConfirm_Click invokes it directly,
        /// so it must be assigned before the confirm button can be pressed.
        /// </summary>
        private SendDelegate SendMethod;
        /// <summary>
        /// 当前界面对象
        /// </summary>
        public UIElement VisibleElement = null;
        /// <summary>
        /// 当前列表对象
        /// </summary>
        public Selector CurList;
        /// <summary>
        /// 界面容器视图模型
        /// </summary>
        public ContainerVM CVM;
        /// <summary>
        /// 倒计时视图模型
        /// </summary>
        public CountDownVM CDVM;
        /// <summary>
        /// 提问视图模型
        /// </summary>
        public PostVM PVM;
        /// <summary>
        /// 主观题回复视图模型
        /// </summary>
        public SubjReplyVM SRVM;
        /// <summary>
        /// 发送安全视图模型
        /// </summary>
        public SendConfirmVM SCVM;
        /// <summary>
        /// 随堂练习视图模型
        /// </summary>
        public QuizVM QVM;
        /// <summary>
        /// 语言表
        /// </summary>
        public LanguageHelper LHO;
        /// <summary>
        /// Quiz entry whose pie chart was opened from the paper list; PaperItemClick assigns it
        /// just before ShowPieChart.
        /// </summary>
        private PaperQuizInfo PieChartInfo;
        /// <summary>
        /// Items bound to menuList. Problem menu entries are inserted at its head and removed again
        /// as the problem canvas is shown and hidden.
        /// </summary>
        private ObservableCollection<MenuItem> menuItems = new ObservableCollection<MenuItem>();
        /// <summary>
        /// Post viewer tool buttons keyed by name ("toolprevious", "toolnext", "toolenlarge",
        /// "toolnarrow", "toolsendtoall"); indexing a missing key throws, so each of these must be
        /// registered before the post viewer is used.
        /// </summary>
        private Dictionary<string, ToolItem> postToolDics = new Dictionary<string, ToolItem>();
        /// <summary>
        /// Same keyed tool buttons as postToolDics, but for the subjective reply viewer.
        /// </summary>
        private Dictionary<string, ToolItem> subjToolDics = new Dictionary<string, ToolItem>();
        /// <summary>
        /// Polling timers. Change(Timeout.Infinite, Timeout.Infinite) pauses one without disposing
        /// it, and Change(0, 500) fires it at once and then every 500 ms.
        /// </summary>
        private System.Threading.Timer doubtsUpdateTimer;
        private System.Threading.Timer colChartUpdateTimer;
        private System.Threading.Timer synCountDownTimer;
        private System.Threading.Timer pieChartUpdateTimer;
        private System.Threading.Timer paperQuizTimer;
        private System.Threading.Timer quizListTimer;
        /// <summary>
        /// Set back to false, together with a pause of synCountDownTimer, when a grid hides while
        /// no problem is loaded.
        /// </summary>
        private bool countTimerStarted = false;
        /// <summary>
        /// Problem menu entries by position: index 0 is the send entry offered before a problem is
        /// sent, and indices 1 to 3 are the entries SwitchProbMenu chooses among after sending.
        /// </summary>
        private List<MenuItem> problemMenus = new List<MenuItem>();
        /// <summary>
        /// Started after a failed paper send and after QuizSended reports success, so the result
        /// popup does not stay open.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer popupTimer;
        /// <summary>
        /// Seconds per minute, used to convert minute-based timer options into seconds.
        /// </summary>
        private const int IVAL = 60;
        /// <summary>
        /// Receives whichever view model (PVM or SRVM) last had its item sent.
        /// </summary>
        private PicTextVM ptVM;
        /// <summary>
        /// Owning window; the code casts it to NTWin to read the slide show handle and forward
        /// device-change handling.
        /// </summary>
        private System.Windows.Window parentWin;

        /// <summary>
        /// 当前问题对象
        /// </summary>
        public EvdeTix.Lesson.Slide ProblemSlide = null;

        /// <summary>
        /// 使当前幻灯片隐藏
        /// </summary>
        public void AnimateSlideOut()
        {
            //动画
            CubicEase cubic = new CubicEase();
            // The slide scales horizontally from 1 to 0 in 0.2 s. FillBehavior.Stop lets ScaleX
            // revert to its base value once the animation ends instead of holding 0.
            cubic.EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut;
            DoubleAnimation da = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.2),
                FillBehavior = FillBehavior.Stop,
                EasingFunction = cubic
            };
            // The follow-up runs only after the collapse finishes, so the thumbnail is not hidden
            // while it is still visibly shrinking.
            da.Completed += (s, a) =>
            {
                // Marshalled through the add-in's Dispatcher with Invoke. Order: notify the parent
                // window, hide the thumbnails, pause the doubts poll, then bring the slide show
                // window forward.
                Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                {
                    (parentWin as NTWin).DoRainUSBDeviceChanged(false);
                    this.HideThumbnail(true);
                    doubtsUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    this.ActiveSlideShowWnd();
                }));
            };
            slideScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, da);
        }

        /// <summary>
        /// Shared visibility handler for several grids. It records the grid that became visible;
        /// when a grid hides, it pauses each poll whose grid is no longer visible rather than only
        /// the one that changed.
        /// </summary>
        private void GridVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                VisibleElement = sender as UIElement;
            else
            {
                // Cleared on every hide, even if another grid is still visible, until that grid
                // raises its own visible change.
                this.VisibleElement = null;
                //还原到点击计时前的计时状态
                if (this.columnChartGrid.Visibility != System.Windows.Visibility.Visible)
                    colChartUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The doubts poll belongs to the slide thumbnail grid.
                if (this.slidesGrid.Visibility != System.Windows.Visibility.Visible)
                    doubtsUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The pie chart grid owns two polls, and both are paused together.
                if (this.pieChartGrid.Visibility != System.Windows.Visibility.Visible)
                {
                    pieChartUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    paperQuizTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                if (this.paperGrid.Visibility != System.Windows.Visibility.Visible)
                    quizListTimer.Change(Timeout.Infinite, Timeout.Infinite);
                //Problem无数据或者正常结束时倒计时器重置
                if (this.ProblemSlide == null || this.ProblemSlide.Problem == null)
                {
                    countTimerStarted = false;
                    synCountDownTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            // Runs for both shown and hidden events. If the paper grid is visible, the quiz list
            // is refreshed immediately and then polled every 500 ms.
            if (this.paperGrid.Visibility == System.Windows.Visibility.Visible)//进入隐藏后再显示则刷新列表
                quizListTimer.Change(0, 500);
        }

        /// <summary>
        /// On show, rebuilds the problem entries to match the problem's sent state and selects the
        /// first menu item. On hide, strips every problem entry out of menuItems. Without a loaded
        /// problem, the show branch leaves the menu unchanged.
        /// </summary>
        private void ProblemCanvas_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if((bool)e.NewValue)
            {
                if (ProblemSlide != null && ProblemSlide.Problem != null)
                {
                    SwitchProbMenu(ProblemSlide.Problem.IsSend);
                    this.menuList.SelectedIndex = 0;
                }
            }
            else
            {
                for (int i = 0; i < problemMenus.Count; i++)
                {
                    if (menuItems.Contains(problemMenus[i]))
                        menuItems.Remove(problemMenus[i]);
                }
            }
            // Reassigns the same collection on each change, whichever branch ran.
            this.menuList.ItemsSource = menuItems;
        }

        /// <summary>
        /// Checking the send toggle switches the menu to its sent-state entries; unchecking
        /// restores the single send entry.
        /// </summary>
        private void SendProblem_Checked(object sender, RoutedEventArgs e)
        {
            SwitchProbMenu(true);
            this.menuList.ItemsSource = menuItems;
        }

        private void SendProblem_Unchecked(object sender, RoutedEventArgs e)
        {
            SwitchProbMenu(false);
            this.menuList.ItemsSource = menuItems;
        }

        /// <summary>
        /// Removes every problemMenus entry from menuItems; entries not present are skipped, so
        /// calling it twice is harmless.
        /// </summary>
        private void ClearProbMenu()
        {
            for (int i = 0; i < problemMenus.Count; i++)
            {
                if (menuItems.Contains(problemMenus[i]))
                    menuItems.Remove(problemMenus[i]);
            }
        }

        private List<MenuItem> sendProblemMenu = new List<MenuItem>();

        /// <summary>
        /// Rebuilds the problem entries at the top of the menu. Not sent: only problemMenus[0],
        /// which must therefore exist. Sent: index 1 always, index 2 only if the countdown has a
        /// limit, index 3 only while the countdown has not ended. Example: sent, HasLimit true,
        /// Ended false gives entries 1, 2 and 3 at menu positions 0, 1 and 2; with Ended true only
        /// 1 and 2 remain.
        /// </summary>
        private void SwitchProbMenu(bool probSended)
        {
            ClearProbMenu();
            sendProblemMenu.Clear();
            if (probSended)//已发送，无发送按钮,有查看答题人数,倒计时时删除手动结束倒计时按钮
            {
                // Starting at 1 leaves out the send entry once the problem has been sent; indices
                // above 3 match no case and are ignored.
                for (int i = 1; i < problemMenus.Count; i++)
                {
                    switch (i)
                    {
                        case 1:
                            sendProblemMenu.Add(problemMenus[i]);
                            break;
                        case 2:
                            // Inside the switch, continue moves to the next loop iteration, which
                            // here has the same effect as break.
                            if (!CDVM.HasLimit)
                                continue;
                            sendProblemMenu.Add(problemMenus[i]);
                            break;
                        case 3:
                            if (!CDVM.Ended)
                                sendProblemMenu.Add(problemMenus[i]);
                            break;
                    }
                }
            }
            else
                sendProblemMenu.Add(problemMenus[0]);
            // Inserting at position i keeps the chosen entries in order at the head of the menu,
            // ahead of any other items.
            for (int i = 0; i < sendProblemMenu.Count; i++)
            {
                if (!menuItems.Contains(sendProblemMenu[i]))
                    menuItems.Insert(i, sendProblemMenu[i]);
            }
        }

        /// <summary>
        /// Hides whatever element is current; the handled flag is filled by HideCurUIElement and
        /// not used further here.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            bool handled = false;
            HideCurUIElement(ref handled, true);
        }

        /// <summary>
        /// Only an enabled row (Tag true) with a selection opens the folder; a null Tag compares
        /// unequal to true.
        /// </summary>
        private void PaperFolder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((bool?)(sender as Grid).Tag == true && paperList.SelectedItem != null)
                PaperFolderClick();
        }

        /// <summary>
        /// Enters the selected folder: loads its contents into PM.PaperQuizList, remembers this
        /// folder's id in UpperID and increases FolderLevel. UpperID is what BackPaperDirectory
        /// later uses to reselect this folder in the parent list. An empty folder shows the
        /// folder-empty notice and moves focus to the back button instead of starting the list
        /// poll.
        /// </summary>
        private void PaperFolderClick()
        {
            PaperQuizInfo pqi = paperList.SelectedItem as PaperQuizInfo;
            Globals.ThisAddIn.ActiveUser.PM.UpdatePaperQuizDirectory(pqi.Direct_id);
            QVM.UpperID = pqi.Direct_id;
            //级别增加
            QVM.FolderLevel++;
            // Rebinding to the freshly loaded list is required; the old binding would keep showing
            // the parent level.
            paperList.ItemsSource = Globals.ThisAddIn.ActiveUser.PM.PaperQuizList;
            this.sendCGrid.Visibility = System.Windows.Visibility.Hidden;
            this.paperGrid.Visibility = System.Windows.Visibility.Visible;
            Globals.ThisAddIn.NTWinActivate(true);
            if (paperList.Items.Count > 0)
            {
                paperList.SelectedIndex = 0;
                this.paperList.ScrollIntoView(paperList.Items[paperList.SelectedIndex]);
                quizListTimer.Change(0, 500);
            }
            else
            {
                this.rootEmpty.Visibility = System.Windows.Visibility.Hidden;
                this.folderEmpty.Visibility = System.Windows.Visibility.Visible;
                this.pqBackListBtn.Focus();
            }
        }

        private void PaperItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((bool?)(sender as Grid).Tag == true && paperList.SelectedItem != null)
                PaperItemClick();
        }

        /// <summary>
        /// A paper needs confirmation before sending, so it prepares the popup and stores SendPaper
        /// as the pending action. Any other entry opens its pie chart at once.
        /// </summary>
        private void PaperItemClick()
        {
            PaperQuizInfo pqi = paperList.SelectedItem as PaperQuizInfo;
            if (pqi.IsPaper)//是试卷
            {
                SCVM.StatusClear();
                // Confirm text is the localized prompt followed by the paper title in corner
                // brackets and a question mark.
                SCVM.ConfirmText = this.LHO.GetMsgLableValue("sendconfirm", true) + "「"+pqi.Title+"」?";
                SCVM.ConfirmVisible = true;
                SendMethod = new SendDelegate(this.SendPaper);
                ShowConfirm();
                this.sendCancelBtn.Focus();
            }
            else
            {
                PieChartInfo = pqi;
                ShowPieChart(pqi.Quiz_id);
            }
        }

        /// <summary>
        /// 返回上一层级目录
        /// </summary>
        /// <param name="id">需要选中的目录、试卷或练习ID</param>
        private void BackPaperDirectory(int id)
        {
            // Leaves one level and rebinds to PM.PathList. It selects the first entry that matches
            // id: a folder by Direct_id, a paper by Paper_id, or any non-paper entry by Quiz_id.
            // With no match, index stays 0. Example: PathList of [folder 5, paper 7] and id 7
            // selects index 1.
            QVM.FolderLevel--;
            // The folder left may have shown its empty notice; the level above is not empty.
            this.folderEmpty.Visibility = System.Windows.Visibility.Collapsed;
            //默认选中当前文件/试卷
            paperList.ItemsSource = Globals.ThisAddIn.ActiveUser.PM.PathList;
            int index = 0;
            for (int i = 0; i < Globals.ThisAddIn.ActiveUser.PM.PathList.Count; i++)
            {
                // && binds tighter than ||, so the first line reads as one folder-and-id test
                // without extra parentheses.
                if (Globals.ThisAddIn.ActiveUser.PM.PathList[i].IsFolder && Globals.ThisAddIn.ActiveUser.PM.PathList[i].Direct_id == id
                    || (Globals.ThisAddIn.ActiveUser.PM.PathList[i].IsPaper && Globals.ThisAddIn.ActiveUser.PM.PathList[i].Paper_id == id)
                    || (!Globals.ThisAddIn.ActiveUser.PM.PathList[i].IsPaper && Globals.ThisAddIn.ActiveUser.PM.PathList[i].Quiz_id == id))
                {
                    index = i;
                    break;
                }
            }
            paperList.SelectedIndex = index;
            //没有提问发送到教师端程序会被隐藏掉，需要先激活
            Globals.ThisAddIn.NTWinActivate(true);
            quizListTimer.Change(0, 500);
        }

        private void BackPaperList_Click(object sender, RoutedEventArgs e)
        {
            // UpperID was set to the folder just entered, so returning reselects that folder in
            // the parent list.
            BackPaperDirectory(QVM.UpperID);
        }

        private void SendConfirm_Click(object sender, RoutedEventArgs e)
        {
            SendMethod();
        }

        private void SendCancel_Click(object sender, RoutedEventArgs e)
        {
            this.sendCGrid.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Sends the selected paper. On success the popup switches to its sending state and the
        /// list poll restarts; QuizSended later switches it to success. On failure the popup shows
        /// the failed state and popupTimer is started. Non-paper selections do nothing.
        /// </summary>
        private void SendPaper()
        {
            PaperQuizInfo pqi = paperList.SelectedItem as PaperQuizInfo;
            if (pqi.IsPaper)//是试卷
            {
                // SendQuiz takes the entry by ref and may replace the local reference.
                if (Globals.ThisAddIn.ActiveUser.PM.SendQuiz(ref pqi))//发送Paper
                {
                    SCVM.StatusClear();
                    SCVM.SendingVisible = true;
                    ShowConfirm();
                    quizListTimer.Change(0, 500);
                }
                else//发送失败，显示错误信息,渐渐隐藏
                {
                    SCVM.StatusClear();
                    SCVM.FailedVisible = true;
                    ShowConfirm();
                    popupTimer.Start();
                }
            }
        }

        /// <summary>
        /// Completion callback for a paper send. It only updates the popup if it is still open, so
        /// a send the user already dismissed does not reopen it.
        /// </summary>
        public void QuizSended()
        {
            if (this.sendCGrid.Visibility == System.Windows.Visibility.Visible)//可见时才处理
            {
                SCVM.StatusClear();
                SCVM.SuccessVisible = true;
                ShowConfirm();
                popupTimer.Start();
            }
        }

        private void TimerOption_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the option's Viewbox is scaled above 1, the same gate the other list
            // items use.
            if ((((sender as Grid).Parent as Viewbox).LayoutTransform as ScaleTransform).ScaleX > 1)
                TimerOptionClick();
        }

        /// <summary>
        /// Sends the chosen time limit in seconds: a MINUTE option of 5 sends 300 and a SECOND
        /// option of 30 sends 30. Other scales send -1 with no limit, but only if the option is
        /// sendable. Timed options send even when not sendable, while the problem grid hides only
        /// for sendable options.
        /// </summary>
        private void TimerOptionClick()
        {
            ProblemTimerItem pti = this.timerList.SelectedItem as ProblemTimerItem;
            switch (pti.NumScale)
            {
                case TimeScale.SECOND:
                    CDVM.HasLimit = true;
                    SendLimit(Convert.ToInt32(pti.Num));
                    break;
                case TimeScale.MINUTE:
                    CDVM.HasLimit = true;
                    SendLimit(Convert.ToInt32(pti.Num) * IVAL);
                    break;
                default:
                    if (pti.Sendable)
                    {
                        CDVM.HasLimit = false;
                        SendLimit(-1);
                    }
                    break;
            }
            if (pti.Sendable)
                this.problemGrid.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Thumbnail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (((sender as Grid).LayoutTransform as ScaleTransform).ScaleX > 1)//动画播放完成
                ThumbnailClick();
        }

        /// <summary>
        /// 点击缩略图选中幻灯片后切换视图
        /// </summary>
        /// <returns>执行状态</returns>
        private bool ThumbnailClick()
        {
            // Only acts while a slide show window handle exists; otherwise it returns false and
            // the thumbnails stay open.
            if ((parentWin as NTWin).SlideShowWndHandle > 0 )
            {
                EvdeTix.Lesson.Slide slide = this.slideList.SelectedItem as EvdeTix.Lesson.Slide;
                // Skips the jump when the chosen slide is already current.
                if (slide.SlideIndex != Globals.ThisAddIn.CurrentSlideIndex)
                    Globals.ThisAddIn.SlideShowWnd_GotoSlide(slide.SlideIndex);
                HideThumbnail(true);
                return true;
            }
            return false;
        }

        private void PostItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (((sender as Viewbox).LayoutTransform as ScaleTransform).ScaleX > 1)//动画播放完成
                PostItemClick();
        }

        /// <summary>
        /// Hides the post list before ShowPost opens the post at the selected index.
        /// </summary>
        private void PostItemClick()
        {
            this.postListGrid.Visibility = System.Windows.Visibility.Hidden;
            ShowPost(postList.SelectedIndex);
        }

        private void RepoItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (((sender as Viewbox).LayoutTransform as ScaleTransform).ScaleX > 1)//动画播放完成
            {
                ShowSubjQuesReply();
            }
        }

        private void CollectPaper_Click(object sender, RoutedEventArgs e)
        {
            SCVM.StatusClear();
            SCVM.ConfirmText = this.LHO.GetMsgLableValue("confirmcollect", true);
            SCVM.ConfirmTip = this.LHO.GetMsgLableValue("confirmcollecttip", true);
            SCVM.ConfirmVisible = true;
            SendMethod = new SendDelegate(this.CollectPaper);
            ShowConfirm();
            this.sendCancelBtn.Focus();
        }

        /// <summary>
        /// Ends answering for the lesson's current quiz with a JSON POST; a QuizID of zero or less
        /// does nothing. Only a successful call closes the popup and disables the collect button,
        /// so after a failure the popup keeps its confirm state and the user can try again.
        /// </summary>
        private void CollectPaper()
        {
            if (Globals.ThisAddIn.ActiveLesson.PCRM.QuizID > 0)
            {
                RainUser user = Globals.ThisAddIn.ActiveUser;
                Rain.Data.CallRet uriRe = Utils.PostJSON("/api/quiz/quiz_finish_pc", new { user_id = user.UserID, token = user.Auth, version = "1.3", language = ResourcesManager.CurrentUsedCultureName,quiz_id = Globals.ThisAddIn.ActiveLesson.PCRM.QuizID });
                if (uriRe.OK)
                {
                    SCVM.StatusClear();
                    this.sendCGrid.Visibility = System.Windows.Visibility.Hidden;
                    collectBtn.IsEnabled = false;
                }
            }
        }

        private void SubjReplyList_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Navigation arrows show only when there is at least one reply to move through.
            CVM.NavigateBtnVisible = subjReList.Items.Count > 0;
        }

        /// <summary>
        /// Moves CurList selection up one and scrolls it into view; at the first item it does
        /// nothing; with no selection (-1) it only scrolls to the first item. CurList is cast to
        /// ListBox here, so it must be a ListBox.
        /// </summary>
        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            if (CurList != null && CurList.SelectedIndex == 0)//已选择第一项
                return;
            if (CurList != null && CurList.SelectedIndex > 0)//未选择第一项
            {
                CurList.SelectedIndex--;
                (CurList as ListBox).ScrollIntoView((CurList as ListBox).Items[(CurList as ListBox).SelectedIndex]);
            }
            else if (CurList != null && CurList.Items.Count > 0)//未选择项时滚动到第一项
                (CurList as ListBox).ScrollIntoView((CurList as ListBox).Items[0]);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list, SelectedIndex -1 equals Count - 1, so this early return also
            // covers the empty case.
            if (CurList != null && CurList.SelectedIndex == CurList.Items.Count - 1)//已选择最后一项
                return;
            if (CurList != null && (CurList.SelectedIndex < CurList.Items.Count - 1 && CurList.SelectedIndex >= 0))//未选择最后一项
            {
                CurList.SelectedIndex++;
                (CurList as ListBox).ScrollIntoView((CurList as ListBox).Items[(CurList as ListBox).SelectedIndex]);
            }
            else if (CurList != null)//未选择项时滚动到最后一项
                (CurList as ListBox).ScrollIntoView((CurList as ListBox).Items[(CurList as ListBox).Items.Count - 1]);
        }

        /// <summary>
        /// Only ever disables; with a single post, index 0 is both first and last, so both arrows
        /// go off. The Previous and Next handlers re-enable the opposite arrow.
        /// </summary>
        private void SetPostPNStatus()
        {
            if (postList.SelectedIndex == 0)
                postToolDics["toolprevious"].IsEnabled = false;
            if (postList.SelectedIndex == postList.Items.Count - 1)
                postToolDics["toolnext"].IsEnabled = false;
        }

        private void SetSubjPNStatus()
        {
            if (subjReList.SelectedIndex == 0)
                subjToolDics["toolprevious"].IsEnabled = false;
            if (subjReList.SelectedIndex == subjReList.Items.Count - 1)
                subjToolDics["toolnext"].IsEnabled = false;
        }

        /// <summary>
        /// Moves one post back, re-enables Next, reloads the post and its tools and reports the
        /// shown post. The post id is looked up by the same index in ActiveLesson.PM.PostList, so
        /// that list must be in the same order as postList.
        /// </summary>
        private void PreviousPost_Click(object sender, RoutedEventArgs e)
        {
            if (postList.Items.Count > 0 && postList.SelectedIndex > 0)
                postList.SelectedIndex--;
            postToolDics["toolnext"].IsEnabled = true;
            SetPostItem(postList.SelectedItem as PostInfo);
            SetPostTools();
            postToolList.Focus();
            Globals.ThisAddIn.RainMessager.Send(new { op = "postshown", lessonid = Globals.ThisAddIn.ActiveLesson.ID, postid = Globals.ThisAddIn.ActiveLesson.PM.PostList[postList.SelectedIndex].ID, msgid = EvdeTix.RainProtocol.NewMsgID() });
        }

        /// <summary>
        /// Mirror of PreviousPost_Click, one post forward, re-enabling Previous instead.
        /// </summary>
        private void NextPost_Click(object sender, RoutedEventArgs e)
        {
            if (postList.Items.Count > 0 && postList.SelectedIndex < postList.Items.Count - 1)
                postList.SelectedIndex++;
            postToolDics["toolprevious"].IsEnabled = true;
            SetPostItem(postList.SelectedItem as PostInfo);
            SetPostTools();
            postToolList.Focus();
            Globals.ThisAddIn.RainMessager.Send(new { op = "postshown", lessonid = Globals.ThisAddIn.ActiveLesson.ID, postid = Globals.ThisAddIn.ActiveLesson.PM.PostList[postList.SelectedIndex].ID, msgid = EvdeTix.RainProtocol.NewMsgID() });
        }

        /// <summary>
        /// One reply back without wrapping; Next is re-enabled because a later item now exists.
        /// </summary>
        private void PreviousReply_Click(object sender, RoutedEventArgs e)
        {
            if (subjReList.Items.Count > 0 && subjReList.SelectedIndex > 0)
                subjReList.SelectedIndex--;
            subjToolDics["toolnext"].IsEnabled = true;
            ShowReplyItem(subjReList.SelectedItem as SubjQuesReplyInfo);
        }

        private void NextReply_Click(object sender, RoutedEventArgs e)
        {
            if (subjReList.Items.Count > 0 && subjReList.SelectedIndex < subjReList.Items.Count - 1)
                subjReList.SelectedIndex++;
            subjToolDics["toolprevious"].IsEnabled = true;
            ShowReplyItem(subjReList.SelectedItem as SubjQuesReplyInfo);
        }

        /// <summary>
        /// Loads the reply into the viewer and keeps it as replyGrid.DataContext, which
        /// SendSubjReply reads later, then reports it as shown. A null item changes nothing and
        /// sends no message.
        /// </summary>
        private void ShowReplyItem(SubjQuesReplyInfo item)
        {
            if (item != null)
            {
                SetReplyItem(item);
                SetSubjTools();
                subjToolList.SelectedIndex = 0;
                this.replyGrid.DataContext = item;
                Globals.ThisAddIn.RainMessager.Send(new { op = "sproblemshown", lessonid = Globals.ThisAddIn.ActiveLesson.ID, spid = item.ID, msgid = EvdeTix.RainProtocol.NewMsgID() });
                subjToolList.Focus();
            }
        }

        /// <summary>
        /// When the Viewbox is shorter than its text block, it lowers the bottom margin by the
        /// height the box would need at the text's width ratio. Example: text width 800 over box
        /// width 400 gives ratio 2, and a 300-high box is converted to 600, so Bottom drops by 300.
        /// The margin can become negative.
        /// </summary>
        private void PostVb_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (postTxtVb.ActualHeight < postTb.ActualHeight)
            {
                Thickness margin = postTxtVb.Margin;
                double ratio = (postTb.ActualWidth / postTxtVb.ActualWidth);
                double convertedHeight = postTxtVb.ActualHeight * ratio;
                margin.Bottom -= (convertedHeight - postTxtVb.ActualHeight);
                postTxtVb.Margin = margin;
            }
        }

        /// <summary>
        /// Same margin correction as PostVb_SizeChanged, applied to the reply text.
        /// </summary>
        private void SubjVb_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (subjTxtVb.ActualHeight < subjTb.ActualHeight)
            {
                Thickness margin = subjTxtVb.Margin;
                double ratio = (subjTb.ActualWidth / subjTxtVb.ActualWidth);
                double convertedHeight = subjTxtVb.ActualHeight * ratio;
                margin.Bottom -= (convertedHeight - subjTxtVb.ActualHeight);
                subjTxtVb.Margin = margin;
            }
        }

        /// <summary>
        /// Margins are set as proportions of a 1366x768 layout; with WidthScale 1920 the left
        /// margin is 60*1920/1366, about 84.3. Resetting them here undoes any bottom shift left by
        /// PostVb_SizeChanged from the previous post.
        /// </summary>
        private void SetPostItem(PostInfo item)
        {
            PVM.SetModel(item);
            postTxtVb.Margin = new Thickness(60 * CVM.WidthScale / 1366d, 120 * CVM.HeightScale / 768d, 146 * CVM.WidthScale / 1366d, 88 * CVM.HeightScale / 768d);
        }

        private void ShowPostPic_Click(object sender, RoutedEventArgs e)
        {
            ShowPostPic(true);
        }

        private void ShowPostText_Click(object sender, RoutedEventArgs e)
        {
            ShowPostPic(false);
        }

        /// <summary>
        /// Resets zoom, rotation and related view state before switching between picture and text,
        /// then refreshes the tools and selects tool index 2.
        /// </summary>
        private void ShowPostPic(bool showpic)
        {
            ClearPostStatus();
            PVM.ShowPic = showpic;
            SetPostTools();
            postToolList.SelectedIndex = 2;
        }

        private void ClearPostStatus()
        {
            PVM.ClearStatus();
        }

        /// <summary>
        /// After DoubleScale.Compare, ReachMax and ReachMin decide whether enlarge and narrow stay
        /// enabled. Pan is reset, and overflowing text is shifted up by half its excess. Example:
        /// Top 100, box height 800, HeightScale 768 gives TranslateY = -(100 + 800 - 768) / 2 =
        /// -66.
        /// </summary>
        private void SetPostZoomStatus()
        {
            DoubleScale.Compare(PVM.ZoomScale);
            PVM.MaxScaleEnable = !DoubleScale.ReachMax;
            PVM.MinScaleEnable = !DoubleScale.ReachMin;
            postToolDics["toolenlarge"].IsEnabled = PVM.MaxScaleEnable;
            postToolDics["toolnarrow"].IsEnabled = PVM.MinScaleEnable;
            PVM.TranslateX = 0d;
            PVM.TranslateY = 0d;
            if (postTxtVb.ActualHeight < postTb.ActualHeight)
            {
                System.Windows.Thickness margin = postTxtVb.Margin;
                PVM.TranslateY = -(margin.Top + postTxtVb.ActualHeight - CVM.HeightScale) / 2;
            }
        }

        /// <summary>
        /// Steps to the next zoom level; any exception is logged at ERROR and the view stays as it
        /// was.
        /// </summary>
        private void PostEnlarge_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PVM.ZoomScale = DoubleScale.GetNext(PVM.ZoomScale);
                SetPostZoomStatus();
            }
            catch (Exception x)
            {
                Globals.ThisAddIn.log(x.Message, Config.LogLevel.ERROR);
            }
        }

        private void PostNarrow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PVM.ZoomScale = DoubleScale.GetPrevious(PVM.ZoomScale);
                SetPostZoomStatus();
            }
            catch (Exception x)
            {
                Globals.ThisAddIn.log(x.Message, Config.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// Rotates one step and re-centres the picture, because a pan offset would not fit the new
        /// orientation.
        /// </summary>
        private void RotatePostPic_Click(object sender, RoutedEventArgs e)
        {
            PVM.RotateAngle = DoubleAngle.GetNext(PVM.RotateAngle);
            PVM.TranslateX = 0d;
            PVM.TranslateY = 0d;
        }

        /// <summary>
        /// Ignored while sending is disabled for the post; otherwise it opens the confirmation with
        /// SendPost as the pending action.
        /// </summary>
        private void SendPost_Click(object sender, RoutedEventArgs e)
        {
            if (PVM.SendEnable)
            {
                SCVM.StatusClear();
                SCVM.ConfirmText = this.LHO.GetMsgLableValue("sendpostconfirm", true);
                SCVM.ConfirmVisible = true;
                SendMethod = new SendDelegate(this.SendPost);
                ShowConfirm();
                this.sendCancelBtn.Focus();
            }
        }

        /// <summary>
        /// Disables the send tool and SendEnable before the message goes out, so the same post
        /// cannot be sent twice. The post is marked sent only when a post is selected.
        /// </summary>
        private void SendPost()
        {
            postToolDics["toolsendtoall"].IsEnabled = false;
            this.sendCGrid.Visibility = System.Windows.Visibility.Hidden;
            ptVM = PVM;
            PVM.SendEnable = false;
            PostInfo post = postList.SelectedItem as PostInfo;
            if (post != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new { op = "sendpost", lessonid = Globals.ThisAddIn.ActiveLesson.ID, postid = post.ID });
                post.IsSend = true;
            }
        }

        private void ShowTimerOptions_Click(object sender, RoutedEventArgs e)
        {
            ShowTimerOptions();
        }

        /// <summary>
        /// Acts only while a problem is loaded.
        /// </summary>
        private void EndProblem_Click(object sender, RoutedEventArgs e)
        {
            if (ProblemSlide != null && ProblemSlide.Problem != null)
                this.EndProblemNow(ProblemSlide.Problem.ProblemID.Value);
        }

        private void ShowReplyPic_Click(object sender, RoutedEventArgs e)
        {
            ShowReplyPic(true);
        }

        private void ShowReplyText_Click(object sender, RoutedEventArgs e)
        {
            ShowReplyPic(false);
        }

        private void ClearReplyStatus()
        {
            SRVM.ClearStatus();
        }

        /// <summary>
        /// 显示主观题图片状态
        /// </summary>
        /// <param name="showpic">是否显示图片</param>
        private void ShowReplyPic(bool showpic)
        {
            // Clears the previous view state first so zoom and rotation do not carry over between
            // picture and text.
            ClearReplyStatus();
            SRVM.ShowPic = showpic;
            SetSubjTools();
            subjToolList.SelectedIndex = 2;
        }

        /// <summary>
        /// Same enable and centring logic as SetPostZoomStatus, applied to the reply view model and
        /// reply tools.
        /// </summary>
        private void SetReplyZoomStatus()
        {
            DoubleScale.Compare(SRVM.ZoomScale);
            SRVM.MaxScaleEnable = !DoubleScale.ReachMax;
            SRVM.MinScaleEnable = !DoubleScale.ReachMin;
            subjToolDics["toolenlarge"].IsEnabled = SRVM.MaxScaleEnable;
            subjToolDics["toolnarrow"].IsEnabled = SRVM.MinScaleEnable;
            SRVM.TranslateX = 0d;
            SRVM.TranslateY = 0d;
            if (subjTxtVb.ActualHeight < subjTb.ActualHeight)
            {
                System.Windows.Thickness margin = subjTxtVb.Margin;
                SRVM.TranslateY = -(margin.Top + subjTxtVb.ActualHeight - CVM.HeightScale) / 2;
            }
        }

        /// <summary>
        /// Zoom and rotation for replies follow the same steps and error logging as the post
        /// viewer.
        /// </summary>
        private void ReplyEnlarge_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SRVM.ZoomScale = DoubleScale.GetNext(SRVM.ZoomScale);
                SetReplyZoomStatus();
            }
            catch (Exception x)
            {
                Globals.ThisAddIn.log(x.Message, Config.LogLevel.ERROR);
            }
        }

        private void ReplyNarrow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SRVM.ZoomScale = DoubleScale.GetPrevious(SRVM.ZoomScale);
                SetReplyZoomStatus();
            }
            catch (Exception x)
            {
                Globals.ThisAddIn.log(x.Message, Config.LogLevel.ERROR);
            }
        }

        private void RotateReplyPic_Click(object sender, RoutedEventArgs e)
        {
            SRVM.RotateAngle = DoubleAngle.GetNext(SRVM.RotateAngle);
            SRVM.TranslateX = 0d;
            SRVM.TranslateY = 0d;
        }

        private void SendSubjReply_Click(object sender, RoutedEventArgs e)
        {
            if (SRVM.SendEnable)
            {
                SCVM.StatusClear();
                SCVM.ConfirmText = this.LHO.GetMsgLableValue("sendsubjreplyconfirm", true);
                SCVM.ConfirmVisible = true;
                SendMethod = new SendDelegate(this.SendSubjReply);
                ShowConfirm();
                this.sendCancelBtn.Focus();
            }
        }

        /// <summary>
        /// Reads the reply from replyGrid.DataContext, set by ShowReplyItem, instead of the list
        /// selection. It disables sending before the message, and marks the reply sent only when
        /// one is present.
        /// </summary>
        private void SendSubjReply()
        {
            subjToolDics["toolsendtoall"].IsEnabled = false;
            this.sendCGrid.Visibility = System.Windows.Visibility.Hidden;
            ptVM = SRVM;
            SRVM.SendEnable = false;
            SubjQuesReplyInfo subjReInfo = this.replyGrid.DataContext as SubjQuesReplyInfo;
            if (subjReInfo != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new { op = "sendsproblem", lessonid = Globals.ThisAddIn.ActiveLesson.ID, spid = subjReInfo.ID });
                subjReInfo.IsSend = true;
            }
        }

        /// <summary>
        /// Records where a left-button press landed, relative to the image's parent grid; other
        /// buttons leave startPoint unchanged.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                Grid grid = (sender as Image).Parent as Grid;
                startPoint = new Point?(e.GetPosition(grid));
            }
        }

        /// <summary>
        /// Null until the first left-button press on an image.
        /// </summary>
        private Point? startPoint = null;
    }
}
