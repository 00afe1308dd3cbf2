/*
 * Drives the timed and keyboard behaviour of the lesson curtain control. One-shot UI timers hide
 * toasts, re-enable buttons or send a page sync, and polling callbacks refresh slide doubts,
 * question statistics, quiz results and countdowns. The polling callbacks pause their own timer on
 * entry and re-arm it only while there is still something to wait for, and they reach UI elements
 * through Dispatcher.Invoke. Keyboard input arrives either as WPF KeyEventArgs, which are mapped
 * to Forms keys, or as Forms keys directly. Arrow keys move the selection of CurList or the focus
 * inside a dialog, and Enter is routed by DoEnter to whichever panel is visible. The remaining
 * methods run the random roll call, fire danmaku text, and place send and play buttons over the
 * slide by scaling slide coordinates into window coordinates.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Rain.Data;
using Rain.Data.Lesson;
using Rain.Lesson;
using EvdeTix;
using EvdeTix.Lesson;
using RainUtils;

namespace Rain
{
    /// <summary>
    /// Interaction logic for DanmakuCurtain.xaml
    /// 课堂窗口，整合了弹幕，签到，统计，问卷等显示
    /// </summary>
    public partial class DanmakuCurtain : UserControl, IWin
    {
        #region 界面初始化

        /// <summary>
        /// 根据语言变化切换相应的标签类
        /// 添加语言标签时需要为按照命名规则为主窗口和隐藏的标签类分别添加标签
        /// </summary>
        /// <param name="culname"></param>
        private void LangeReOrder(string culname)
        {
            // Any culture name other than the four listed matches no case, so both labels keep
            // whatever visibility they already had.
            switch (culname)
            {
                case "zh-Hans":
                case "zh-CN":

                    enLabel.Visibility = Visibility.Collapsed;
                    chLabel.Visibility = Visibility.Visible;
                    break;
                case "en-US":
                case "en":
                    chLabel.Visibility = Visibility.Collapsed;
                    enLabel.Visibility = Visibility.Visible;
                    break;
            }
        }
        /// <summary>
        /// 发送成功后倒计时秒，一秒刷新一次
        /// </summary>
        private void PopupTimer_Tick(object sender, EventArgs e)
        {
            // The count is checked before it is decremented, so the value 1 is shown for a full
            // tick before the panel hides. From 2, one tick shows 1 and the next tick closes the
            // panel.
            if (secCount == 1)
            {
                popupTimer.Stop();
                sendCGrid.Visibility = Visibility.Collapsed;
                // Leaves secCount at 2 so the next run of this countdown starts from that value.
                secCount = 2;
                return;
            }
            secCount -= 1;
            SCVM.SecondCount = secCount;
        }
        /// <summary>
        /// 提示条Toast结束
        /// </summary>
        private void ToastTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer stops on its first tick, so each Start keeps the toast on screen
            // for exactly one interval.
            toastTimer.Stop();
            sendToastGrid.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// 整理到最底部延时1秒跳转倒选中位置
        /// </summary>
        private void DelayScrollTimer_Tick(object sender, EventArgs e)
        {
            // One-shot delay, so the scroll happens after the list has finished settling at the
            // bottom rather than during it.
            delayScrollTimer.Stop();
            if (CurList != null)
            {
                ListBox lb = CurList as ListBox;
                // Guards against an empty list or a selection of -1, either of which would make
                // Items[SelectedIndex] throw.
                if (lb != null && lb.SelectedIndex >= 0 && lb.SelectedIndex < lb.Items.Count)
                {
                    lb.ScrollIntoView(lb.Items[lb.SelectedIndex]);
                }
            }
        }
        /// <summary>
        /// 激光笔提示条Toast结束
        /// </summary>
        private void LaserTipTimer_Tick(object sender, EventArgs e)
        {
            laserTipTimer.Stop();
            tipGrid.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// 发送按钮使能启动
        /// </summary>
        private void BtnEnableTimer_Tick(object sender, EventArgs e)
        {
            // Re-enables sending in three places at once: the view model flag and the
            // "toolsendtoall" entries of both tool dictionaries. This keeps the post and
            // subjective-reply tool lists consistent with each other.
            BtnEnableTimer.Stop();
            ptVM.SendEnable = true;
            postToolDics["toolsendtoall"].IsEnabled = true;
            subjToolDics["toolsendtoall"].IsEnabled = true;
        }
        /// <summary>
        /// 点名障眼时间到
        /// </summary>
        private void RollCallTimer_Tick(object sender, EventArgs e)
        {
            RollCallTimer.Stop();
            // If the button was already re-enabled by another path before the delay ran out, no
            // tip is shown.
            if (!rollBtn.IsEnabled)
            {
                rollBtn.IsEnabled = true;
                RCTipGrid.Visibility = Visibility.Visible;
                // The tip stays up until RollCallTipTimer ticks once and collapses it.
                RollCallTipTimer.Start();
            }
        }
        /// <summary>
        /// One-shot companion of RollCallTimer_Tick that hides the roll-call tip after its
        /// interval.
        /// </summary>
        private void RollCallTipTimer_Tick(object sender, EventArgs e)
        {
            RollCallTipTimer.Stop();
            RCTipGrid.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// 延迟蒙版开始时间
        /// </summary>
        private void DelayMaskTimer_Tick(object sender, EventArgs e)
        {
            delayMaskTimer.Stop();
            // Capture starts only after the delay, using IVAL and the last recorded size as they
            // are at tick time, not at the time the timer was started.
            screenCaputre.StartCaputre(IVAL, lastSize);
        }
        /// <summary>
        /// 同步课件进度间隔到，正式发送
        /// </summary>
        private void InkSyncTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each start of the timer produce exactly one boardnav message.
            inkSyncTimer.Stop();
            // Convert.ToInt32 on a null Tag returns 0, so a page without a Tag is reported as
            // index 0.
            int pgIndex = Convert.ToInt32(curPage.Tag);
            Globals.ThisAddIn.RainMessager.Send(new { op = "boardnav", lessonid = Globals.ThisAddIn.ActiveLesson.ID, pageIndex = pgIndex });
        }

        /// <summary>
        /// Polling callback for per-slide doubt counts. It suspends its timer for the duration of
        /// the request so that a slow request cannot overlap the next tick.
        /// </summary>
        private void DoubtsUpdate_Tick(object sender)
        {
            // Change(Infinite, Infinite) suspends the timer; it is re-armed only at the end, and
            // only while a presentation is active.
            doubtsUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (Globals.ThisAddIn.ActivePres != null)
            {
                RainUser curUser = Globals.ThisAddIn.ActiveUser;
                // The request runs on the timer's thread, not the UI thread; only the parsing and
                // the writes to slides are marshalled through Dispatcher.Invoke.
                var postRet = EvdeTix.Utils.PostJSON("/api/show_teacher_ppt", new { user_id = curUser.UserID, auth = curUser.Auth, version = "1.3", lang = ResourcesManager.CurrentUsedCultureName, presentation_id = Globals.ThisAddIn.ActivePres.PresentationID }, 100000, 0, 0);
                if (postRet.OK)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            PresentationInfoRet pirRet = new PresentationInfoRet();
                            // Any parse or update failure is swallowed by the empty catch, so a
                            // bad response just leaves the current counts in place until the next
                            // poll.
                            JsonConvert.PopulateObject(postRet.Response, pirRet);
                            if (pirRet.OK && pirRet.LessonSlides != null)
                            {
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    // Matches server slides to local slides by comparing SlideID
                                    // with ID. The inner loop breaks on the first match, and
                                    // server slides with no local match are ignored.
                                    for (int i = 0; i < pirRet.LessonSlides.Count; i++)
                                    {
                                        for (int j = 0; j < slides.Count; j++)
                                        {
                                            if (slides[j].SlideID == pirRet.LessonSlides[i].ID)
                                            {
                                                slides[j].Doubt_Count = pirRet.LessonSlides[i].Doubt_Count;
                                                break;
                                            }
                                        }
                                    }
                                }));
                            }
                        }
                        catch { }
                    })); 
                }
                // Re-armed at 3000 ms whether or not the request succeeded. If ActivePres became
                // null, this line is skipped and polling stops.
                doubtsUpdateTimer.Change(3000, 3000);
            }
        }

        /// <summary>
        /// 问卷主菜单中默认卷状态
        /// </summary>
        private void QuizListTimer_Tick(object sender)
        {
            // Refreshes the elapsed-time text of entries that are neither papers nor collected.
            // Collected entries keep the last text they were given.
            for (int i = 0; i < Globals.ThisAddIn.ActiveUser.PM.PathList.Count; i++)
            {
                if (!Globals.ThisAddIn.ActiveUser.PM.PathList[i].IsPaper && !Globals.ThisAddIn.ActiveUser.PM.PathList[i].IsCollected)
                {
                    TimeSpan delta = DateTime.Now - Globals.ThisAddIn.ActiveUser.PM.PathList[i].LocalPublishTime;
                    // A negative delta, meaning the local publish time lies in the future, leaves
                    // CDTime unchanged instead of showing a negative time.
                    if (delta.TotalMilliseconds > 0)
                    {
                        Globals.ThisAddIn.ActiveUser.PM.PathList[i].CDTime = GetFormatTimeString(delta);
                    }
                }
            }
            // The same rule as the loop above, applied to the second list.
            for (int i=0;i< Globals.ThisAddIn.ActiveUser.PM.PaperQuizList.Count; i++)
            {
                if (!Globals.ThisAddIn.ActiveUser.PM.PaperQuizList[i].IsPaper && !Globals.ThisAddIn.ActiveUser.PM.PaperQuizList[i].IsCollected)
                {
                    TimeSpan delta = DateTime.Now - Globals.ThisAddIn.ActiveUser.PM.PaperQuizList[i].LocalPublishTime;
                    if (delta.TotalMilliseconds > 0)
                    {
                        Globals.ThisAddIn.ActiveUser.PM.PaperQuizList[i].CDTime = GetFormatTimeString(delta);
                    }
                }
            }
        }
        /// <summary>
        /// 问卷时间更新，和问卷能收前的样式设置
        /// </summary>
        private void PaperQuizTimer_Tick(object sender)
        {
            // While the quiz is open, this shows the time elapsed since the local publish time.
            // Once it is collected, it writes the final duration and stops its own timer.
            if (!PRVM.IsCollected)
            {
                TimeSpan delta = DateTime.Now - PRVM.LocalPublishTime;
                if(delta.TotalMilliseconds > 0)
                {
                    PRVM.CDTime = GetFormatTimeString(delta);
                }
                
            }
            else
            {
                TimeSpan realDelta = DateTime.Now - PRVM.LocalPublishTime;
                PRVM.Duration = GetFormatDuration(realDelta);
                // This is the only place where this callback stops itself; PieChartUpdate_Tick
                // restarts it at 500 ms when the quiz is still open.
                paperQuizTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        /// <summary>
        /// 课件倒计时更新
        /// </summary>
        private void SynCountDown_Tick(object sender)
        {
            // The flag lets other callers see that the countdown is already running, so they do
            // not call Change on it again.
            if (!countTimerStarted)
            {
                countTimerStarted = true;
            }
            // SetTimeLimitContent returns true when the countdown is over, and that result stops
            // the timer and clears the flag.
            bool stop = SetTimeLimitContent();
            if (stop)
            {
                synCountDownTimer.Change(Timeout.Infinite, Timeout.Infinite);
                countTimerStarted = false;
            }
        }
        /// <summary>
        /// 统计结果更新
        /// </summary>
        private void ColChartUpdate_Tick(object sender)
        {
            // Suspended on entry; it is re-armed at the end only if polling should continue.
            colChartUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (Globals.ThisAddIn.ActivePres != null && ProblemSlide != null && ProblemSlide.Problem != null)
            {
                // The problem is captured before the request, so a result that arrives after the
                // user has moved to another problem can be detected by comparing ProblemID below.
                RainProblem curProblem = ProblemSlide.Problem;
                bool cdfinished = SetTimeLimitContent();
                // Starts the countdown from here as well, in case the statistics view opened
                // before the countdown was running.
                if (!cdfinished && !countTimerStarted)
                {
                    synCountDownTimer.Change(0, 500);
                }
                curProblem.RM.GetProblemResult(curProblem.ProblemID.Value, ProblemSlide.Problem.Type);
                // Visibility is read through Dispatcher.Invoke because this callback does not run
                // on the UI thread. If the chart has been closed or the problem has changed,
                // nothing is drawn and the timer stays suspended, which ends the polling.
                if (Dispatcher.Invoke(() => columnChartGrid.Visibility == Visibility.Visible) && ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.ProblemID == curProblem.RM.ProblemID)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (curProblem.RM.RetOK)
                        {
                            // The loading indicator is removed only after a successful request, so
                            // failed polls keep it visible.
                            colChartLoading.Visibility = Visibility.Collapsed;
                        }
                        colChart.IsComColVisible = curProblem.RM.MultiAnswer;
                        if (curProblem.RM.ShowAnswer)
                        {
                            colChart.DescriptVisible = Visibility.Visible;
                        }
                        else
                        {
                            colChart.DescriptVisible = Visibility.Collapsed;
                        }
                        colChart.CompareColumn = curProblem.RM.CompareCol;
                        colChart.BtnPanelVisible = ColVM.Zoomed;
                        colChart.ShowData(curProblem.RM.Collection);
                    }));
                    // Polling continues every 3000 ms until the countdown finishes. A 401 response
                    // stops it, because further requests with the same credentials would get the
                    // same answer.
                    if (!cdfinished && curProblem.RM.RequestStatus != (int)System.Net.HttpStatusCode.Unauthorized)
                    {
                        colChartUpdateTimer.Change(3000, 3000);
                    }
                }
            }
        }
        /// <summary>
        /// 问卷结果更新
        /// </summary>
        private void PieChartUpdate_Tick(object sender)
        {
            // Suspended on entry, in the same way as the column chart poll; it is re-armed only at
            // the end.
            pieChartUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (Globals.ThisAddIn.ActiveLesson != null)
            {
                // The request is made off the UI thread; only the copy into PRVM and the control
                // updates run through the dispatcher.
                Globals.ThisAddIn.ActiveLesson.PCRM.GetQuizResult();
                Dispatcher.Invoke(new Action(() =>
                {
                    PRVM.HasResult = Globals.ThisAddIn.ActiveLesson.PCRM.HasScore;
                    PRVM.NoTurnin = Globals.ThisAddIn.ActiveLesson.PCRM.NoTurnin;
                    PRVM.IsCollected = Globals.ThisAddIn.ActiveLesson.PCRM.IsQuizFinished;
                    PRVM.Deadline = Globals.ThisAddIn.ActiveLesson.PCRM.Deadline;
                    PRVM.PublishTime = Globals.ThisAddIn.ActiveLesson.PCRM.PublishTime;
                    PRVM.LocalPublishTime = Globals.ThisAddIn.ActiveLesson.PCRM.LocalPublishTime;
                    PRVM.Failed = Globals.ThisAddIn.ActiveLesson.PCRM.Failed;
                    dataLoadPanel.Visibility = Visibility.Collapsed;
                    if (!PRVM.IsCollected)
                    {
                        // An open quiz starts the 500 ms elapsed-time ticker. A finished quiz gets
                        // a fixed duration taken from the server's two timestamps instead.
                        paperQuizTimer.Change(0, 500);
                    }
                    else
                    {
                        PRVM.CDTime = "";
                        // Both strings are parsed with the exact pattern yyyy-MM-dd HH:mm:ss. For
                        // example, a publish time of 10:00:00 and a deadline of 10:45:30 on the
                        // same day give 45 min 30 s.
                        TimeSpan realDelta = DateTime.ParseExact(PRVM.Deadline, "yyyy-MM-dd HH:mm:ss", null) - DateTime.ParseExact(PRVM.PublishTime, "yyyy-MM-dd HH:mm:ss", null);
                        PRVM.Duration = GetFormatDuration(realDelta);
                    }
                    pieChart.Data = Globals.ThisAddIn.ActiveLesson.PCRM.Collection;
                    collectBtn.IsEnabled = !Globals.ThisAddIn.ActiveLesson.PCRM.IsQuizFinished;
                    // Focus goes to the collect button only when the confirm panel is not showing,
                    // so the poll does not take focus away from an open confirmation.
                    if (collectBtn.IsEnabled && sendCGrid.Visibility != Visibility.Visible)
                    {
                        collectBtn.Focus();
                    }
                    if (sendCGrid.Visibility == Visibility.Visible)
                    {
                        ShowConfirm();
                    }
                }));
                // A RequestStatus of -1 skips reactivating the message window; every other status
                // activates it.
                if (Globals.ThisAddIn.ActiveLesson.PCRM.RequestStatus != -1)
                {
                    Globals.ThisAddIn.MessageWinActive();
                }
                // Polling continues while the quiz is unfinished, and stops for good on a finished
                // quiz or a 401.
                if (!Globals.ThisAddIn.ActiveLesson.PCRM.IsQuizFinished && Globals.ThisAddIn.ActiveLesson.PCRM.RequestStatus != (int)System.Net.HttpStatusCode.Unauthorized)
                {
                    pieChartUpdateTimer.Change(3000, 3000);
                }
            }
        }
        /// <summary>
        /// 根据时间差获得问卷和倒计时的显示
        /// </summary>
        /// <param name="delta"></param>
        /// <returns></returns>
        private string GetFormatDuration(TimeSpan delta)
        {
            // Returns hours and minutes, or minutes and seconds, joined with localized unit labels
            // from LHO.
            string content = "";
            // Days count as hours: 25 h 10 min gives "25 h 10 min". When hours are present,
            // seconds round the minutes. 1:20:30 gives 1 h 21 min, and 1:59:45 carries into 2 h 0 min.
            if(delta.TotalHours >= 1)
            {
                int minutes = delta.Minutes;
                if(delta.Seconds >= 30)
                {
                    minutes++;
                }
                content = string.Format("{0}{1}{2}{3}", (int)delta.TotalHours + minutes / 60, LHO.GetMsgLableValue("unit_hh", true), minutes % 60, LHO.GetMsgLableValue("unit_mm", true));
            }
            else
            {
                // Under an hour there is no rounding. For example, 5 min 7 s gives 5, the minute
                // unit, 7, the second unit.
                content = string.Format("{0}{1}{2}{3}", delta.Minutes, LHO.GetMsgLableValue("unit_mm", true), delta.Seconds, LHO.GetMsgLableValue("unit_ss", true));
            }
            return content;
        }
        /// <summary>
        /// Gives a clock-style elapsed-time string for the countdown displays.
        /// </summary>
        private string GetFormatTimeString(TimeSpan delta)
        {
            string content = "";
            // The same rule applies: days count as hours. Under an hour it gives mm:ss, so 5
            // min 3 s shows "05:03".
            if(delta.TotalHours >= 1)
            {
                // D2 pads to at least two digits but does not cut longer values, so 100 hours
                // shows as 100:00:00.
                content = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)delta.TotalHours, delta.Minutes, delta.Seconds);
            }
            else
            {
                content = string.Format("{0:D2}:{1:D2}", delta.Minutes, delta.Seconds);
            }
            return content;
        }
        #endregion
        #region 关闭弹窗
        /// <summary>
        /// 缩略图窗口是否显示
        /// </summary>
        public bool ThumbnaiShown
        {
            get
            {
                return slidesGrid.Visibility == Visibility.Visible;
            }
        }
        /// <summary>
        /// 如果当前界面不是班级缩略图界面，帮助快捷键是否可以使用
        /// </summary>
        /// <returns></returns>
        public bool CanThumbnailAct()
        {
            // Shortcut help may act when no panel is showing, or when the visible panel is the
            // thumbnail grid itself.
            if (VisibleElement == null || VisibleElement == slidesGrid)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 如果当前界面的统计图分析等弹窗的时候，帮助快捷键是否可以使用
        /// </summary>
        /// <returns></returns>
        public bool CanActiveSlideWnd()
        {
            // Returns true when no panel is showing, or when the only thing in front is the zoomed
            // column chart.
            if (VisibleElement == null || (columnChartGrid.Visibility == Visibility.Visible && ColVM.Zoomed))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 如果某个弹窗可以显示之前，需要隐藏其他的弹窗
        /// </summary>
        /// <param name="grid"></param>
        private void HideUIExcept(UIElement grid)
        {
            // IndexOf returns -1 when grid is not a child of container; then no index equals
            // keepIndex and every candidate child is collapsed.
            int keepIndex = container.Children.IndexOf(grid);
            // Only indexes 1 to Count-2 are visited, so the first and last children of container
            // are never hidden by this method. The i > 0 test always holds because i starts at 1.
            for (int i = 1; i > 0 && i < container.Children.Count - 1; i++)
            {
                if (container.Children[i].Visibility != Visibility.Collapsed)
                {
                    if (i != keepIndex)
                    {
                        container.Children[i].Visibility = Visibility.Collapsed;
                        Grid childGrid = container.Children[i] as Grid;
                        // A Grid hidden here that carries a Tag sends a closed-mask message with
                        // that Tag text, so the hide is reported over the protocol as well as on
                        // screen.
                        if (childGrid != null && childGrid.Tag != null)
                        {
                            RainProtocol.WSSend_ClosedMask(Globals.ThisAddIn.ActiveLesson.ID, RainProtocol.NewMsgID(), childGrid.Tag.ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 按键响应，上下左右回车响应
        /// </summary>
        /// <param name="key"></param>
        /// <param name="handled"></param>
        internal void DoKeyDown(System.Windows.Forms.Keys key, ref bool handled)
        {
            // The first branch handles list navigation while a panel with a current list is
            // showing. The else branch handles the dialogs that have no list, such as the confirm
            // panel and the unzoomed column chart.
            if (!handled && VisibleElement != null && VisibleElement.Visibility != Visibility.Collapsed && CurList != null)
            {
                // Equality holds only when the key has no modifier bits, so Shift, Ctrl or Alt
                // combinations are ignored here.
                if ((key & System.Windows.Forms.Keys.KeyCode) == key)
                {
                    switch (key)
                    {
                        case System.Windows.Forms.Keys.Right:
                        case System.Windows.Forms.Keys.Down:
                            // When the confirm dialog is open, the arrow keys only move focus
                            // between its two buttons: Right and Down go to Cancel, Left and Up go
                            // to Confirm.
                            if (sendCGrid.Visibility == Visibility.Visible && confirmPanel.Visibility == Visibility.Visible)
                            {
                                sendCancelBtn.Focus();
                                handled = true;
                                return;
                            }
                            // Lists other than menuList stop at their last item. menuList wraps
                            // around: at the last of 5 items, Down selects index 0.
                            if (CurList.SelectedIndex == CurList.Items.Count - 1 && CurList != menuList)
                            {
                                handled = true;
                                return;
                            }
                            CurList.SelectedIndex = CurList.SelectedIndex < CurList.Items.Count - 1 ? CurList.SelectedIndex + 1 : 0;
                            handled = true;
                            break;
                        case System.Windows.Forms.Keys.Left:
                        case System.Windows.Forms.Keys.Up:
                            if (sendCGrid.Visibility == Visibility.Visible && confirmPanel.Visibility == Visibility.Visible)
                            {
                                sendConfirmBtn.Focus();
                                handled = true;
                                return;
                            }
                            // Lists other than menuList stop at index 0; menuList wraps from 0 to
                            // its last item.
                            if (CurList.SelectedIndex == 0 && CurList != menuList)
                            {
                                handled = true;
                                return;
                            }
                            if (CurList.SelectedIndex == 0)
                            {
                                if (CurList == menuList || CurList == timerList)
                                {
                                    CurList.SelectedIndex = CurList.Items.Count - 1;
                                }
                                else
                                    CurList.SelectedIndex = CurList.SelectedIndex > 1 ? CurList.SelectedIndex - 1 : 0;
                            }
                            else
                                CurList.SelectedIndex = CurList.SelectedIndex > 1 ? CurList.SelectedIndex - 1 : 0;
                            handled = true;
                            break;
                        case System.Windows.Forms.Keys.Enter:
                            DoEnter(ref handled);
                            break;
                    }
                    // After a handled key, the new selection is scrolled into view; the bounds
                    // check skips a selection of -1.
                    ListBox lb = CurList as ListBox;
                    if (handled && VisibleElement != null && VisibleElement.Visibility != Visibility.Collapsed && lb != null && lb.SelectedIndex >= 0 && lb.SelectedIndex < lb.Items.Count)
                    {
                        lb.ScrollIntoView(lb.Items[lb.SelectedIndex]);
                    }
                }
            }
            else if (!handled && (key & System.Windows.Forms.Keys.KeyCode) == key)
            {
                switch (key)
                {
                    case System.Windows.Forms.Keys.Right:
                    case System.Windows.Forms.Keys.Down:
                        if (sendCGrid.Visibility == Visibility.Visible && confirmPanel.Visibility == Visibility.Visible)
                        {
                            sendCancelBtn.Focus();
                            handled = true;
                            return;
                        }
                        // Without a list, the arrow keys move focus on the unzoomed column chart:
                        // Right and Down go to the scale button, Left and Up go to the show-answer
                        // button.
                        if (columnChartGrid.Visibility == Visibility.Visible && !ColVM.Zoomed)
                        {
                            colScaleBtn.Focus();
                            handled = true;
                            return;
                        }
                        break;
                    case System.Windows.Forms.Keys.Left:
                    case System.Windows.Forms.Keys.Up:
                        if (sendCGrid.Visibility == Visibility.Visible && confirmPanel.Visibility == Visibility.Visible)
                        {
                            sendConfirmBtn.Focus();
                            handled = true;
                            return;
                        }
                        if (columnChartGrid.Visibility == Visibility.Visible && !ColVM.Zoomed)
                        {
                            showAnsBtn.Focus();
                            handled = true;
                            return;
                        }
                        break;
                    case System.Windows.Forms.Keys.Enter:
                        DoEnter(ref handled);
                        break;
                }
            }
        }
        /// <summary>
        /// 按键响应，上下左右回车响应
        /// </summary>
        /// <param name="e"></param>
        internal void DoKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // WPF arrows are folded in pairs: Right and Down both become Forms Down, and Left and
            // Up both become Forms Up. Through this path, the Forms overload therefore never
            // receives Right or Left.
            if (!e.Handled)
            {
                bool handled = false;
                switch (e.Key)
                {
                    case Key.Right:
                    case Key.Down:
                        DoKeyDown(System.Windows.Forms.Keys.Down, ref handled);
                        break;
                    case Key.Left:
                    case Key.Up:
                        DoKeyDown(System.Windows.Forms.Keys.Up, ref handled);
                        break;
                    case Key.Enter:
                        DoKeyDown(System.Windows.Forms.Keys.Enter, ref handled);
                        break;
                }
                // handled is only ever set to true, so an event that was not used is left as the
                // WPF pipeline sent it.
                if (handled)
                {
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// 回车之后的响应
        /// </summary>
        /// <param name="handled"></param>
        internal void DoEnter(ref bool handled)
        {
            // The confirm dialog takes priority over every panel. Enter confirms only when the
            // Confirm button has focus; otherwise Enter just closes the dialog.
            if (sendCGrid.Visibility == Visibility.Visible)
            {
                if (sendConfirmBtn.IsFocused)
                {
                    SendConfirm_Click(null, null);
                }
                else
                {
                    sendCGrid.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // The panels are tested in this order and the first visible one wins, so the order
            // decides which panel gets Enter when several are shown.
            if (slidesGrid.Visibility == Visibility.Visible)
            {
                handled = ThumbnailClick();
            }
            else if (menuGrid.Visibility == Visibility.Visible)
            {
                // The chosen item is stored in selectedMenu and the menu is hidden before the
                // command runs, so the command sees the menu already closed.
                selectedMenu = menuList.SelectedItem as MenuItem;
                if (selectedMenu != null)
                {
                    menuGrid.Visibility = Visibility.Collapsed;
                    ExeMenuCommand(selectedMenu);
                    handled = true;
                }
            }
            else if (postGrid.Visibility == Visibility.Visible)
            {
                ToolItem curTool = postToolList.SelectedItem as ToolItem;
                PostToolItemCmd(curTool.TKey);
                handled = true;
            }
            else if (subjQuesReplyGrid.Visibility == Visibility.Visible)
            {
                ToolItem curTool = subjToolList.SelectedItem as ToolItem;
                SubjToolItemCmd(curTool.TKey);
                handled = true;
            }
            else if (danmuListGrid.Visibility == Visibility.Visible)
            {
                // On an empty list, Enter closes the panel, since there is no item to open.
                if (danmuList.Items.Count == 0)
                {
                    HideCurUIElement(ref handled, true);
                }
                if (danmuList.SelectedItem != null)
                {
                    DanmuItemClick();
                    handled = true;
                }
            }
            else if (callGrid.Visibility == Visibility.Visible)
            {
                if (ReadyPanel.Visibility == Visibility.Visible)
                {
                    ShowRollCallStart(Globals.ThisAddIn.ActiveLesson.ID, RainProtocol.NewMsgID());
                    handled = true;
                }
                else if (RollingGrid.Visibility == Visibility.Visible)
                {
                    // The button's checked state is flipped first and the click handler is then
                    // called with rollBtn, so Enter behaves like pressing the button.
                    rollBtn.IsChecked = !rollBtn.IsChecked;
                    StartRolling_Click(rollBtn, null);
                    handled = true;
                }
                else if (NotReadyPanel.Visibility == Visibility.Visible)
                {
                    HideRollCall(true, true);
                    handled = true;
                }
            }
            else if (paperGrid.Visibility == Visibility.Visible)
            {
                if (sendCGrid.Visibility == Visibility.Visible)
                {
                    if (sendConfirmBtn.IsFocused)
                    {
                        SendPaper();
                    }
                    sendCGrid.Visibility = Visibility.Collapsed;
                    return;
                }
                if (paperList.Items.Count == 0)
                {
                    // In an empty folder, Enter goes up to QVM.UpperID. In an empty root list, it
                    // closes the panel.
                    if (folderEmpty.Visibility == Visibility.Visible)
                    {
                        BackPaperDirectory(QVM.UpperID);
                        handled = true;
                    }
                    else
                    {
                        HideCurUIElement(ref handled, true);
                    }
                    return;
                }
                if (paperList.SelectedItem != null)
                {
                    // A selected folder opens into its contents, and a selected paper opens that
                    // paper.
                    if ((paperList.SelectedItem as PaperQuizInfo).IsFolder)
                    {
                        this.PaperFolderClick();
                    }
                    else
                    {
                        this.PaperItemClick();
                    }
                    handled = true;
                }
            }
            else if (postListGrid.Visibility == Visibility.Visible)
            {
                if (postList.Items.Count == 0)
                {
                    HideCurUIElement(ref handled, true);
                }
                if (postList.SelectedItem != null)
                {
                    PostItemClick();
                    handled = true;
                }
            }
            else if (problemGrid.Visibility == Visibility.Visible)
            {
                if (timerList.SelectedItem != null)
                {
                    TimerOptionClick();
                    handled = true;
                }
            }
            else if (pieChartGrid.Visibility == Visibility.Visible)
            {
                if (collectBtn.IsEnabled)
                {
                    CollectPaper_Click(collectBtn, null);
                    handled = true;
                }
            }
            else if (subjReListGrid.Visibility == Visibility.Visible)
            {
                if (subjReList.Items.Count == 0)
                {
                    HideCurUIElement(ref handled, true);
                }
                if (subjReList.SelectedItem != null)
                {
                    ShowSubjQuesReply();
                    handled = true;
                }
            }
            else if (columnChartGrid.Visibility == Visibility.Visible)
            {
                // In the normal chart, Enter on a focused show-answer button toggles the answer
                // and moves focus to the scale button; otherwise Enter zooms the chart. In the
                // zoomed chart, Enter returns to normal size.
                if (!ColVM.Zoomed)
                {
                    if (showAnsBtn.Visibility == Visibility.Visible && showAnsBtn.IsFocused)
                    {
                        ShowAnswer_Click(null, null);
                        colScaleBtn.Focus();
                        handled = true;
                        return;
                    }
                    ScaleColumnChart_Click(null, null);
                    handled = true;
                }
                else
                {
                    ClearColumnScaleStatus();
                    colScaleBtn.Focus();
                    handled = true;
                }
            }
        }
        /// <summary>
        /// 显示后设置某个界面的默认的焦点按钮是
        /// </summary>
        internal void SetFocus()
        {
            // Gives each panel its default focus after it is shown, checking panels in the same
            // kind of order as DoEnter. Lists that have items keep their own selection, and only
            // empty lists move focus to a back button.
            if (danmuListGrid.Visibility == Visibility.Visible)
            {
                if (danmuList.Items.Count == 0)
                {
                    dBackBtn.Focus();
                }
            }
            else if (callGrid.Visibility == Visibility.Visible)
            {
                if (ReadyPanel.Visibility == Visibility.Visible)
                {
                    ReadyBtn.Focus();
                }
                else if (RollingGrid.Visibility == Visibility.Visible)
                {
                    rollBtn.Focus();
                }
                else if (NotReadyPanel.Visibility == Visibility.Visible)
                {
                    BackBtn.Focus();
                }
            }
            else if (paperGrid.Visibility == Visibility.Visible)
            {
                if (paperList.Items.Count == 0)
                {
                    // An empty subfolder focuses the button that goes up a level; an empty root
                    // focuses the button that leaves the panel.
                    if (QVM.FolderLevel > 0)
                    {
                        pqBackListBtn.Focus();
                    }
                    else
                    {
                        pqBackBtn.Focus();
                    }
                }
            }
            else if (postListGrid.Visibility == Visibility.Visible)
            {
                if (postList.Items.Count == 0)
                {
                    pBackBtn.Focus();
                }
            }
            else if (pieChartGrid.Visibility == Visibility.Visible)
            {
                if (collectBtn.IsEnabled)
                {
                    collectBtn.Focus();
                }
            }
            else if (columnChartGrid.Visibility == Visibility.Visible)
            {
                if (!ColVM.Zoomed)
                {
                    colScaleBtn.Focus();
                }
                else
                {
                    colChart.SetScaleFocus();
                }
            }
        }

        #endregion
        #region 随机点名
        /// <summary>
        /// 设置下一个点名的名字
        /// </summary>
        public void RollOne()
        {
            // Shows the next card from Participations on each pick; the timing between picks is
            // controlled by interval.
            SetCallCard(Globals.ThisAddIn.Participations.GetNextCard());
            // While slowing down, each pick adds IVAL to the interval, so the roll slows step by
            // step: with IVAL at 60 the gaps grow by 60 ms each.
            if (slowDown)
            {
                interval += IVAL;
            }
        }
        /// <summary>
        /// 点名停下来
        /// </summary>
        public void SetCallStop()
        {
            // Shows the final pick held in csi, re-enables the roll button and records the pick
            // with Participations before reporting the pause.
            tip.Text = LHO.GetMsgLableValue("theone", true);
            SetCallCard(csi);
            rollBtn.IsEnabled = true;
            Globals.ThisAddIn.Participations.RollCall(csi.UID);
            // msgID is nullable and is passed through as a value when present, or as null when
            // absent.
            if (msgID != null)
            {
                SignInList.CallPaused(Globals.ThisAddIn.ActiveLesson.ID, msgID.Value, csi.UID, DT);
            }
            else
            {
                SignInList.CallPaused(Globals.ThisAddIn.ActiveLesson.ID, null, csi.UID, DT);
            }
        }
        /// <summary>
        /// 设置显示点名的名字
        /// </summary>
        /// <param name="si"></param>
        public void SetCallCard(StudentInfo si)
        {
            iconImg.Source = si.AvatarImage;
            nameBlk.Text = si.Name;
            // The ID text is cleared for a student without an SID, so the previous student's ID
            // does not stay on the card.
            if (!string.IsNullOrEmpty(si.SID))
            {
                idBlk.Text = si.SID;
            }
            else
            {
                idBlk.Text = "";
            }
        }
        #endregion
        #region 发送弹幕
        /// <summary>
        /// 发送弹幕
        /// </summary>
        /// <param name="text">要发送的弹幕的字符</param>
        public void Shoot(string text)
        {
            // The manager is created on first use and reused for every later shot.
            if (dm == null)
            {
                // The speed and window handle are passed as delegates, so each call reads the
                // current config value and handle rather than values fixed when the manager was
                // created.
                dm = new DanmakuManager(curtain, true, GetHWnd, GetSpeedRatio);
            }
            dm.Shoot(text);

            // Reactivates the window only when a panel is showing over the curtain.
            if (VisibleElement != null && VisibleElement.Visibility == Visibility.Visible)
            {
                Globals.ThisAddIn.NTWinActivate(true);
            }
        }

        private double GetSpeedRatio()
        {
            return Globals.ThisAddIn.ActiveUser.PPT_Config_Data.DanmukuConfig.SpeedRatio;
        }

        private int GetHWnd()
        {
            return Globals.ThisAddIn.GetWndHandle();
        }
        #endregion

        #region 试题发送
        /// <summary>
        /// 统计题的设置红外替换部分可以显示统计结果
        /// </summary>
        /// <param name="slide">题目</param>
        /// <param name="slideWidth">课件的宽度</param>
        /// <param name="slideHeight">课件的高度</param>
        public void SetCtrlPosition(EvdeTix.Lesson.Slide slide, double slideWidth, double slideHeight)
        {
            // Slide coordinates are scaled to screen size and then shifted from screen to window
            // coordinates. For example, with a 960-wide slide shown 1920 wide, the ratio is 2, so
            // a Submit Left of 100 becomes 200 + PPTLeft - parentWin.Left.
            double ratioWidth = CVM.PPTWidth / slideWidth;
            double ratioHeight = CVM.PPTHeight / slideHeight;
            double left = 0, top = 0, width = 0, height = 0;
            // Without a Submit shape, the send box keeps a size of 0 by 0 at 0,0.
            if (slide.Problem.Submit != null)
            {
                left = slide.Problem.Submit.Left * ratioWidth + CVM.PPTLeft - parentWin.Left;
                top = slide.Problem.Submit.Top * ratioHeight + CVM.PPTTop - parentWin.Top;
                width = slide.Problem.Submit.Width * ratioWidth;
                height = slide.Problem.Submit.Height * ratioHeight;
            }

            // ProblemSlide is replaced only when the slide ID differs, so repeated calls for the
            // same slide keep the existing object.
            if (ProblemSlide == null || ProblemSlide.SlideID != slide.SlideID)
            {
                ProblemSlide = slide;
            }
            SwitchSendStatus();

            sendViewbox.Width = width;
            sendViewbox.Height = height;
            Canvas.SetLeft(sendViewbox, left);
            Canvas.SetTop(sendViewbox, top);
            SetBtnVisible(true);
            // The countdown box is 40 slide units tall and sits 5 slide units below the slide top,
            // both scaled. Its right edge sits 10 pixels inside the slide's right edge.
            countingViewbox.Height = 40 * ratioHeight;
            double countingTop = CVM.PPTTop - parentWin.Top + 5 * ratioHeight;
            Canvas.SetRight(countingViewbox, 10 + CVM.PPTRight);
            Canvas.SetTop(countingViewbox, countingTop);

            // The countdown timer is started only when time remains and it is not already running.
            if (!SetTimeLimitContent() && !countTimerStarted)
            {
                synCountDownTimer.Change(0, 500);
            }
        }
        /// <summary>
        /// 覆盖的按键显示
        /// </summary>
        public void SetBtnVisible(bool state)
        {
            if (state)
            {
                // Focus is set only when showing; hiding does not move focus anywhere else.
                moocCanvas.Visibility = Visibility.Visible;
                sendViewbox.Visibility = Visibility.Visible;
                sendBtn.Visibility = Visibility.Visible;
                countingViewbox.Visibility = Visibility.Visible;
                moocCanvas.Focus();
            }
            else
            {
                moocCanvas.Visibility = Visibility.Collapsed;
                sendViewbox.Visibility = Visibility.Collapsed;
                sendBtn.Visibility = Visibility.Collapsed;
                countingViewbox.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// 截题发送之后设置问卷截止时间
        /// </summary>
        public void SetProblemTime(bool isSend, DateTime? endTime, DateTime? startTime)
        {
            if (ProblemSlide != null && ProblemSlide.Problem != null)
            {
                // The server's times take over from the local countdown that the send started.
                curTimer?.Stop();
                // The sent flag is written to both the problem and CDVM before SwitchSendStatus
                // runs, so that call sees the new state.
                ProblemSlide.Problem.IsSend = isSend;
                CDVM.IsSend = isSend;
                SwitchSendStatus();
                SCVM.StatusClear();
                if (sendCGrid.Visibility == Visibility.Visible)
                {
                    sendCGrid.Visibility = Visibility.Collapsed;
                }
                // EndTime is always replaced, even with null, while StartTime is kept when none is
                // supplied.
                ProblemSlide.Problem.EndTime = endTime;
                if (startTime != null)
                {
                    ProblemSlide.Problem.StartTime = startTime;
                }
                bool cdfinished = SetTimeLimitContent();
                if (!cdfinished)
                {
                    if (!countTimerStarted)
                    {
                        // The first countdown tick is delayed by 500 ms, unlike the 0 ms start
                        // used elsewhere.
                        synCountDownTimer.Change(500, 500);
                    }
                    if (!CDVM.Ended)
                    {
                        if (columnChartGrid.Visibility == Visibility.Visible)
                        {
                            // Statistics polling starts immediately when the chart is already open
                            // and time remains; after that, ColChartUpdate_Tick re-arms itself.
                            colChartUpdateTimer.Change(0, 3000);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 课件中播放窗口覆盖
        /// </summary>
        /// <param name="btnIndex">第几个cover</param>
        /// <param name="shape">哪个shape</param>
        /// <param name="slideWidth">课件的宽度</param>
        /// <param name="slideHeight">课件的高度</param>
        internal void MOOCPlayBtns_Show(int btnIndex, Shape shape, double slideWidth, double slideHeight)
        {
            // The same slide-to-window scaling as in SetCtrlPosition, applied to a video shape.
            double ratioWidth = CVM.PPTWidth / slideWidth;
            double ratioHeight = CVM.PPTHeight / slideHeight;
            double left = 0, top = 0, width = 0, height = 0;
            left = shape.Left * ratioWidth + CVM.PPTLeft - parentWin.Left;
            top = shape.Top * ratioHeight + CVM.PPTTop - parentWin.Top;
            width = shape.Width * ratioWidth;
            height = shape.Height * ratioHeight;

            Button moocPlayBtn = null;
            // Buttons are reused by index. A new button is appended at the end of the list, so it
            // lands at btnIndex only when btnIndex equals the current count.
            if (MOOCPlayBtns.Count > btnIndex)
            {
                moocPlayBtn = MOOCPlayBtns[btnIndex];
            }
            else
            {
                moocPlayBtn = new Button();
                moocPlayBtn.Style = Resources["PlainBtnStyle"] as Style;
                moocPlayBtn.Background = Rain.Data.ImageUtils.BitmapToImageBrush(RainData.Properties.Resources.VideoBack_Shape);
                moocPlayBtn.Click += new RoutedEventHandler(MOOCPlayBtn_Click);
                moocPlayBtn.Cursor = Cursors.Hand;
                moocCanvas.Children.Add(moocPlayBtn);
                MOOCPlayBtns.Add(moocPlayBtn);
            }
            // Each show rewrites the URL held in Tag, so a reused button follows its new shape.
            moocPlayBtn.Tag = shape.URL;
            moocPlayBtn.Width = width;
            moocPlayBtn.Height = height;
            System.Windows.Controls.Canvas.SetLeft(moocPlayBtn, left);
            System.Windows.Controls.Canvas.SetTop(moocPlayBtn, top);
            // The clip leaves only a centered circle visible. For example, a button 440 wide gets
            // a radius of 50.
            double len = width / 8.8;
            moocPlayBtn.Clip = new EllipseGeometry(new Point(width / 2, height / 2), len, len);
            moocCanvas.Visibility = Visibility.Visible;
            moocPlayBtn.Visibility = Visibility.Visible;
        }
        #endregion
    }
}
