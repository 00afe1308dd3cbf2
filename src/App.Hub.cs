using EvdeTix.Lesson;
using Newtonsoft.Json;
using Rain;
using Rain.Conf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Interop;

namespace EvdeTix
{
    /// <summary>
    /// App's state and start, the log, the add-in messages, the user and the lesson.
    /// </summary>
    internal partial class App
    {
        public RainUser ActiveUser { get; set; }
        public RainLesson ActiveLesson { get; set; }
        public RainPresentation ActivePres { get; set; }
        public ParticipationList Participations { get; set; }
        public LanguageHelper LanguageHelperObj { get; set; }
        public AppServer AddinsServer { get; private set; }
        public RainMessager RainMessager { get; set; }

        public bool IsLogin
        {
            get { return ActiveUser != null && ActiveUser.IsLogined; }
        }

        /// <summary>The overlay: created hidden at the start, shown and hidden by App.</summary>
        private NTWin _ntWin;
        private USBDeviceChecker _usbChecker;
        private readonly object _logLock = new object();

        /// <summary>Creates and joins the parts.</summary>
        private void StartParts()
        {
            // It follows ResourcesManager's culture, which the add-in's language switches.
            LanguageHelperObj = new LanguageHelper();
            log("Start " + LanguageHelperObj.SelectedLanguage.CultureName, Config.LogLevel.INFO);

            ActiveUser = new RainUser();
            Participations = new ParticipationList();
            RainMessager = new RainMessager(false);

            _ntWin = new NTWin();
            // The add-in's language (helloexe, updatelang) switches the overlay's texts too.
            ResourcesManager.CultureChanged += name => OnUI(() =>
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
                _ntWin.SetLange();
            });
            // The window gets its handle without being shown, so the device hook has a message loop.
            new WindowInteropHelper(_ntWin).EnsureHandle();
            _usbChecker = new USBDeviceChecker(_ntWin);
            _usbChecker.USBDeviceChangedCallBack += () => NTWin.CheckUSBDeviceChangedAsync();
            NTWin.CheckUSBDeviceChangedAsync();

            // Last: it listens for the add-ins and shuts the program down when none stays.
            AddinsServer = new AppServer();
        }

        /// <summary>Closes the server, the cloud connection and the overlay.</summary>
        private void StopParts()
        {
            try { AddinsServer?.CloseServer(); } catch { }
            try { RainMessager?.CloseConnection(); } catch { }
            try { _usbChecker?.Dispose(); } catch { }
            try { _ntWin?.Close(); } catch { }
        }

        /// <summary>The action button of the message window: reconnect.</summary>
        private void MsgFormAction()
        {
            RainMessager?.Reconnect();
        }

