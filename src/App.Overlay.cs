using Rain;
using System;
using System.Windows;
using System.Windows.Interop;

namespace EvdeTix
{
    /// <summary>
    /// The overlay: App shows and hides NTWin and forwards to its pages (RainPad p,
    /// DanmakuCurtain dc) on the UI thread.
    /// </summary>
    internal partial class App
    {
        /// <summary>Whether the overlay is on screen.</summary>
        public bool NIsShown
        {
            get { return _ntWin != null && Dispatcher.Invoke(() => _ntWin.IsVisible); }
        }

        /// <summary>The overlay's page on screen (NTWin.*_Ctrl; 3 = the curtain), -1 when hidden.</summary>
        public int GetNWinPage()
        {
            return Dispatcher.Invoke(() => _ntWin.IsVisible ? _ntWin.ActivePageIndex : -1);
        }

        public int GetWndHandle()
        {
            return Dispatcher.Invoke(() => (int)new WindowInteropHelper(_ntWin).Handle);
        }

        public int GetStatusCode(string type)
        {
            return Dispatcher.Invoke(() => _ntWin.GetStatusCode(type));
        }

        /// <summary>
        /// Shows the page (NTWin.*_Ctrl) unless it is on screen already. The pad hides itself when
        /// it starts the lesson, so showing it again makes it visible.
        /// </summary>
        private void ShowPage(int page, bool resetPos)
        {
            if (!_ntWin.IsVisible || _ntWin.ActivePageIndex != page)
                _ntWin.ShowWin(page, 0, resetPos);
            if (page == NTWin.RainPad_Ctrl)
                _ntWin.p.Visibility = Visibility.Visible;
            _ntWin.Show();
        }

        public void HideNTWin()
        {
            OnUI(() => _ntWin.Hide());
        }

        /// <summary>Brings the overlay to the front; activate also gives the curtain the keyboard focus.</summary>
        public void NTWinActivate(bool activate = true)
        {
            OnUI(() =>
            {
                if (!_ntWin.IsVisible)
                    return;
                _ntWin.Activate();
                if (activate && _ntWin.ActivePageIndex == NTWin.DanmakuCurtain_Ctrl)
                    _ntWin.dc.SetFocus();
            });
        }

        public void ShowDanmakuCurtain(bool activate, bool resetPos)
        {
            OnUI(() =>
            {
                ShowPage(NTWin.DanmakuCurtain_Ctrl, resetPos);
                if (activate)
                    _ntWin.Activate();
            });
        }

        /// <summary>Runs an action of the curtain on the UI thread, with the curtain on screen.</summary>
        private void OnCurtain(Action<DanmakuCurtain> action)
        {
            OnUI(() =>
            {
                ShowPage(NTWin.DanmakuCurtain_Ctrl, false);
                action(_ntWin.dc);
            });
        }

        /// <summary>
        /// Lays the overlay over the add-in's area (a*), or over the slide-show window (w*) when
        /// no area is known, and tells the pages where the slides are. The add-in sends pixels.
        /// </summary>
        public void ResetAllWndPos()
        {
            OnUI(() =>
            {
                var source = PresentationSource.FromVisual(_ntWin);
                double sx = 1, sy = 1;
                if (source != null && source.CompositionTarget != null)
                {
                    sx = source.CompositionTarget.TransformFromDevice.M11;
                    sy = source.CompositionTarget.TransformFromDevice.M22;
                }
                bool area = aWidth > 0 && aHeight > 0;
                _ntWin.Left = (area ? aLeft : wLeft) * sx;
                _ntWin.Top = (area ? aTop : wTop) * sy;
                _ntWin.Width = (area ? aWidth : wWidth) * sx;
                _ntWin.Height = (area ? aHeight : wHeight) * sy;

                ContainerVM cvm = _ntWin.dc.CVM;
                cvm.PPTLeft = wLeft * sx;
                cvm.PPTTop = wTop * sy;
                cvm.PPTWidth = wWidth * sx;
                cvm.PPTHeight = wHeight * sy;
                cvm.PPTRight = wRight * sx;
                cvm.PPTBottom = wBottom * sy;
                cvm.WidthScale = _ntWin.Width;
                cvm.HeightScale = _ntWin.Height;
                _ntWin.p.CVM.WidthScale = _ntWin.Width;
                _ntWin.p.CVM.HeightScale = _ntWin.Height;
                // AdjustComponent also puts the pad back to "connecting" (start disabled until
                // ResumeButton), so it runs only before the show, not on a move during it; a
                // resumed lesson keeps the offer to continue that lessonresumed made just before.
                if (!IsSlideShow)
                {
                    _ntWin.p.AdjustComponent(_ntWin.Width, _ntWin.Height);
                    if (_lessonResumed)
                        _ntWin.p.ResumeButton(true);
                }
                _lessonResumed = false;
            });
        }

