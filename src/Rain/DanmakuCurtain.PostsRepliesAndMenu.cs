/*
 * Drives the curtain's overlay panels: the discussion-post list and post detail, the short-answer
 * reply list and reply detail, the command menu, the timer choices and the slide thumbnail strip.
 * Most Show methods follow one sequence: HideUIExcept on the target grid, point CurList at the
 * list that should take keyboard focus, make the grid visible, activate the parent NTWin, then
 * load data from the lesson's post manager or the problem's SQM and set a selection.
 * HideCurUIElement switches on the visible panel's Name to either close it or step back to its
 * parent view. The post and reply tool lists are rebuilt from their view models after an item is
 * set; in both lists the last entry is the send tool. Showing a post or reply sends a "postshown"
 * or "sproblemshown" message through RainMessager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Windows.Controls.Primitives;



using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Rain.Data;
using EvdeTix;
using EvdeTix.Lesson;
using Rain.Conf;

using System.IO.Ports;
using static EvdeTix.Globals;

namespace Rain
{
    /// <summary>
    /// DanmakuCurtain.xaml 的交互逻辑
    /// </summary>
    public partial class DanmakuCurtain : UserControl, IWin
    {
        /// <summary>
        /// 显示课堂讨论列表
        /// </summary>
        /// <param name="refresh">是否需要沟通服务器刷新列表</param>
        public void ShowPostList(bool refresh = true)
        {
            // Other panels are collapsed first, and CurList names the list that the
            // container-generator handler below focuses once its items exist.
            HideUIExcept(postListGrid);
            CurList = postList;

            // The selection and item count are captured before the list is rebuilt, so the old
            // selection can be carried onto the refreshed list.
            int lastindex = 0;
            int lasttotalcount = postList.Items.Count;

            if (postList.Items.Count > 0)
            {
                // SelectedIndex is -1 when nothing is selected; that case and index 0 both become
                // 0.
                lastindex = postList.SelectedIndex > 0 ? postList.SelectedIndex : 0;
            }

            postListGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);

            // A refresh reloads the list from the post manager and takes its profile flag; without
            // a refresh the user's PPT config flag decides whether poster details show.
            if (refresh)
            {
                ThisAddIn.ActiveLesson.PM.GetPostList();

                SDVM.ShowDetail = ThisAddIn.ActiveLesson.PM.ShowProfile;
            }
            else
                SDVM.ShowDetail = ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile;
            // ItemsSource is set after GetPostList, so Items below reflects the reloaded list.
            postList.ItemsSource = ThisAddIn.ActiveLesson.PM.PostList;

            if (postList.Items.Count > 0)
            {
                // An empty list before the refresh gives no position to carry over, so the first
                // post is selected.
                if (lasttotalcount == 0)
                    postList.SelectedIndex = 0;
                else
                    postList.SelectedIndex = lastindex + postList.Items.Count - lasttotalcount;
                // Only a shrinking list can push the index below zero: selection 0 of 5 items on a
                // list of 3 gives -2, which is clamped to 0.
                postList.SelectedIndex = postList.SelectedIndex > 0 ? postList.SelectedIndex : 0;
                postList.ScrollIntoView(postList.Items[postList.SelectedIndex]);
            }
            else
                pBackBtn.Focus();
        }

        public void PostSend(int lessonid, int postid, bool issend)
        {
            // The detail view is touched only when the post whose send state changed is the one
            // currently shown. The send tool is disabled once the post has been sent.
            if (PVM.ID == postid)
            {
                PVM.SendEnable = !issend;
                postToolItems[postToolItems.Count - 1].IsEnabled = PVM.SendEnable;
            }
            // The post manager records the send state whether or not the post is on screen.
            ThisAddIn.ActiveLesson.PM.PostSend(postid, issend);
        }

        public void SubjQuesReplySend(int lessonid, int spid, bool issend)
        {
            // Replies exist only for a "ShortAnswer" problem on the current problem slide. Its SQM
            // is created on first use from the lesson ID and ProblemID.Value, so ProblemID must
            // have a value.
            if (ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.Type == "ShortAnswer")
            {
                RainProblem problem = ProblemSlide.Problem;
                if (problem.SQM == null)
                {
                    problem.SQM = new SubjQuesManager(ThisAddIn.ActiveLesson.ID, problem.ProblemID.Value);
                } 
                problem.SQM.SubjReplySend(spid, issend);

                // As in PostSend, the send tool changes only when the reply shown in detail is the
                // one that was sent.
                if (SRVM.ID == spid)
                {
                    SRVM.SendEnable = !issend;
                    subjToolItems[subjToolItems.Count - 1].IsEnabled = SRVM.SendEnable;
                }
            }
                
        }

        /// <summary>
        /// 显示课堂讨论
        /// </summary>
        /// <param name="postid"></param>
        /// <param name="showProfile"></param>
        public void ShowPost(int lessonid, int postid, bool showProfile)
        {
            HideUIExcept(postGrid);
            CurList = postToolList;
            // The tool list restarts at its first tool for every post shown.
            postToolList.SelectedIndex = 0;
            postToolList.ScrollIntoView(postToolList.Items[0]);
            SDVM.ShowDetail = showProfile;
            postGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);

            // The list is fetched with the target post ID, and the post is then found by ID. If
            // GetSelectedIndex returns a negative value, the first post is shown instead.
            ThisAddIn.ActiveLesson.PM.GetPostList(postid);
            postList.ItemsSource = ThisAddIn.ActiveLesson.PM.PostList;

            if (ThisAddIn.ActiveLesson.PM.PostList.Count > 0)
            {
                int j = ThisAddIn.ActiveLesson.PM.GetSelectedIndex(postid);
                postList.SelectedIndex = j >= 0 ? j : 0;
                // SetPostTools builds the tools from PVM's ShowPic, HasPic, HasText and
                // SendEnable, so it runs after SetPostItem.
                SetPostItem(postList.SelectedItem as PostInfo);
                SetPostTools();
                postToolList.Focus();
                // The reported ID is read from PM.PostList at the list box's selected index, which
                // relies on postList being bound to that same collection.
                ThisAddIn.RainMessager.Send(new { op = "postshown", lessonid = ThisAddIn.ActiveLesson.ID, postid = ThisAddIn.ActiveLesson.PM.PostList[postList.SelectedIndex].ID, msgid = RainProtocol.NewMsgID() });
            }
        }

        /// <summary>
        /// 显示课堂讨论列表项
        /// </summary>
        /// <param name="index"></param>
        public void ShowPost(int index)
        {
            HideUIExcept(postGrid);
            CurList = postToolList;
            postToolList.SelectedIndex = 0;
            postToolList.ScrollIntoView(postToolList.Items[0]);
            // Reached from the list rather than from a server request, so the user's config flag
            // decides whether profiles show, and the list is not reloaded.
            SDVM.ShowDetail = ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile;
            postGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);

            postList.ItemsSource = ThisAddIn.ActiveLesson.PM.PostList;
            // The index must lie within PM.PostList, because the message below reads the post at
            // that position.
            postList.SelectedIndex = index;
            SetPostItem(postList.SelectedItem as PostInfo);
            SetPostTools();
            postToolList.Focus();

            ThisAddIn.RainMessager.Send(new { op = "postshown", lessonid = ThisAddIn.ActiveLesson.ID, postid = ThisAddIn.ActiveLesson.PM.PostList[postList.SelectedIndex].ID, msgid = RainProtocol.NewMsgID() });
        }

        private void SetPostTools()
        {
            // Any show-picture or show-text toggle inserted by an earlier call is removed first,
            // so repeated calls never stack toggles.
            for (int i = 0; i < pictextDic.Count; i++)
                if (postToolItems.Contains(pictextDic.ElementAt(i).Value))
                    postToolItems.Remove(pictextDic.ElementAt(i).Value);

            for (int i = 0; i < postToolItems.Count; i++)
            {
                // Rotation applies only to the picture view, so it is disabled while text is
                // showing. Every other tool is re-enabled here.
                if (PVM.ShowPic == false && postToolItems[i].TKey == "toolrotate")
                    postToolItems[i].IsEnabled = false;
                else
                    postToolItems[i].IsEnabled = true;
            }

            // The toggle is offered only when the post has both a picture and text. It is inserted
            // at position 2 and switches to the view not currently shown: while the picture shows,
            // the "toolshowtext" entry is added.
            if (PVM.HasPic && PVM.HasText)
            {
                if (PVM.ShowPic)
                {
                    postToolItems.Insert(2, pictextDic["toolshowtext"]);
                }
                else
                {
                    postToolItems.Insert(2, pictextDic["toolshowpic"]);
                }
            }
            // An insert at position 2 leaves the send tool as the last entry. It stays enabled
            // only while the post has not been sent.
            postToolItems[postToolItems.Count - 1].IsEnabled = PVM.SendEnable;
            SetPostPNStatus();
        }

        private void SetSubjTools()
        {
            // This mirrors SetPostTools for the reply detail, reading SRVM instead of PVM and
            // ending with SetSubjPNStatus.
            for (int i = 0; i < pictextDic.Count; i++)
                if (subjToolItems.Contains(pictextDic.ElementAt(i).Value))
                    subjToolItems.Remove(pictextDic.ElementAt(i).Value);

            for (int i = 0; i < subjToolItems.Count; i++)
            {
                if (SRVM.ShowPic == false && subjToolItems[i].TKey == "toolrotate")
                    subjToolItems[i].IsEnabled = false;
                else
                    subjToolItems[i].IsEnabled = true;
            }

            if (SRVM.HasPic && SRVM.HasText)
            {
                if (SRVM.ShowPic)
                {
                    subjToolItems.Insert(2, pictextDic["toolshowtext"]);
                }
                else
                {
                    subjToolItems.Insert(2, pictextDic["toolshowpic"]);
                }
            }
            subjToolItems[subjToolItems.Count - 1].IsEnabled = SRVM.SendEnable;
            SetSubjPNStatus();
        }

        public void QuizCollected()
        {
            // Marks the quiz as collected, clears the send-confirmation status and hides the
            // confirmation panel.
            PRVM.IsCollected = true;
            SCVM.StatusClear();
            sendCGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 显示主观题回复详情
        /// </summary>
        public void ShowSubjQuesReply(int lessonid, int spid, int msgid,bool showProfile)
        {
            HideUIExcept(subjQuesReplyGrid);
            CurList = subjToolList;
            // The tool list is bound here rather than when the panel is first shown, so it is in
            // place before the first tool is selected.
            subjToolList.ItemsSource = subjToolItems;
            subjToolList.SelectedIndex = 0;
            subjToolList.ScrollIntoView(subjToolList.Items[0]);
            SDVM.ShowDetail = showProfile;
            subjQuesReplyGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);
            if (ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.Type == "ShortAnswer")
            {
                RainProblem problem = ProblemSlide.Problem;
                if (problem.SQM == null)
                {
                    problem.SQM = new SubjQuesManager(ThisAddIn.ActiveLesson.ID, problem.ProblemID.Value);
                }
                // The reply is fetched by spid and bound to replyGrid before the list is loaded.
                // replyGrid.DataContext later tells the back path which reply to reselect.
                problem.SQM.GetReplyInfo(spid);
                replyGrid.DataContext = problem.SQM.ReplyItem;
                // The full reply list is loaded alongside the single reply. SetSubjTools ends with
                // SetSubjPNStatus, which runs after this load.
                problem.SQM.GetReplyList();
                subjReList.ItemsSource = problem.SQM.ReplyList;
                SetReplyItem(problem.SQM.ReplyItem);

                SetSubjTools();

                subjToolList.SelectedIndex = 0;
                subjToolList.ScrollIntoView(subjToolList.Items[0]);

                // The msgid received from the caller is echoed, unlike the list-driven overload
                // below, which creates a new one.
                ThisAddIn.RainMessager.Send(new { op = "sproblemshown", lessonid = lessonid, spid = spid, msgid = msgid });
            }
            // Focus moves to the tool list even when the slide holds no short-answer problem.
            subjToolList.Focus();
        }

        /// <summary>
        /// 显示主观题回复详情列表项
        /// </summary>
        public void ShowSubjQuesReply()
        {
            HideUIExcept(subjQuesReplyGrid);
            CurList = subjToolList;
            subjToolList.ItemsSource = subjToolItems;
            subjToolList.SelectedIndex = 0;
            SDVM.ShowDetail = ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile;
            subjQuesReplyGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);

            if (ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.Type == "ShortAnswer")
            {

                RainProblem problem = ProblemSlide.Problem;
                if (problem.SQM == null)
                {
                    problem.SQM = new SubjQuesManager(ThisAddIn.ActiveLesson.ID, problem.ProblemID.Value);
                }
                // The reply comes from the list's current selection. With no selection the panel
                // opens but no item is set and no message is sent.
                SubjQuesReplyInfo item = subjReList.SelectedItem as SubjQuesReplyInfo;
                if (item != null)
                {
                    SetReplyItem(item);

                    SetSubjTools();

                    subjToolList.SelectedIndex = 0;
                    // DataContext is set to the shown reply so that stepping back through
                    // HideCurUIElement can reselect it by ID.
                    replyGrid.DataContext = item;
                    ThisAddIn.RainMessager.Send(new { op = "sproblemshown", lessonid = ThisAddIn.ActiveLesson.ID, spid = item.ID, msgid = RainProtocol.NewMsgID() });
                }
            }
            subjToolList.Focus();
        }

        // <summary>
        /// 显示回复列表
        /// </summary>
        public void ShowReplyList(int spid = -1)
        {
            // Navigation buttons stay hidden until the list is known to have items.
            CVM.NavigateBtnVisible = false;
            HideUIExcept(subjReListGrid);

            int lastindex = 0;
            if (subjReList.Items.Count > 0)
            {
                // This saved index survives only when a spid is given but not found in the list. A
                // found spid replaces it, and spid -1 resets it to 0.
                lastindex = subjReList.SelectedIndex > 0 ? subjReList.SelectedIndex : 0;
            }
            CurList = subjReList;
            subjReListGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);
            if (ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.Type == "ShortAnswer")
            {
                RainProblem problem = ProblemSlide.Problem;
                if (problem.SQM == null)
                    problem.SQM = new SubjQuesManager(ThisAddIn.ActiveLesson.ID, problem.ProblemID.Value);
                // Details are hidden while the list loads, then set from the manager's profile
                // flag.
                SDVM.ShowDetail = false;
                subjReList.ItemsSource = problem.SQM.ReplyList;
                problem.SQM.GetReplyList();
                SDVM.ShowDetail = problem.SQM.ShowProfile;
            }
            if (subjReList.Items.Count > 0)
            {
                // A linear search by reply ID lets the back path return to the reply just viewed.
                if (spid != -1)
                {
                    for (int i = 0; i < subjReList.Items.Count; i++)
                    {
                        if ((subjReList.Items[i] as SubjQuesReplyInfo).ID == spid)
                        {
                            lastindex = i;
                            break;
                        }
                    }
                }
                else
                    lastindex = 0;
                subjReList.SelectedIndex = lastindex;
                subjReList.ScrollIntoView(subjReList.Items[subjReList.SelectedIndex]);
                // On-screen navigation buttons are shown only when no Rain USB device is
                // connected.
                if (!((NTWin)parentWin).HasRainUSBDevice)
                {
                    CVM.NavigateBtnVisible = true;
                }
            }
        }

        /// <summary>
        /// 隐藏回复列表
        /// </summary>
        public void HideReplyList(bool activateSlideShow)
        {
            // Hiding is done only if the list is visible. The slide-show window is reactivated
            // when requested and no other panel is visible.
            if (subjReListGrid.Visibility == Visibility.Visible)
            {
                subjReListGrid.Visibility = Visibility.Collapsed;
                if (activateSlideShow)
                    ResetPointerType();
            }
        }

        private void SetReplyItem(SubjQuesReplyInfo item)
        {
            SRVM.SetModel(item);
            // The text margins are scaled from a 1366×768 layout; for example, a WidthScale of
            // 1920 gives a left margin of about 60 × 1920 / 1366 ≈ 84.
            subjTxtVb.Margin = new Thickness(60 * CVM.WidthScale / 1366, 120 * CVM.HeightScale / 768, 146 * CVM.WidthScale / 1366, 88 * CVM.HeightScale / 768);
        }

        public void HideCurUIElement(ref bool handled, bool back = false)
        {
            // An open send confirmation is closed on its own. This returns without setting handled
            // and without the device update at the end.
            if (sendCGrid.Visibility == Visibility.Visible)
            {
                sendCGrid.Visibility = Visibility.Collapsed;
                return;
            }
            if (VisibleElement != null)
            {
                // Each panel name maps to a pair of actions. With back set, the panel closes and
                // its parent view is shown, usually the menu. Without it, the panel closes
                // completely.
                switch ((VisibleElement as FrameworkElement).Name)
                {
                    case "menuGrid":
                        HideMenu(true);
                        handled = true;

                        break;
                    case "callGrid":
                        if (back)
                        {
                            HideRollCall(true, false);
                            ShowMenu();
                        }
                        else
                        {
                            HideRollCall(true, true);
                        }
                        handled = true;

                        break;
                    case "postGrid":
                        if (back)
                        {
                            HidePost(true, false);
                            ShowPostList(false);
                        }
                        else
                        {
                            HidePost(true, true);
                        }
                        handled = true;

                        break;
                    case "danmuGrid":

                        if (back)
                        {
                            HideDanmu(true, false);
                            ShowDanmuList(DVM.ID);
                        }
                        else
                        {
                            HideDanmu(true, true);
                        }
                        handled = true;

                        break;
                    case "slidesGrid":
                        HideThumbnail(true);
                        handled = true;

                        break;
                    case "danmuListGrid":
                        if (back)
                        {
                            HideDanmuList(false);
                            ShowMenu();
                        }
                        else
                        {
                            HideDanmuList(true);
                        }
                        handled = true;

                        break;
                    case "postListGrid":
                        if (back)
                        {
                            HidePostList(false);
                            ShowMenu();
                        }
                        else
                        {
                            HidePostList(true);
                        }
                        handled = true;

                        break;
                    case "paperGrid":
                        // At folder level 0, back leaves the paper list for the menu. Deeper in
                        // the tree, back moves up to the folder given by UpperID.
                        if (QVM.FolderLevel == 0)
                        {
                            if (back)
                            {
                                HidePaperList(false);
                                ShowMenu();
                            }
                            else
                            {
                                HidePaperList(true);
                            }
                        }
                        else if (back)
                        {
                            BackPaperDirectory(QVM.UpperID);
                        }
                        else
                        {
                            HidePaperList(true);
                        }
                        handled = true;

                        break;
                    case "problemGrid":
                        if (back)
                        {
                            HideProblemGrid(false);
                            ShowMenu();
                        }
                        else
                        {
                            HideProblemGrid(true);
                        }
                        handled = true;

                        break;
                    case "columnChartGrid":
                        if (back)
                        {
                            HideColumnChart(true,false);
                            ShowMenu();
                        }
                        else
                        {
                            HideColumnChart(true,true);
                        }
                        handled = true;
                        break;
                    case "pieChartGrid":
                        // Back from the pie chart reopens paperGrid directly, with the same steps
                        // the Show methods use, rather than through a Show method.
                        if (back)
                        {
                            HidePieChart(true,false);
                            HideUIExcept(paperGrid);
                            CurList = paperList;
                            paperGrid.Visibility = Visibility.Visible;
                            ThisAddIn.NTWinActivate(true);
                        }
                        else
                        {
                            HidePieChart(true,true);
                        }
                        handled = true;
                        break;
                    case "subjReListGrid":
                        if (back)
                        {
                            HideReplyList(false);
                            ShowMenu();
                        }
                        else
                        {
                            HideReplyList(true);
                        }
                        handled = true;
                        break;
                    case "subjQuesReplyGrid":
                        if (back)
                        {
                            HideSubjQuesReply(true, false);
                            // This reads the reply that ShowSubjQuesReply stored in
                            // replyGrid.DataContext, so the reply list reopens on that reply.
                            SubjQuesReplyInfo item = replyGrid.DataContext as SubjQuesReplyInfo;
                            ShowReplyList(item.ID);
                        }
                        else
                        {
                            HideSubjQuesReply(true);
                        }
                        handled = true;
                        break;
                  


                }

                // A panel name not listed above leaves handled false and skips the device update.
                if (handled && !back)
                {//（如果有返回，思考题批阅界面在接下来就会显示，所以不需更新）当应用程序窗口隐藏时，需要根据设备插入情况更新底部滑块
                    (parentWin as NTWin).DoRainUSBDeviceChanged(false);
                }
            }
        }

        /// <summary>
        /// 隐藏客户端显示的所有问题/主观题
        /// </summary>
        public void HideAll(bool wsSend)
        {
            #region  正常模式
            // Each panel is hidden without reactivating the slide show on its own, so the
            // slide-show window is activated only once, below.
            HideRollCall(false, false);
            HidePost(false, false);
            HideDanmu(false, false);
            HideSubjQuesReply(false, false);
            HideThumbnail(false);
            HideColumnChart(false, false);
            HidePieChart(false, false);
            HidePostList(false);
            HideDanmuList(false);
            HidePaperList(false);
            HideReplyList(false);
            HideProblemGrid(false);
            HideMenu(false);
            #endregion
            ThisAddIn.log("HideAll activate slide window");
            ActiveSlideShowWnd();
            // When requested, the server is told that every mask is closed, using the "all"
            // target.
            if (wsSend)
                RainProtocol.WSSend_ClosedMask(ThisAddIn.ActiveLesson.ID, RainProtocol.NewMsgID(), "all");


        }

        public void HideProblemCanvas()
        {
            // Collapses the problem canvas and both its send and counting viewboxes.
            moocCanvas.Visibility = Visibility.Collapsed;
            sendViewbox.Visibility = Visibility.Collapsed;
            countingViewbox.Visibility = Visibility.Collapsed;
        }

        private void ResetPointerType()
        {
            // Focus returns to the slide-show window only when no overlay panel is visible, so an
            // open panel keeps input.
            if (VisibleElement == null || VisibleElement.Visibility != Visibility.Visible)
            {
                ThisAddIn.SlideShowWndActivate((parentWin as NTWin).SlideShowWndHandle);
            }
        }

        internal void ActiveSlideShowWnd()
        {
            // This has the same test as ResetPointerType: the slide-show window is activated only
            // if no overlay panel is visible.
            if (VisibleElement == null || VisibleElement.Visibility != Visibility.Visible)
            {
                ThisAddIn.SlideShowWndActivate((parentWin as NTWin).SlideShowWndHandle);
            }
        }

        #region 课堂管理

        private void ShowStartRolling_Click(object sender, RoutedEventArgs e)
        {
            ShowRollCallStart(ThisAddIn.ActiveLesson.ID, RainProtocol.NewMsgID());
        }

        // 获取课堂管理相应的状态码

        public int GetStatusCode(string type)
        {
            // Only "call" is recognized; any other type returns -1.
            int code = -1;

            if (type == "call")
            {
                // The result is -1 when the roll-call grid is collapsed, or visible with neither
                // sub-panel showing. It is 0 at the ready panel, 1 while rolling with rollBtn
                // checked, and 2 while rolling with it unchecked.
                if (callGrid.Visibility == System.Windows.Visibility.Collapsed)
                {
                    code = -1;
                }
                else if (ReadyPanel.Visibility == Visibility.Visible)
                {
                    code = 0;
                }
                else if (RollingGrid.Visibility == Visibility.Visible)
                {
                    if (this.rollBtn.IsChecked == true)
                        code = 1;
                    else
                        code = 2;
                }

            }

            return code;
        }

        #endregion

        #region 课堂弹幕

        public void ClearDanmu()
        {
            // Clears the danmu elements drawn on the curtain, plus any queued on dm if it exists.
            curtain.Children.Clear();
            if (dm != null)
            {
                dm.ClearInLine();
            }
        }

        #endregion

        #region MenuList

        public void ShowMenu()
        {
            HideUIExcept(menuGrid);
            CurList = menuList;
            menuGrid.Visibility = Visibility.Visible;
            // With no selection yet, the first menu entry is selected so ScrollIntoView has a
            // valid index.
            if (menuList.SelectedIndex < 0)
                menuList.SelectedIndex = 0;
            menuList.ScrollIntoView(menuList.Items[menuList.SelectedIndex]);
            ThisAddIn.log("ShowMenu activate parent window");
            ThisAddIn.NTWinActivate(true);
            // The unread count is capped at 99 for the badge, so 150 unread posts show as 99.
            int unreadnum = ThisAddIn.ActiveLesson.PM.GetUnreadPostNum();
            if (unreadnum > 99)
                unreadnum = 99;
            // The badge is tied to position: it always goes on the third item from the end of
            // menuItems.
            menuItems[menuItems.Count - 3].UnreadNum = unreadnum;
        }

        private void CurItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            // Containers exist only after generation completes, so focusing is deferred to Input
            // priority. By then ContainerFromIndex can return the selected item's container.
            if (CurList != null && VisibleElement != null && CurList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated && CurList.SelectedIndex >= 0)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(DelayedAction));
            }
        }

        private void DelayedAction()
        {
            // The conditions are checked again because the panel or list may change before the
            // deferred call runs.
            if (CurList != null && VisibleElement != null && CurList.SelectedIndex >= 0)
            {
                ListBoxItem item = CurList.ItemContainerGenerator.ContainerFromIndex(CurList.SelectedIndex) as ListBoxItem;
                FocusManager.SetFocusedElement(VisibleElement, item);
                CurList.Focus();
            }
        }

        public void ShowTimerOptions()
        {
            if (ProblemSlide == null || ProblemSlide.Problem == null)
                return;
            // Short-answer problems get their own set of timer choices; every other type uses
            // probTimers.
            if (ProblemSlide.Problem.Type == "ShortAnswer")
            {
                timerList.ItemsSource = sProbTimers;
            }
            else
            {
                timerList.ItemsSource = probTimers;
            }
            HideUIExcept(problemGrid);
            CurList = timerList;

            timerList.SelectedIndex = 0;
            timerList.ScrollIntoView(timerList.Items[timerList.SelectedIndex]);
            problemGrid.Visibility = Visibility.Visible;
            ThisAddIn.NTWinActivate(true);
        }

        #endregion 课堂管理

        #region ThumbnailSlider

        public void ShowThumbnail()
        {
            // The slide collection is rebuilt from the active presentation on every call.
            slides.Clear();
            for (int i = 0; i < ThisAddIn.ActivePres.Slides.Count; i++)
            {
                slides.Add(ThisAddIn.ActivePres.Slides[i]);
            }
            slideList.ItemsSource = slides;

            CurList = slideList;
            slidesGrid.Visibility = Visibility.Visible;
            AnimateSlideIn();
            ThisAddIn.NTWinActivate(true);
            // CurrentSlideIndex counts from 1 and the list from 0, so slide 3 selects index 2. The
            // index is set after AnimateSlideIn starts but before its Completed handler scrolls to
            // it.
            slideList.SelectedIndex = ThisAddIn.CurrentSlideIndex - 1;
            // The doubts timer is restarted with a due time of 0 and a period of 3000 ms.
            doubtsUpdateTimer.Change(0, 3000);
        }




        #endregion

        public void SetParent(Window win)
        {
            // The window must be an NTWin. Each call adds one more subscription to its
            // device-change event.
            parentWin = win;
            (parentWin as NTWin).RainUSBDeviceChanged += DanmakuCurtain_RainUSBDeviceChanged;
        }

        void DanmakuCurtain_RainUSBDeviceChanged(object sender, EventArgs e)
        {
            // The notice bar tracks whether a Rain USB device is present, and focus is then
            // reapplied.
            CVM.NoticeBarVisible = (parentWin as NTWin).HasRainUSBDevice;
            SetFocus();
        }

        private void menuItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Viewbox vb = (sender as Grid).Parent as Viewbox;
            // Only an entry whose Viewbox is scaled up past 1 runs its command, so a click on any
            // other entry does nothing here. The menu is collapsed before the command runs.
            if ((vb.LayoutTransform as ScaleTransform).ScaleX > 1)
            {
                selectedMenu = menuList.SelectedItem as MenuItem;
                if (selectedMenu != null)
                {
                    menuGrid.Visibility = Visibility.Collapsed;
                    ExeMenuCommand(selectedMenu);
                }
            }
        }

        public void DanmuSwitch(bool danmuOn)
        {
            // The menu entry carrying the requested command is swapped with the spare held in
            // danmuSwitch, so the menu then offers the opposite command.
            string key = "danmuoff";
            if (danmuOn)
                key = "danmuon";

            for (int i = 0; i < menuItems.Count; i++)
            {
                if (menuItems[i].Command == key)
                {
                    DanmuSwitch(menuItems[i]);
                    break;
                }
            }

            // The danmu button always offers the opposite action: while danmu is on, it shows the
            // turn-off text and image.
            if (danmuOn)
            {
                DanmuBtn.Text = RainData.Properties.Resources.offdanmu;
                DanmuBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.offdmu);
            }
            else
            {
                DanmuBtn.Text = RainData.Properties.Resources.ondanmu;
                DanmuBtn.Image = ImageUtils.BitmapToImageSource(RainData.Properties.Resources.ondmu);
            }
        }

        private void DanmuSwitch(MenuItem item)
        {
            // The item's three values are saved before SetSwitch overwrites them, then handed to
            // danmuSwitch. The menu and the spare thus always hold the two opposite commands.
            string key = item.TKey;
            string val = item.PKey;
            string command = item.Command;

            item.SetSwitch(danmuSwitch.TKey, danmuSwitch.PKey, danmuSwitch.Command);
            danmuSwitch.SetSwitch(key, val, command);
        }

        private void ToolItemSwitch(ToolItem itemA, ToolItem itemB)
        {
            // Only TKey and PKey are exchanged; IsEnabled and the other state stay with each item.
            string key = itemA.TKey;
            string val = itemA.PKey;

            itemA.TKey = itemB.TKey;
            itemA.PKey = itemB.PKey;

            itemB.TKey = key;
            itemB.PKey = val;
        }

        private void ExeMenuCommand(MenuItem item)
        {
            string key = item.Command;
            switch (key)
            {
                case "sendproblem":
                    ShowTimerOptions();
                    break;
                case "showprobresult":
                    if (ProblemSlide != null && ProblemSlide.Problem != null)
                    {
                        // Problems with countable answers show a column chart, using the user's
                        // setting on whether to reveal answers. Other problems open the reply
                        // list.
                        if (ProblemSlide.Problem.HasCountableAnswers == true)
                            {   //非打字题
                                ShowColumnChart((int)ProblemSlide.Problem.ProblemID,
                                ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer);
                            }
                        else
                        {    //问答题，打字题
                            ShowReplyList();

                            // ShowReplyList with no spid already selects index 0. This repeats it
                            // and scrolls to the top.
                            if (subjReList.Items.Count > 0)
                            {
                                subjReList.SelectedIndex = 0;
                                subjReList.ScrollIntoView(subjReList.Items[0]);
                            }
                        }
                    }
                    break;
                case "limitprolong":
                    ShowTimerOptions();
                    break;
                case "endproblem":
                    if (ProblemSlide != null && ProblemSlide.Problem != null)
                    {
                        EndProblemNow((int)ProblemSlide.Problem.ProblemID);
                    }
                    break;
                case "showqrcode":
                    // 99 is neither size (1 or 2): the pad is only brought up, at the size it has.
                    ThisAddIn.ShowQRCode(99);
                    break;
                case "showpaper":
                    ShowPaperList();
                    break;
                case "danmuon":
                    ThisAddIn.TurnOnDanmu(true);
                    DanmuSwitch(item);
                    break;
                case "danmuoff":
                    ThisAddIn.TurnOnDanmu(false);
                    DanmuSwitch(item);
                    break;
                case "showdanmu":
                    ShowDanmuList(-1);
                    if (danmuList.Items.Count > 0)
                    {
                        danmuList.SelectedIndex = 0;
                        danmuList.ScrollIntoView(danmuList.Items[0]);
                    }
                    break;
                case "showpost":
                    ShowPostList();
                    if (postList.Items.Count > 0)
                    {
                        postList.SelectedIndex = 0;
                        postList.ScrollIntoView(postList.Items[0]);
                    }
                    break;
                case "showthumb":
                    // ShowThumbnail does not call HideUIExcept, so the menu is hidden here first.
                    HideMenu(false);
                    ShowThumbnail();
                    break;
                case "rollingcall":
                    // The roll-call ready view receives the current number of participants.
                    ShowRollCallReady(ThisAddIn.Participations.Count);
                    break;
                case "endshow":
                    // Any exception from ending the slide show is discarded, so the menu command
                    // cannot throw.
                    try { ThisAddIn.SlideShowWnd_EndShow(); }
                    catch { }
                    break;
            }
        }

        private void HideParent(object sender, RoutedEventArgs e)
        {
            (parentWin as NTWin).DoRainUSBDeviceChanged(false); //当应用程序窗口隐藏时，需要根据设备插入情况更新底部滑块
            ((((sender as Button).Parent as StackPanel).Parent as Viewbox).Parent as UIElement).Visibility = Visibility.Collapsed;
            ThisAddIn.log("HideParent activate slide window");
            ActiveSlideShowWnd();
        }

        private void DanmuItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // An item acts only when its Tag is the boolean true and the list has a selection.
            if ((bool?)(sender as Grid).Tag == true)
                if (danmuList.SelectedItem != null)
                {
                    DanmuItemClick();
                }
        }

        void DanmuItemClick()
        {
            // Each danmu list entry pairs an integer key with its text. Both are passed on along
            // with a new message ID after the list is hidden.
            KeyValuePair<int, string> item = (KeyValuePair<int, string>)danmuList.SelectedItem;
            danmuListGrid.Visibility = Visibility.Collapsed;
            ShowDanmuStill(ThisAddIn.ActiveLesson.ID, item.Key, item.Value, RainProtocol.NewMsgID());
        }

        private void HideParentWithAnimation(object sender, RoutedEventArgs e)
        {
            AnimateSlideOut();
        }

        public void AnimateSlideIn()
        {
            // The thumbnail strip's X scale grows from 0 to 1 over 0.2 s with a cubic ease-out.
            // FillBehavior.Stop returns the scale to its base value when the animation ends.
            CubicEase scaleEasing = new System.Windows.Media.Animation.CubicEase() { EasingMode = EasingMode.EaseOut };
            DoubleAnimation slideAn = new DoubleAnimation() { From = 0, To = 1, Duration = TimeSpan.FromSeconds(0.2), FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop, EasingFunction = scaleEasing };
            slideAn.Completed += (s, a) =>
                {
                    // Scrolling waits for the animation to finish, by which time ShowThumbnail has
                    // set the selected index.
                    slideList.ScrollIntoView(slideList.Items[slideList.SelectedIndex]);
                };
            slideScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, slideAn);
        }
    }
}