        #region log
        private static string LogFilePath
        {
            get { return Path.Combine(Path.GetTempPath(), "EvdeTix", "EvdeTix_" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        /// <summary>
        /// Debug-only levels are written only when IS_DEBUG is on; lines go to the debug output,
        /// and to a log file in the temp folder when SAVEFILEFORDEBUGLOG is on.
        /// </summary>
        public void log(string message, Config.LogLevel level = Config.LogLevel.INFO)
        {
            string name = level.ToString().ToUpperInvariant();
            if ((name == "DEBUG" || name == "ONLYDEBUG" || name == "TRACE") && !Config.IS_DEBUG)
                return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + name + "] " + message;
            System.Diagnostics.Debug.WriteLine(line);
            if (!Config.SAVEFILEFORDEBUGLOG)
                return;
            lock (_logLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch { }
            }
        }
        #endregion

        #region Add-ins and server
        public void SendTo(string endPoint, object msg)
        {
            AddinsServer?.Send(endPoint, msg);
        }

        public void SendToActiveClient(object msg)
        {
            AddinsServer?.Send(ActiveAddin, msg);
        }

        /// <summary>Sends raw JSON text as it is.</summary>
        public void SendToActiveClient(string cmd)
        {
            AddinsServer?.Send(ActiveAddin, cmd);
        }

        public void Broadcast(object msg)
        {
            AddinsServer?.Broadcast(JsonConvert.SerializeObject(msg));
        }

        /// <summary>Answers the server's speed test at once, echoing its message id and time.</summary>
        public void SpeedTest(string msgId, string recieved)
        {
            RainMessager?.SendNow(JsonConvert.SerializeObject(new
            {
                op = "speedtest",
                msgid = msgId,
                recieved,
                sent = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
            }));
        }

        /// <summary>The add-in that asked for the start of the upload is told to give it up or try again.</summary>
        public void StopUpload()
        {
            SendToActiveClient(new { op = "stopupload" });
        }

        public void RetryUpload()
        {
            SendToActiveClient(new { op = "retryupload" });
        }
        #endregion

        #region User
        public void LoginSuccess(string cmd, string loginId)
        {
            ShowingLogin = false;
            log("Login success " + loginId, Config.LogLevel.INFO);
        }

        /// <summary>Logs the user out: drops the login, the cloud connection and the lesson.</summary>
        public void LogoutOps()
        {
            ActiveUser?.Logout();
            try { RainMessager?.CloseConnection(); } catch { }
            OnUI(() =>
            {
                ClearLessonData();
                HideMsgForm();
            });
        }

        public void updateLoginBtn(RainUser user)
        {
            ShowingLogin = false;
            if (user.IsLogined && user.avatarImage == null)
                TryGetAvatar(user);
        }

        public string GetAvaterPath()
        {
            return ActiveUser?.avatarLocalPath ?? "";
        }

        /// <summary>
        /// Downloads the avatar named in the user's data ("avatar") into the temp folder, keeps it
        /// on the user and tells every add-in.
        /// </summary>
        public void TryGetAvatar(RainUser user)
        {
            string url = user.Avatar;
            if (!user.IsLogined || user.avatarImage != null || string.IsNullOrEmpty(url) || DownloadingUserAvatar)
                return;
            DownloadingUserAvatar = true;
            new Thread(() =>
            {
                try
                {
                    byte[] data = Utils.DownloadData(url);
                    if (data != null && data.Length > 0)
                    {
                        string file = Path.Combine(Path.GetTempPath(), "EvdeTix", "avatar_" + user.UserID + ".png");
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllBytes(file, data);
                        using (var ms = new MemoryStream(data))
                            user.avatarImage = new System.Drawing.Bitmap(ms);
                        user.avatarLocalPath = file;
                        Broadcast(new { op = "updateavatar", file, uid = user.UserID });
                    }
                }
                catch (Exception ex)
                {
                    log("Avatar download failed. " + ex.Message, Config.LogLevel.WARN);
                }
                finally
                {
                    DownloadingUserAvatar = false;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Answers an add-in's avatar request with the avatar file.</summary>
        public void TryResetAvatar(string endPoint, int addinmsgid)
        {
            SendTo(endPoint, new
            {
                op = "updateavatar",
                file = GetAvaterPath(),
                uid = ActiveUser.UserID,
                addinmsgid,
            });
        }
        #endregion

        #region Lesson
        /// <summary>Drops the lesson, its presentation and the list of participants, and hides the overlay.</summary>
        public void ClearLessonData()
        {
            ActiveLesson = null;
            ActivePres = null;
            CurrentSlideIndex = 0;
            Participations = new ParticipationList();
            HideQRCodeZoom();
            HideMediaPlayer();
            if (_ntWin != null)
            {
                _ntWin.dc.HideAll(false);
                _ntWin.Hide();
            }
        }

        /// <summary>Set by lessonresumed, whose window position comes after the pad's offer (ResetAllWndPos).</summary>
        private bool _lessonResumed;

        /// <summary>The add-in has resumed the lesson: the pad offers to continue it.</summary>
        public void LessonResumed()
        {
            _lessonResumed = true;
            OnUI(() => _ntWin.p.ResumeButton(true));
        }

        /// <summary>
        /// Makes the add-in's presentation the active one, with the slides it sends beside it.
        /// </summary>
        public void PresentationUpdated(string fullname, RainPresentation presentation, List<Slide> slideinfos)
        {
            if (slideinfos != null && slideinfos.Count > 0)
                presentation.Slides = slideinfos;
            ActivePres = presentation;
            log("Presentation " + ActivePres.PresentationID + " updated: " + fullname, Config.LogLevel.INFO);
        }

        /// <summary>The presentation of a slide show that has begun: the pad offers to continue it when it is known.</summary>
        public void ShowPresAsync(string fullname, RainPresentation presentation, List<Slide> slideinfos)
        {
            PresentationUpdated(fullname, presentation, slideinfos);
            if (ActivePres.PresentationID > 0)
                _ntWin.p.ResumeButton(true);
        }

        public void QuizSended(QuizNew quiz)
        {
            OnUI(() =>
            {
                ActiveUser.PM.QuizSended(quiz);
                _ntWin.dc.QuizSended();
            });
        }

        public void QuizFinished(int quizId)
        {
            OnUI(() =>
            {
                ActiveUser.PM.QuizCollected(quizId);
                _ntWin.dc.QuizCollected();
            });
        }
        #endregion
    }
}
