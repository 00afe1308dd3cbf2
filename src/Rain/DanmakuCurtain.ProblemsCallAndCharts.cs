/*
 * Runs the teacher-side overlay actions for a slide show: it plays linked videos, sends problems
 * and counts down their time limits, shows and closes result charts, runs roll call, and opens
 * danmu and paper lists. Show methods usually hide other overlays through HideUIExcept, record the
 * open grid in VisibleElement and CurList, activate the window, and start a System.Threading timer
 * that polls for data. Hide methods collapse their grid, restore the pointer only if it was open,
 * and can tell the server over the websocket that the overlay closed. Network calls either run on
 * a worker thread or block the caller, and their results are applied through Dispatcher.Invoke.
 * ProblemSlide.Problem and the CDVM, SCVM and SAVM view models are the shared state that every
 * problem step reads and updates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Rain
{
	public partial class DanmakuCurtain : UserControl, IWin
	{
		private void MOOCPlayBtn_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as FrameworkElement; var url = btn.Tag as string;
			if (url.StartsWith("rain://xtvideo/id/"))
			{
				url = url.Substring(18);
				int id = 0;
				if (int.TryParse(url, out id))
				{
					// The lookup runs on the calling thread. Each failure stage (no connection,
					// empty reply, no matching video, a parse exception) sets errorMsg, which is
					// shown once below.
					var ret = EvdeTix.Utils.GetJSON($"/api/XTVideoInfo?id={id}", 10000);
					string errorMsg = null;
					if (ret.OK)
					{
						string resp = ret.Response;
						if (!string.IsNullOrEmpty(resp))
						{
							try
							{
								Video.MOOCVideo mvd = Newtonsoft.Json.JsonConvert.DeserializeObject<Video.MOOCVideo>(resp);
								// The reply is accepted only if it echoes the requested id and
								// carries a URL.
								if (mvd.ID == id && !string.IsNullOrEmpty(mvd.URL))
								{
									EvdeTix.Globals.ThisAddIn.Dispatcher.Invoke((Action)(() =>
						  {
							  try
							  {
								  // The button's canvas corners are turned into screen pixels so
								  // the player opens over the button. For example, corners mapped
								  // to (100,50) and (420,230) give a 320×180 rectangle at
								  // (100,50).
								  var vp1 = parentWin.PointToScreen(new Point(Canvas.GetLeft(btn), Canvas.GetTop(btn)));
								  var vp2 = parentWin.PointToScreen(new Point(Canvas.GetLeft(btn) + btn.Width, Canvas.GetTop(btn) + btn.Height));

								  EvdeTix.Globals.ThisAddIn.ShowMediaPlayer(
								  mvd,
									new System.Drawing.Rectangle((int)vp1.X, (int)vp1.Y, (int)(vp2.X - vp1.X), (int)(vp2.Y - vp1.Y)));
							  }
							  catch { }
							  return;
						  }), null);
								}
								else { errorMsg = "未找到视频"; }
							}
							catch (Exception ex) { errorMsg = ex.ToString(); }
						}
						else { errorMsg = "未得到结果"; }
					}
					else { errorMsg = "连接失败"; }
					if (!string.IsNullOrEmpty(errorMsg))
					{
						EvdeTix.Globals.ThisAddIn.Dispatcher.Invoke((Action)(() =>
					   {
						   System.Windows.Forms.MessageBoxManager.Show_InvokeRequired(errorMsg, RainData.Properties.Resources.String_GENERAL_ERROR, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand, System.Windows.Forms.MessageBoxDefaultButton.Button1);
						   return;
					   }), null);
					}
				}
			}
		}
		internal void DoControlAction(string tag)
		{
			foreach (FrameworkElement c in moocCanvas.Children)
			{
				// Only the first child whose Tag equals the given string is clicked, and it is
				// clicked as if the user pressed it. Matching uses string equality, so a null tag
				// matches a child whose Tag is null or is not a string.
				if (string.Equals(c.Tag as string, tag)) { MOOCPlayBtn_Click(c, new RoutedEventArgs()); break; }
			}
		}

		internal void MOOCPlayBtns_HideAll()
		{
			try
			{
				if (MOOCPlayBtns != null && MOOCPlayBtns.Count > 0)
				{
					// Each button is handled in its own try, so one failing button does not stop
					// the rest from being collapsed.
					for (int i = 0; i < MOOCPlayBtns.Count; i++)
					{
						try
						{
							if (MOOCPlayBtns[i].Visibility == Visibility.Visible)
							{
								MOOCPlayBtns[i].Visibility = Visibility.Collapsed;
							}
						}
						catch { }
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// A menu may open only while no overlay grid is recorded as visible.
		/// </summary>
		internal bool CanMenuActive { get { return VisibleElement == null; } }

		// The problem and end time whose "time up" box was shown: one box per problem end.
		private Tuple<EvdeTix.Lesson.RainProblem, DateTime> timeUpShown;

		/// <summary>
		/// Returns true only when the current problem has an end time that has passed. With no
		/// problem, it returns false and leaves CDVM untouched.
		/// </summary>
		internal bool SetTimeLimitContent()
		{
			bool ended = false;
			if (ProblemSlide != null && ProblemSlide.Problem != null)
			{
				if (ProblemSlide.Problem.EndTime.HasValue)
				{
					CDVM.HasLimit = true;
					// With the end 8 seconds away, the countdown shows that time and AlmostEnd
					// turns on; AlmostEnd stays off while more than 10 seconds remain.
					var dt = ProblemSlide.Problem.EndTime.Value - DateTime.UtcNow;
					if (dt.TotalMilliseconds > 0)
					{
						CDVM.Ended = ended = false;
						CDVM.CDTime = GetFormatTimeString(dt);
						if (dt.TotalSeconds <= 10) { CDVM.AlmostEnd = true; }
						else { CDVM.AlmostEnd = false; }
					}
					else
					{
						// The timers, the chart's polling and a revisit all come here; only the first
						// to see this end queues the box, and none of them waits on it.
						var end = Tuple.Create(ProblemSlide.Problem, ProblemSlide.Problem.EndTime.Value);
						// Exchange stores this end and returns the previous one. Tuple equality
						// compares both items, so a later end time set by an extension counts as a
						// new end and can queue its own box.
						if (!end.Equals(Interlocked.Exchange(ref timeUpShown, end)))
						{
							Dispatcher.BeginInvoke(new Action(() =>
							{
								System.Windows.Forms.MessageBoxManager.Show_InvokeRequired(LHO.GetMsgLableValue("timeup", true), ResourcesManager.CurResourcesManager.GetValueByKeyFromStaticResource("NOTIFICATION"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);

							}));
						}
						CDVM.Ended = ended = true;
					}
				}
				else if (ProblemSlide.Problem.StartTime.HasValue)
				{
					CDVM.HasLimit = false;
					CDVM.AlmostEnd = false;
					CDVM.Ended = false;
					// Without an end time but with a start time, the counter counts up from the
					// start and no limit is shown.
					var dt = DateTime.UtcNow - ProblemSlide.Problem.StartTime.Value;
					if (dt.TotalMilliseconds > 0) { CDVM.CDTime = GetFormatTimeString(dt); }
				}
			}
			return ended;
		}

		internal void Send()
		{
			// An unsent problem first offers the time-limit choices. A sent problem opens its
			// results view by type, and a sent problem of any other type does nothing.
			if (ProblemSlide != null && ProblemSlide.Problem != null)
			{
				if (!ProblemSlide.Problem.IsSend)
				{
					ShowTimerOptions();
				}
				else if (ProblemSlide.Problem.Type == "MultipleChoice" ||
					ProblemSlide.Problem.Type == "MultipleChoiceMA" ||
					ProblemSlide.Problem.Type == "Polling" ||
					ProblemSlide.Problem.Type == "AnonymousPolling" ||
					ProblemSlide.Problem.Type == "FillBlank")
				{
					ShowColumnChart(ProblemSlide.Problem.ProblemID.Value, EvdeTix.Globals.ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer);
				}
				else if (ProblemSlide.Problem.Type == "ShortAnswer")
				{
					// Short answers open the reply list at its first reply, if there is one.
					ShowReplyList(-1);
					if (subjReList.Items.Count > 0)
					{
						subjReList.SelectedIndex = 0;
						subjReList.ScrollIntoView(subjReList.Items[0]);
					}
				}
			}
		}

		private void sendBtn_Click(object sender, RoutedEventArgs e)
		{
			// True becomes false and the sending state (null) becomes true; false is left
			// unchanged.
			if (sendBtn.IsChecked == true) { sendBtn.IsChecked = false; }
			else if (sendBtn.IsChecked == null) { sendBtn.IsChecked = true; }

			((NTWin)this.parentWin).DoRainUSBDeviceChanged(false);

			// The USB-device hook on the parent window runs before Send, and the parent must be an
			// NTWin for the cast to succeed.
			Send();
		}

		private void closeDanmuStillBtn_Click(object sender, RoutedEventArgs e) { HideDanmu(true, true); }
		private void closePostBtn_Click(object sender, RoutedEventArgs e) { HidePost(true, true); }
		private void closePaperlistBtn_Click(object sender, RoutedEventArgs e) { HidePaperList(true); }
		private void closeReplyBtn_Click(object sender, RoutedEventArgs e) { HideSubjQuesReply(true, true); }
		private void closePieChart_Click(object sender, RoutedEventArgs e) { HidePieChart(true, true); }

		private void closeColumnChart_Click(object sender, RoutedEventArgs e) { HideColumnChart(true, true); }


		#region sendGrid


		/// <summary>
		/// Shows the sending status and cancel button, then posts the unlock on a worker thread so
		/// the UI stays responsive. The outcome is applied on the UI thread, and SwitchSendStatus
		/// there re-enables the send button in every branch except the one that swallows an
		/// exception.
		/// </summary>
		private void SendProblem(int limit)
		{
			SCVM.StatusClear();
			SCVM.SendingText = LHO.GetMsgLableValue("sending", true);
			SCVM.SendingTip = LHO.GetMsgLableValue("sendsuccesstip1", true);
			SCVM.SendingVisible = true;
			ShowConfirm(); cancelBtn.Focus();

			sendThread = new Thread(() =>
			{
				Rain.Data.CallRet sendRet = null;
				try
				{
					var ru = EvdeTix.Globals.ThisAddIn.ActiveUser;
					// The 100-second timeout is applied to a blocking call inside the worker
					// thread. Any exception other than an abort leaves sendRet null, which falls
					// into the failure message below.
					sendRet = EvdeTix.Utils.PostJSON("/api/lesson_unlock_problem",
						new
						{
							user_id = ru.UserID,
							auth = ru.Auth,
							ver = "1.3",
							lang = ResourcesManager.CurrentUsedCultureName,
							presentation_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID,
							filename = EvdeTix.Globals.ThisAddIn.ActivePres.PresentationID,
							slide_index = ProblemSlide.SlideIndex,
							slide_id = ProblemSlide.SlideID,
							problem_id = ProblemSlide.Problem.ProblemID,
							limit = limit

						}, 1000 * 100);
				}
				catch (ThreadAbortException) { throw; }
				catch { }
				// The UI thread must wait here, because the result changes controls and view
				// models.
				Dispatcher.Invoke(() =>
				{
					try
					{
						if (sendRet != null && sendRet.OK)
						{
							try
							{
								var jo = new Rain.Data.RainRet();
								Newtonsoft.Json.JsonConvert.PopulateObject(sendRet.Response, jo);
								// Status 201 also counts as sent; its optional message is shown
								// briefly, for 3000, instead of as an error.
								if (jo.OK || jo.Status == 201)
								{
									if (sendBtn.Visibility != Visibility.Visible) { sendBtn.Visibility = Visibility.Visible; }
									ProblemSlide.Problem.IsSend = true;
									CDVM.IsSend = true; CDVM.HasLimit = limit > 0; CDVM.AlmostEnd = CDVM.Ended = false;
									// Only a positive limit sets up problemLimit and calls the
									// parameterless SendProblem overload, and HasLimit follows the
									// same rule.
									if (limit > 0) { problemLimit = new ProblemLimit { Time = limit }; SendProblem(); }
									sendCGrid.Visibility = Visibility.Collapsed;
									SwitchSendStatus();
									if (jo.Status == 201 && !string.IsNullOrEmpty(jo.Msg))
									{
										EvdeTix.Globals.ThisAddIn.ShowMessage(jo.Msg, null, false, 3000);
									}
								}
								else { SwitchSendStatus(); EvdeTix.Globals.ThisAddIn.ShowMessage(jo.Msg, null, false, -1); return; }
							}
							catch (ThreadAbortException) { throw; }
							catch { SwitchSendStatus(); EvdeTix.Globals.ThisAddIn.ShowMessage(LHO.GetMsgLableValue("failedtip1", true), null, false, -1); }

						}
						else { SwitchSendStatus(); EvdeTix.Globals.ThisAddIn.ShowMessage(LHO.GetMsgLableValue("failedtip2", true), null, false, -1); }
					}
					catch (ThreadAbortException) { throw; }
					catch { }
					finally
					{
						// The pointer is reset after every outcome, including failures.
						try { ResetPointerType(); }
						catch (ThreadAbortException) { throw; }
						catch { }
					}
					return;
				});
			});

			sendBtn.IsChecked = null; // 发送中
			sendBtn.IsEnabled = false; // 关闭选题菜单的POST按钮，避免重复提交
			// The button is marked busy before the thread starts, so a second click cannot post
			// the same problem twice while the request is pending.
			sendThread.Start();
		}

		/// <summary>
		/// If the problem was already sent, the chosen limit extends it; otherwise the limit is
		/// sent along with the problem.
		/// </summary>
		private void SendLimit(int limit)
		{
			if (ProblemSlide != null && ProblemSlide.Problem != null)
			{
				//提交时间
				if (CDVM.IsSend)
				{
					ProblemLimitProlong(ProblemSlide.Problem.ProblemID.Value, limit);
				}
				else
				{
					SendProblem(limit);
				}
			}
		}
		/// <summary>
		/// Syncs the send button, the countdown model and the problem menu to Problem.IsSend.
		/// Because it invokes on the dispatcher, it can be called from any thread.
		/// </summary>
		private void SwitchSendStatus()
		{
			Dispatcher.Invoke(() =>
			{
				if (ProblemSlide != null && ProblemSlide.Problem != null)
				{
					sendBtn.IsEnabled = true;
					sendBtn.IsChecked = ProblemSlide.Problem.IsSend;
					CDVM.IsSend = ProblemSlide.Problem.IsSend;
					SwitchProbMenu(ProblemSlide.Problem.IsSend);
				}
				return;
			});
		}
		#endregion sendGrid

		#region callGrid

		private void CallPanelClose(object sender, RoutedEventArgs e) { HideRollCall(true, true); }

		/// <summary>
		/// Card margins scale with the window width against a 1366 base. A 1920-wide window gives a
		/// factor of about 1.41, so each side margin is about 42.
		/// </summary>
		public void AddCardToPanel(List<Rain.Data.StudentInfo> siList, StackPanel sp)
		{
			sp.Children.Clear();
			var bl = parentWin.Width / 1366;
			for (int i = 0; i < siList.Count; i++)
			{
				ImageTextBlock itb = new ImageTextBlock();
				// Horizontal panels get fixed-width cards with no divider line, while vertical
				// panels keep the line. Every card is 102 high.
				if (sp.Orientation == Orientation.Horizontal)
				{
					itb.LineVisibility = Visibility.Collapsed;
					itb.Width = 221;
					itb.Margin = new Thickness(30 * bl, 0, 30 * bl, 0);
				}
				else
				{
					itb.LineVisibility = Visibility.Visible;
				}

				itb.Height = 102;
				itb.Image = siList[i].AvatarImage;
				itb.Text = siList[i].Name;
				itb.Text2 = siList[i].SID;
				sp.Children.Add(itb);
			}
		}

		private void StartRolling_Click(object sender, RoutedEventArgs e)
		{
			// A checked button starts a new roll with a fresh message id. An unchecked one locks
			// the button, starts RollCallTimer and sends a pause; SetRollingBtn(false) unlocks the
			// button again.
			if (rollBtn.IsChecked == true)
			{
				ShowRollCallStart(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID());
			}
			else
			{
				rollBtn.IsEnabled = false;
				RollCallTimer.Start();
				SignInList.CallPause(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID());
			}
		}
		/// <summary>
		/// Stores the picked student's card, the message id and the time in fields, and sets
		/// slowDown.
		/// </summary>
		public void RollStop(int lessonid, int? msgid, int uid, long dt)
		{
			csi = EvdeTix.Globals.ThisAddIn.Participations.GetCardByUID(uid);
			slowDown = true;
			this.msgID = msgid;
			DT = dt;
		}
		/// <summary>
		/// The started state labels the button for pausing and shows the roll-call tip. The stopped
		/// state labels it for rolling, re-enables it and shows the result tip.
		/// </summary>
		public void SetRollingBtn(bool started)
		{
			if (started)
			{
				this.rollBtn.Content = LHO.GetMsgLableValue("pause", true);
				this.rollBtn.IsChecked = true;
				rollBtn.Focus();
				this.tip.Text = LHO.GetMsgLableValue("rollcalling", true);
			}
			else
			{
				this.rollBtn.Content = LHO.GetMsgLableValue("rolling", true);
				this.rollBtn.IsChecked = false;
				rollBtn.IsEnabled = true;
				rollBtn.Focus();
				this.tip.Text = LHO.GetMsgLableValue("theone", true);
			}
		}
		#endregion callGrid

		#region columnChart

		public void ShowLaserTip()
		{
			// The tip timer starts only when the tip turns visible, so repeated calls do not
			// restart it.
			if (tipGrid.Visibility != Visibility.Visible) { tipGrid.Visibility = Visibility.Visible; laserTipTimer.Start(); }
		}
		public void ShowConfirm()
		{
			if (sendCGrid.Visibility != Visibility.Visible) { sendCGrid.Visibility = Visibility.Visible; }
			sendConfirmBtn.Content = LHO.GetMsgLableValue("confirm");
			sendCancelBtn.Content = cancelBtn.Content = LHO.GetMsgLableValue("cancel");
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
		}
		/// <summary>
		/// Works only for problems flagged as having countable answers. It resets the chart, keeps
		/// one result manager per problem (reused with ResumeErrorRecord on later visits), and
		/// polls at once and then every 3000 ms.
		/// </summary>
		public void ShowColumnChart(int problemid, bool showAnswer)
		{
			if (ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.HasCountableAnswers == true)
			{
				HideUIExcept(columnChartGrid);
				ClearColumnScaleStatus();
				colChart.ClearData();
				// Fill-in-the-blank results use the vertical chart layout.
				if (ProblemSlide.Problem.Type == "FillBlank") { colChart.IsVerticle = true; } else { colChart.IsVerticle = false; }
				colChartLoading.Visibility = Visibility.Visible;
				columnChartGrid.Visibility = Visibility.Visible;
				VisibleElement = columnChartGrid;
				CurList = null;
				EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
				var pp = ProblemSlide.Problem;
				if (pp.RM == null) { pp.RM = new ColCResManager(); }
				else { pp.RM.ResumeErrorRecord(); }
				pp.RM.ShowAnswer = showAnswer;
				// Poll details are always shown, because they have no correct answer to hide; for
				// other types, details follow showAnswer.
				if (ProblemSlide.Problem.Type == "Polling" || ProblemSlide.Problem.Type == "AnonymousPolling") { SAVM.ShowDetail = true; }
				else { SAVM.ShowDetail = showAnswer; }
				SetColumnChartZoom();
				colChartUpdateTimer.Change(0, 3000);
			}
		}

		/// <summary>
		/// 限制时间
		/// </summary>
		public void ProblemLimitProlong(int problemid, int limit)
		{
			// Blocks the calling thread for up to 100 seconds while posting the extension. The
			// view-model changes are invoked on the dispatcher, so it can run off the UI thread.
			SCVM.StatusClear();
			SCVM.SendingText = LHO.GetMsgLableValue("pending", true);
			SCVM.SendingTip = LHO.GetMsgLableValue("pendingsuccess", true);
			SCVM.SendingVisible = true;
			ShowConfirm(); cancelBtn.Focus();

			var ru = EvdeTix.Globals.ThisAddIn.ActiveUser;
			if (EvdeTix.Utils.PostJSON("/api/lesson/ppt_delay_problem",
				new
				{
					user_id = ru.UserID,
					auth = ru.Auth,
					ver = "1.3",
					lang = ResourcesManager.CurrentUsedCultureName,
					type = "extendtime",
					limit = limit,
					problemid = problemid

				}, 1000 * 100).OK)
			{
				// On success the countdown restarts from a clean state and the confirm grid
				// closes. On failure the grid stays open with the failed status.
				Dispatcher.Invoke(() => { CDVM.HasLimit = limit > 0; CDVM.AlmostEnd = false; CDVM.Ended = false; sendCGrid.Visibility = Visibility.Collapsed; SwitchProbMenu(true); });
			}
			else
			{
				Dispatcher.Invoke(() => { SCVM.StatusClear(); SCVM.FailedVisible = true; ShowConfirm(); });
			}
		}

		/// <summary>
		/// Uses the same endpoint as the extension, but the "problemfinished" type ends the problem
		/// at once, and success marks the countdown as ended.
		/// </summary>
		public void EndProblemNow(int problemid)
		{
			var ru = EvdeTix.Globals.ThisAddIn.ActiveUser;
			if (EvdeTix.Utils.PostJSON("/api/lesson/ppt_delay_problem",
				new
				{
					user_id = ru.UserID,
					auth = ru.Auth,
					ver = "1.3",
					lang = ResourcesManager.CurrentUsedCultureName,
					type = "problemfinished",
					problemid = problemid
				}, 1000 * 100).OK)
			{
				Dispatcher.Invoke(() => { CDVM.Ended = true; SwitchProbMenu(true); });
			}
			else
			{
				Dispatcher.Invoke(() => { SCVM.StatusClear(); SCVM.FailedVisible = true; ShowConfirm(); });
			}
		}



		public void HideColumnChart(bool wsSend, bool activateSlideShow)
		{
			if (columnChartGrid.Visibility == Visibility.Visible)
			{
				// A due time of -1 stops the polling timer.
				colChartUpdateTimer.Change(-1, -1);
				columnChartGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
			// The close message is sent whenever wsSend is set, even if the chart was already
			// hidden. A null or non-positive problem id sends nothing.
			if (wsSend && ProblemSlide != null && ProblemSlide.Problem != null && ProblemSlide.Problem.ProblemID > 0)
			{
				EvdeTix.Globals.ThisAddIn.RainMessager.Send(new { ws_type = "closeproblemresult", lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, problemid = ProblemSlide.Problem.ProblemID, msgid = EvdeTix.RainProtocol.NewMsgID() });
			}
		}

		#endregion columnChart

		#region pieChart

		public void ShowPieChart(int quizid)
		{
			HideUIExcept(pieChartGrid);
			pieChartGrid.Visibility = Visibility.Visible;
			collectBtn.Content = LHO.GetMsgLableValue("collect");
			VisibleElement = pieChartGrid;
			CurList = null;
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
			// One pie-result manager is kept per lesson and pointed at the current quiz, so a new
			// quiz reuses it after ResumeErrorRecord.
			if (EvdeTix.Globals.ThisAddIn.ActiveLesson.PCRM == null) { EvdeTix.Globals.ThisAddIn.ActiveLesson.PCRM = new PieCResManager(); }
			else { EvdeTix.Globals.ThisAddIn.ActiveLesson.PCRM.ResumeErrorRecord(); }
			EvdeTix.Globals.ThisAddIn.ActiveLesson.PCRM.QuizID = quizid;
			dataLoadPanel.Visibility = Visibility.Visible;
			pieChartUpdateTimer.Change(0, 3000);
		}

		public void HidePieChart(bool wsSend, bool activateSlideShow)
		{
			if (pieChartGrid.Visibility == Visibility.Visible)
			{
				pieChartGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
			if (wsSend)
			{
				// Sends the quiz id that the lesson's pie manager currently holds.
				EvdeTix.Globals.ThisAddIn.RainMessager.Send(new { ws_type = "closequizresult", lesson_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, quiz_id = EvdeTix.Globals.ThisAddIn.ActiveLesson.PCRM.QuizID, msgid = EvdeTix.RainProtocol.NewMsgID() });
			}
		}

		#endregion pieChart

		public void ShowAnswer(bool show)
		{
			SAVM.ShowDetail = show;

			if (columnChartGrid.Visibility == Visibility.Visible)
			{
				var pp = ProblemSlide.Problem;
				if (pp != null && pp.RM != null)
				{
					pp.RM.ShowAnswer = show;
					// Restarting the timer with due time 0 redraws the chart at once with the new
					// answer setting.
					colChartUpdateTimer.Change(0, 3000);
				}
			}
		}

		public void ShowProfile(bool show)
		{
			SDVM.ShowDetail = show;
		}

		public void ShowRollCallReady(int num)
		{
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
			callGrid.Visibility = Visibility.Visible;

			RollingGrid.Visibility = Visibility.Collapsed;
			RCTipGrid.Visibility = Visibility.Collapsed;
			// With zero participants, only the not-ready panel and its back button are shown.
			if (num == 0)
			{
				NotReadyPanel.Visibility = Visibility.Visible;
				ReadyPanel.Visibility = Visibility.Collapsed;
				BackBtn.Focus();
			}
			else
			{
				// Up to four students already called are listed. With none, the name area is
				// hidden but keeps its space, and the ready button moves down to 152 to fill the
				// gap.
				var calledList = EvdeTix.Globals.ThisAddIn.Participations.GetCalledListTop(4);
				if (calledList.Count > 0)
				{
					nameGrid.Visibility = Visibility.Visible;
					ReadyBtn.Margin = new Thickness(0, 80, 0, 0);
					// Clearing the source first makes the list rebind even if the same list object
					// comes back.
					nameList2.ItemsSource = null;
					nameList2.ItemsSource = calledList;
				}
				else
				{
					nameGrid.Visibility = Visibility.Hidden;
					ReadyBtn.Margin = new Thickness(0, 152, 0, 0);
				}

				ReadyPanel.Visibility = Visibility.Visible; NotReadyPanel.Visibility = Visibility.Collapsed;
				this.countLabel.Content = num.ToString();
				ReadyBtn.Focus();
			}
		}
		public void ShowRollCallStart(int lessonid, int? msgid)
		{
			ReadyPanel.Visibility = Visibility.Collapsed;
			NotReadyPanel.Visibility = Visibility.Collapsed;
			RollingGrid.Visibility = Visibility.Visible;

			// Each start resets the rolling speed to IVAL and clears slowDown. The rolling timer
			// belongs to the parent window.
			interval = IVAL; SetRollingBtn(true);

			nameList.ItemsSource = null;
			nameList.ItemsSource = EvdeTix.Globals.ThisAddIn.Participations.GetCalledListTop(4);
			((NTWin)parentWin).timerRolling.Change(interval, interval);
			slowDown = false;
			// A message id announces the start to the server; null only refreshes the local call
			// state.
			if (msgid != null)
			{
				SignInList.CallStarted(lessonid, msgid); //发送开始消息
			}
			else
			{
				SignInList.CallStarted(lessonid, null); //仅刷新状态
			}
		}
		public void HideRollCall(bool wsSend, bool activateSlideShow)
		{
			((NTWin)parentWin).timerRolling.Change(-1, -1);
			rollBtn.IsEnabled = true;
			if (callGrid.Visibility == Visibility.Visible)
			{
				callGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
			if (wsSend)
			{
				// Each close notice names its overlay ("call", "post", "subjective", "danmu"), and
				// it is sent whether or not the grid was visible.
				EvdeTix.RainProtocol.WSSend_ClosedMask(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID(), "call");
			}
		}

		public void HidePost(bool wsSend, bool activateSlideShow)
		{
			if (postGrid.Visibility == Visibility.Visible)
			{
				postGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
			if (wsSend)
			{
				EvdeTix.RainProtocol.WSSend_ClosedMask(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID(), "post");
			}
		}

		public void HideSubjQuesReply(bool wsSend, bool activateSlideShow = true)
		{
			if (subjQuesReplyGrid.Visibility == Visibility.Visible)
			{
				subjQuesReplyGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
			if (wsSend)
			{
				EvdeTix.RainProtocol.WSSend_ClosedMask(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID(), "subjective");
			}
		}
		public void HideDanmu(bool wsSend, bool activateSlideShow)
		{
			if (danmuGrid.Visibility == Visibility.Visible)
			{
				danmuGrid.Visibility = Visibility.Collapsed;

				if (activateSlideShow) { ResetPointerType(); }
			}
			if (wsSend)
			{
				EvdeTix.RainProtocol.WSSend_ClosedMask(EvdeTix.Globals.ThisAddIn.ActiveLesson.ID, EvdeTix.RainProtocol.NewMsgID(), "danmu");
			}
		}
		public void HideMenu(bool activateSlideShow)
		{
			if (menuGrid.Visibility == Visibility.Visible)
			{
				menuGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}
		public void HideThumbnail(bool activateSlideShow)
		{
			// The doubts polling timer stops whether or not the thumbnails were showing.
			doubtsUpdateTimer.Change(-1, -1);
			if (slidesGrid.Visibility == Visibility.Visible)
			{
				slidesGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}

		public void HideDanmuList(bool activateSlideShow)
		{
			if (danmuListGrid.Visibility == Visibility.Visible)
			{
				danmuListGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}
		public void HidePostList(bool activateSlideShow)
		{
			if (postListGrid.Visibility == Visibility.Visible)
			{
				postListGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}
		public void HidePaperList(bool activateSlideShow)
		{
			if (paperGrid.Visibility == Visibility.Visible)
			{
				paperGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}
		public void HideProblemGrid(bool activateSlideShow)
		{
			if (problemGrid.Visibility == Visibility.Visible)
			{
				problemGrid.Visibility = Visibility.Collapsed;
				if (activateSlideShow) { ResetPointerType(); }
			}
		}

		public void ShowDanmuStill(int lessonid, int danmuid, string danmu, int msgid)
		{
			HideUIExcept(danmuGrid);
			danmuGrid.Visibility = Visibility.Visible;
			VisibleElement = danmuGrid;
			CurList = null;
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
			this.DVM.Danmu = danmu;
			this.DVM.ID = danmuid;
			// The shown notice echoes the caller's message id rather than making a new one.
			EvdeTix.Globals.ThisAddIn.RainMessager.Send(new { ws_type = "danmushown", lesson_id = lessonid, danmu_id = danmuid, msgid = msgid });
		}

		public void ShowPaperList()
		{
			HideUIExcept(paperGrid);
			CurList = paperList;

			// The list opens at the root folder level and is reloaded before it is bound.
			QVM.FolderLevel = 0;
			EvdeTix.Globals.ThisAddIn.ActiveUser.PM.GetPaperQuizDirectory();
			paperList.ItemsSource = EvdeTix.Globals.ThisAddIn.ActiveUser.PM.PathList;
			sendCGrid.Visibility = Visibility.Collapsed;
			paperGrid.Visibility = Visibility.Visible;
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);


			if (paperList.Items.Count > 0)
			{
				paperList.SelectedIndex = 0;
				paperList.ScrollIntoView(paperList.Items[paperList.SelectedIndex]);
				// The quiz-list timer, firing every 500 ms, runs only when the root has entries;
				// an empty root shows the empty notice and focuses back.
				quizListTimer.Change(0, 500);
			}
			else
			{
				rootEmpty.Visibility = Visibility.Visible;
				folderEmpty.Visibility = Visibility.Collapsed;
				pqBackBtn.Focus();
			}
		}
		public void ShowDanmuList(int id = -1)
		{
			HideUIExcept(danmuListGrid);
			int index = 0;
			//如果有原来的列表，尝试保持位置
			if (danmuList.Items.Count > 0)
			{
				// The earlier selection index is kept only as a fallback when a requested id is
				// not found; with id -1 the first item is selected.
				index = (danmuList.SelectedIndex > 0) ? danmuList.SelectedIndex : 0;
			}
			EvdeTix.Globals.ThisAddIn.ActiveLesson.DM.GetDanmuList();
			danmuList.ItemsSource = EvdeTix.Globals.ThisAddIn.ActiveLesson.DM.DanmuList;
			CurList = danmuList;
			danmuListGrid.Visibility = Visibility.Visible;
			EvdeTix.Globals.ThisAddIn.NTWinActivate(true);
			if (danmuList.Items.Count > 0)
			{
				if (id != -1)
				{
					for (int i = 0; i < danmuList.Items.Count; i++)
					{
						// Items are KeyValuePair<int, string>, and the key is matched against the
						// danmu id.
						if (((KeyValuePair<int, string>)danmuList.Items[i]).Key == id) { index = i; break; }
					}
				}
				else { index = 0; };

				danmuList.SelectedIndex = index;
				danmuList.ScrollIntoView(danmuList.Items[danmuList.SelectedIndex]);
			}
			else
			{
				// The empty-list text depends on whether danmu is switched on for the lesson.
				if (EvdeTix.Globals.ThisAddIn.ActiveLesson.DanmuOn) { noDanmuLabel.Content = LHO.GetMsgLableValue("danmutip1", true); }
				else { noDanmuLabel.Content = LHO.GetMsgLableValue("danmutip2", true); }

				dBackBtn.Focus();
			}

		}


	}
}