        /// <summary>
        /// Puts the curtain's magic box back in place, bringing the curtain on screen once the
        /// pad has started the lesson; the pad still waiting for the start stays.
        /// </summary>
        public void ResetMagicBoxPos()
        {
            OnUI(() =>
            {
                if (_ntWin.ActivePageIndex == NTWin.RainPad_Ctrl && _ntWin.p.IsActive)
                    return;
                if (!_ntWin.IsVisible && !IsSlideShow)
                    return;
                if (_ntWin.ActivePageIndex != NTWin.DanmakuCurtain_Ctrl)
                    _ntWin.ShowWin(NTWin.DanmakuCurtain_Ctrl, 0, true);
                else
                    _ntWin.dc.SetMagicBoxPos(true);
                _ntWin.Show();
            });
        }

        #region Messages
        /// <summary>
        /// Shows a plain message. A title heads it; modal shows it as a blocking message box;
        /// duration is in milliseconds, -1 keeps it until closed.
        /// </summary>
        public void ShowMessage(string message, string title = null, bool modal = false, int duration = -1)
        {
            OnUI(() =>
            {
                if (modal)
                {
                    System.Windows.MessageBox.Show(message, title ?? string.Empty);
                    return;
                }
                if (_messageWin == null)
                    _messageWin = new MessageWindow();
                _messageWin.ShowText(message, title, null, RainData.Properties.Resources.String_MESSAGEWINDOW_CLOSEBTN_TEXT, duration, null);
            });
        }

        public void HideMessage()
        {
            OnUI(() => _messageWin?.HideText());
        }
        #endregion

        #region RainPad
        public void RainPadShown()
        {
            DownloadQRCode();
        }

        /// <summary>Gives the pad the lesson's QR code and loads it when it is new.</summary>
        public void DownloadQRCode()
        {
            OnUI(() =>
            {
                if (ActiveLesson == null)
                    return;
                if (_ntWin.p.QRCodeURL != ActiveLesson.QRCodeURL || _ntWin.p.QRCodeText != ActiveLesson.QRCodeText)
                    _ntWin.p.ChangeQRCode(ActiveLesson.QRCodeURL, ActiveLesson.InviteCode, ActiveLesson.QRCodeText);
                _ntWin.p.DownloadAndShowQRCode();
            });
        }

        /// <summary>Shows the pad with its QR code: 1 normal, 2 enlarged, other values only show it.</summary>
        public void ShowQRCode(int size)
        {
            OnUI(() =>
            {
                ShowPage(NTWin.RainPad_Ctrl, false);
                _ntWin.p.ZoomQRCode(size);
            });
        }

        /// <summary>Tells the server the QR code's size: 1 normal, 2 enlarged, 101/102 the same in answer to its request.</summary>
        public void QRCodeZoomed(int state)
        {
            if (ActiveLesson == null)
                return;
            RainMessager?.Send(new { op = "qrcodezoomed", lessonid = ActiveLesson.ID, qrcode = state });
        }

        public void ShowQRCodeZoom(bool activate)
        {
            OnUI(() =>
            {
                if (ActiveLesson == null)
                    return;
                if (_qrCodeZoom == null)
                    _qrCodeZoom = new QRCodeZoomWindow();
                _qrCodeZoom.ShowCode(ActiveLesson.QRCVM.QRcodeImage, ActiveLesson.QRCVM.InviteCode, activate);
            });
        }

        public void PadResumeButton(bool isResuming)
        {
            OnUI(() => _ntWin.p.ResumeButton(isResuming));
        }

        public void ReconnectConfirm()
        {
            OnUI(() => _ntWin.p.ReconnectConfirm());
        }

        public void DoRainUSBDeviceChanged(bool hasDevice)
        {
            _ntWin.DoRainUSBDeviceChanged(hasDevice);
        }
        #endregion

        #region DanmakuCurtain
        public void HideAll(bool wsSend = true)
        {
            OnUI(() => _ntWin.dc.HideAll(wsSend));
        }

        public void ShowColumnChart(int problemId, bool showResult)
        {
            OnCurtain(dc => dc.ShowColumnChart(problemId, showResult));
        }

        public void HideColumnChart()
        {
            OnUI(() => _ntWin.dc.HideColumnChart(false, true));
        }

        public void ShowQuizResult(int quizId)
        {
            OnCurtain(dc => dc.ShowPieChart(quizId));
        }

        public void HideQuizResult()
        {
            OnUI(() => _ntWin.dc.HidePieChart(false, true));
        }

        public void ShowProfile(bool show)
        {
            OnUI(() => _ntWin.dc.ShowProfile(show));
        }

        public void ShowAnswer(bool show)
        {
            OnUI(() => _ntWin.dc.ShowAnswer(show));
        }

        public void ShowDanmuStill(int lessonId, int danmuId, string danmu, int msgId)
        {
            OnCurtain(dc => dc.ShowDanmuStill(lessonId, danmuId, danmu, msgId));
        }

        public void ShowPost(int lessonId, int postId, bool showProfile)
        {
            OnCurtain(dc => dc.ShowPost(lessonId, postId, showProfile));
        }

        public void PostSend(int lessonId, int postId, bool sent)
        {
            OnUI(() => _ntWin.dc.PostSend(lessonId, postId, sent));
        }

        public void ShowSubjQuesReply(int lessonId, int spid, int msgId, bool showProfile)
        {
            OnCurtain(dc => dc.ShowSubjQuesReply(lessonId, spid, msgId, showProfile));
        }

        public void SubjQuesReplySend(int lessonId, int spid, bool sent)
        {
            OnUI(() => _ntWin.dc.SubjQuesReplySend(lessonId, spid, sent));
        }

        public void ShowRollCallReady()
        {
            OnCurtain(dc => dc.ShowRollCallReady(Participations.Count));
        }

        public void ShowRollCallStart(int lessonId, int? msgId)
        {
            OnCurtain(dc => dc.ShowRollCallStart(lessonId, msgId));
        }

        public void RollStop(int lessonId, int? msgId, int uid, long dt)
        {
            OnUI(() => _ntWin.dc.RollStop(lessonId, msgId, uid, dt));
        }

        public void HideRollCall(bool wsSend)
        {
            OnUI(() => _ntWin.dc.HideRollCall(wsSend, true));
        }

        public void HidePost(bool wsSend)
        {
            OnUI(() => _ntWin.dc.HidePost(wsSend, true));
        }

        public void HideDanmu(bool wsSend)
        {
            OnUI(() => _ntWin.dc.HideDanmu(wsSend, true));
        }

        public void HideSubjReply(bool wsSend)
        {
            OnUI(() => _ntWin.dc.HideSubjQuesReply(wsSend, true));
        }

        /// <summary>Puts the curtain's comment switch in the given state.</summary>
        public void SetDanmuMenu(bool on)
        {
            OnUI(() => _ntWin.dc.DanmuSwitch(on));
        }

        /// <summary>
        /// Turns the lesson's comments on or off; send tells the server (a local switch), a
        /// switch that came from the server is not sent back. Off clears the comments on screen.
        /// </summary>
        public void TurnOnDanmu(bool on, bool send = true)
        {
            if (ActiveLesson == null)
                return;
            ActiveLesson.DanmuOn = on;
            if (send)
                RainMessager?.Send(new { op = on ? "turnondanmu" : "turnoffdanmu", lessonid = ActiveLesson.ID });
            if (!on)
                ClearDanmaku();
        }

        public void ClearDanmaku()
        {
            OnUI(() => _ntWin.dc.ClearDanmu());
        }

        public void NewDanmaku(string text)
        {
            OnUI(() => _ntWin.dc.Shoot(text));
        }

        public void SetProblemTime(bool isSend, DateTime? endTime, DateTime? startTime)
        {
            OnUI(() => _ntWin.dc.SetProblemTime(isSend, endTime, startTime));
        }
        #endregion

        #region Problems and videos on the slide
        /// <summary>Hides the send button and the video buttons of the last slide.</summary>
        public void ClearProblemDisplay()
        {
            OnUI(() =>
            {
                _ntWin.dc.SetBtnVisible(false);
                _ntWin.dc.MOOCPlayBtns_HideAll();
            });
        }

        /// <summary>Lays the current slide's problem send button and video buttons over the slide.</summary>
        public void RefreshProblemPad()
        {
            OnUI(() =>
            {
                int index = CurrentSlideIndex;
                if (ActivePres == null || ActivePres.Slides == null || index < 1 || index > ActivePres.Slides.Count)
                    return;
                var slide = ActivePres.Slides[index - 1];
                var dc = _ntWin.dc;
                dc.MOOCPlayBtns_HideAll();
                if (slide.Problem != null)
                    dc.SetCtrlPosition(slide, ActivePres.SlideWidth, ActivePres.SlideHeight);
                else
                    dc.SetBtnVisible(false);
                int btn = 0;
                if (slide.Shapes != null)
                {
                    foreach (var shape in slide.Shapes)
                    {
                        if (shape.IsMOOC)
                            dc.MOOCPlayBtns_Show(btn++, shape, ActivePres.SlideWidth, ActivePres.SlideHeight);
                    }
                }
            });
        }

        /// <summary>Plays the video over the screen rectangle (pixels).</summary>
        public void ShowMediaPlayer(Rain.Video.MOOCVideo video, System.Drawing.Rectangle screenRect)
        {
            OnUI(() =>
            {
                var from = PresentationSource.FromVisual(_ntWin)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
                Point p1 = from.Transform(new Point(screenRect.Left, screenRect.Top));
                Point p2 = from.Transform(new Point(screenRect.Right, screenRect.Bottom));
                if (_mediaPlayer == null)
                    _mediaPlayer = new MediaPlayerWindow();
                _mediaPlayer.Play(new Uri(video.URL), new Rect(p1, p2));
            });
        }

        /// <summary>
        /// Toggles a video shape of the slide: pauses or resumes the player when it shows, else
        /// starts the shape's video. Returns the new state, "play" or "pause", or null when
        /// nothing plays.
        /// </summary>
        public string DoTouchItem(Rain.Data.Lesson.Shape shape)
        {
            if (_mediaPlayer != null && _mediaPlayer.IsVisible)
                _mediaPlayer.Toggle();
            else
                _ntWin.dc.DoControlAction(shape.URL);
            if (_mediaPlayer == null || !_mediaPlayer.IsVisible)
                return null;
            return _mediaPlayer.IsPlaying ? "play" : "pause";
        }
        #endregion
    }
}
