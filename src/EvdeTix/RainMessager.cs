/*
 * Carries traffic between the desktop add-in and the phone over one of two channels: a
 * RainProtocol network connection or a BluetoothManager link. The constructor picks the channel
 * and SetBluetooth can switch it later. Network frames and Bluetooth command frames both end in
 * processRainmote, which reads the JSON op and drives Globals.ThisAddIn (slide show, problems,
 * quizzes, roll call, comments), forwarding ops it has no case for to the active client. Over
 * Bluetooth, replies to request ops are parked in two concurrent tables keyed by msgid, where
 * SendStringMessage and SendByteMessage poll for them, so those calls block the caller until a
 * reply or the timeout. Send, SendNow and SendLogin pick the channel from _IsBluetooth, and
 * handler exceptions are swallowed, so a malformed message is simply dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rain.Data;
using Rain.Remote;
using EvdeTix.Lesson;
using Application = System.Windows.Application;

namespace EvdeTix
{
    /// <summary>
    /// 负责与手机端的所有通讯问题。接收手机端发来的信息。
    /// </summary>
    public class RainMessager
    {
        /// <summary>
        /// This lock object is not taken by any method of this class. The reply tables below are
        /// written on the transport's message thread and read by the waiting sender, so they are
        /// concurrent dictionaries.
        /// </summary>
        private static object _Lock = new object();


        /// <summary>
        /// 手机端的通讯方式是否是蓝牙
        /// </summary>
        private bool _IsBluetooth = false;

        /// <summary>
        /// 如果是通过蓝牙传输
        /// </summary>
        private BluetoothManager _BM = null;
        /// <summary>
        /// 如果是通过网络传输
        /// </summary>
        private RainProtocol _WS = null;

        /// <summary>
        /// Holds replies for SendStringMessage, keyed by msgid as text. _BM_OnMessage stores a
        /// string frame here when it comes from a non-file connection, has one of the five reply
        /// ops or no op at all, and has a non-empty msgid. SendStringMessage polls for the key and
        /// takes the entry out with TryRemove, so each reply is handed out once. A later frame with
        /// the same msgid overwrites an entry that has not been claimed.
        /// </summary>
        private ConcurrentDictionary<string, string> _SendStringHash = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds binary replies for SendByteMessage, keyed by the decimal msgid read from the frame
        /// header. Only frames from a file connection that carry the FileCertificate marker land
        /// here; other binary frames go straight to the active add-in.
        /// </summary>
        private ConcurrentDictionary<string, byte[]> _SendByteHash = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// 默认使用网络信道
        /// </summary>
        public RainMessager(bool isBluetooth = false)
        {
            // Only the chosen channel is built here and the other field stays null. Members that
            // read _WS directly (WebSocketIsAlive, ConnectionThreadIsAlive, initConnection,
            // IsNetworkOK) therefore need the network channel, and the send-and-wait methods need
            // the Bluetooth one.
            _IsBluetooth = isBluetooth;
            if (isBluetooth)
            {
                // Bluetooth frames pass through _BM_OnMessage, which separates replies from
                // commands before anything reaches processRainmote.
                _BM = new BluetoothManager();
                _BM.OnMessage += _BM_OnMessage;
            }
            else
            {
                _WS = new RainProtocol();
                // Network frames skip the reply tables and go straight to processRainmote.
                _WS.OnMessage += _WS_OnMessage;
            }
        }

        private void _WS_OnMessage(object sender, MessageEventArgs e)
        {
            // A ping frame becomes a synthetic netping command. processRainmote accepts netping
            // and does nothing with it, so pings never reach the default branch that forwards
            // commands to the active client.
            processRainmote(e.IsPing ? "{\"op\":\"netping\"}" : (string)e.Data);
        }
        private void _BM_OnMessage(object sender, MessageEventArgs e)
        {
            // Any exception while sorting a frame (bad JSON, an unexpected sender or data type, a
            // failed cast) lands in the empty catch below, and the frame is dropped.
            try
            {
                string msgID = string.Empty;
                object newData = e.Data;
                string op = string.Empty;
                // String frames are parsed as JSON, and msgid and op become null when the field is
                // absent. For binary frames op stays an empty string.
                if (newData is string)
                {
                    JObject jbody = JObject.Parse((string)newData);
                    msgID = (string)jbody["msgid"];
                    op = (string)jbody["op"];
                }
                else
                {
                    byte[] recv = (byte[])newData;
                    // Binary frames carry a little header. If the Int32 at bytes 8 to 11 is FileCertificate,
                    // the Int32 at bytes 12 to 15 is the msgid, rendered as decimal text so it
                    // matches the string keys used by SendByteMessage. Both values use the machine
                    // byte order of BitConverter. A frame shorter than 16 bytes makes GetRange
                    // throw, and the message is dropped.
                    if (BitConverter.ToInt32(recv.ToList().GetRange(8, 4).ToArray(), 0) == (int)DataTransmissionType.FileCertificate)
                    {
                        msgID = BitConverter.ToInt32(recv.ToList().GetRange(12, 4).ToArray(), 0).ToString();
                    }
                }

                // IsFile on the sending client splits the traffic. Non-file connections carry JSON
                // commands and replies; file connections carry binary payloads.
                if (!((BluetoothClientEx)sender).IsFile)
                {
                    // Handling of logoff goes on past this block. logoff is not one of the reply
                    // ops, so it also reaches processRainmote, which has no case for it and
                    // forwards it to the active client. The disconnect notice itself is shown on
                    // the UI thread, and only while logged in.
                    if (op == "logoff")
                    {
                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                        {
                            if (Globals.ThisAddIn.IsLogin)
                            {
                                Globals.ThisAddIn.HideMsgForm();
                                Globals.ThisAddIn.ShowMsgForm("手机端已断开蓝牙连接", null, RainData.Properties.Resources.String_MESSAGEWINDOW_CLOSEBTN_TEXT, 5);
                            }
                        }));
                    }
                    // The five listed ops, and frames with no op (null), count as replies; every
                    // other op is a command and is handled like network traffic. Example: a frame
                    // with op getjson and msgid 7 skips this branch and is stored under "7". A
                    // frame with op next goes to processRainmote, and the method returns.
                    if (op != null &&
                        op != "putqiniu" &&
                        op != "postjson" &&
                        op != "getjson" &&
                        op != "downloaddata" &&
                        op != "downloadstring")
                    {
                        //处理Rainmote命令
                        processRainmote((string)newData);
                        return;
                    }
                    // A reply without a msgid cannot match any waiting sender, so it is discarded.
                    if (!string.IsNullOrEmpty(msgID))
                    {
                        _SendStringHash[msgID] = (string)newData;
                    }
                }
                else
                {
                    // Binary data without the FileCertificate header is not a reply and is passed
                    // to the active add-in through AddinsServer. A certificate frame is parked for
                    // the waiting SendByteMessage.
                    if (string.IsNullOrEmpty(msgID))
                    {
                        Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, (byte[])newData);
                    }
                    else
                    {
                        _SendByteHash[msgID] = (byte[])newData;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches the channel or, when the mode is unchanged, restarts the Bluetooth link. Each
        /// handler is removed before it is added, so _BM_OnMessage is never attached twice by this
        /// method. hasLogin is only passed on to BluetoothManager.Dispose.
        /// </summary>
        public void SetBluetooth(bool isBluetooth, bool hasLogin)
        {
            if (isBluetooth != _IsBluetooth)
            {
                _IsBluetooth = isBluetooth;
                if (_IsBluetooth)
                {
                    if (_BM == null)
                    {
                        _BM = new BluetoothManager();
                    }
                    _BM.OnMessage -= _BM_OnMessage;
                    _BM.OnMessage += _BM_OnMessage;
                    // The network object is closed but kept, so a later switch back to the network
                    // reuses it instead of creating a new one.
                    if (_WS != null)
                    {
                        _WS.CloseConnection();
                    }
                }
                else
                {
                    // Moving to the network channel detaches and disposes the Bluetooth manager
                    // but keeps the reference. A later switch back to Bluetooth re-attaches the
                    // handler to that same instance.
                    if (_BM != null)
                    {
                        _BM.OnMessage -= _BM_OnMessage;
                        _BM.Dispose(hasLogin);
                    }
                    // An existing _WS is kept as it is; this method does not reopen its
                    // connection.
                    if (_WS == null)
                    {
                        _WS = new RainProtocol();
                        _WS.OnMessage += _WS_OnMessage;
                    }
                }
            }
            else
            {
                // When the same mode is requested again in Bluetooth mode, the manager is disposed
                // with hasLogin and the handler is re-attached to the same instance. In network
                // mode nothing happens.
                if (_IsBluetooth && _BM != null)
                {
                    _BM.Dispose(hasLogin);
                    _BM.OnMessage -= _BM_OnMessage;
                    _BM.OnMessage += _BM_OnMessage;
                }
            }
        }

        public bool IsBluetooth { get { return _IsBluetooth; } }

        /// <summary>
        /// Clears data on whichever channel is current. That channel's object exists after the
        /// constructor or after SetBluetooth has selected it.
        /// </summary>
        public void ClearData()
        {
            if (!_IsBluetooth)
            {
                _WS.ClearData();
            }
            else
            {
                _BM.ClearData();
            }
        }

        public bool WebSocketIsAlive
        {
            get { return _WS.WebSocketIsAlive; }
        }

        /// <summary>
        /// Shuts down both channels if present, not only the current one. The Bluetooth manager is
        /// detached and disposed with false, but neither field is set to null.
        /// </summary>
        public void CloseConnection()
        {
            if (_WS != null) _WS.CloseConnection();
            if (_BM != null)
            {
                _BM.OnMessage -= _BM_OnMessage;
                _BM.Dispose(false);
            }
        }

        /// <summary>
        /// Reconnects only while the network connection thread is running. In Bluetooth mode, or
        /// with the thread stopped, it does nothing.
        /// </summary>
        public void Reconnect()
        {
            if (_WS != null && _WS.ConnectionThreadIsAlive)
                _WS.Reconnect();
        }

        public bool ConnectionThreadIsAlive
        {
            get { return _WS.ConnectionThreadIsAlive; }
        }

        public void initConnection()
        {
            _WS.initConnection();
        }

        public void WSSendRequestLogin(int userID = -1)
        {
        }

        public bool IsNetworkOK
        {
            get { return _WS.IsNetworkOK; }
        }

        /// <summary>
        /// This sends a request over Bluetooth and blocks the calling thread until the reply with
        /// the same msgid arrives or the timeout runs out. The serialized cmd must contain a
        /// "msgid" field (in any case: Utils writes "Msgid"), because the reply is matched by that value. It returns an empty string on
        /// timeout or when the send fails.
        /// </summary>
        public string SendStringMessage(object cmd, string msgId = null, string fileName = null, byte[] msgBytes = null, bool isQiniu = false, int timeout = 15000)
        {
            //i 它是一条需要求证的消息
            string val = JsonConvert.SerializeObject(cmd);
            // The request goes out before the msgid is read back from the same JSON text. If Send
            // reports failure, the wait loop is skipped, and the TryRemove below comes back empty
            // unless a reply with this msgid is already waiting.
            bool success = _BM.Send(val, msgId, fileName, msgBytes, isQiniu);
            string newId = JObject.Parse(val).GetValue("msgid", StringComparison.OrdinalIgnoreCase)?.ToString();
            int cleft = 0;
            // Polls in 100 ms steps. With the default 15000 the loop sleeps 150 times, about 15 s,
            // before cleft reaches the timeout; a timeout of 0 breaks before any sleep. Elapsed
            // time is counted from the sleeps alone, so the real wait can run somewhat longer.
            while (success && !_SendStringHash.ContainsKey(newId))
            {
                if (cleft >= timeout) break;
                cleft += 100;
                System.Threading.Thread.Sleep(100);
            }

            var result = string.Empty;
            // TryRemove reads and clears the entry in one step. A reply is therefore consumed once
            // and cannot satisfy a later request with the same msgid. A reply that arrives between
            // the last poll and this line is still picked up.
            if (_SendStringHash.TryRemove(newId, out string reply))
            {
                result = reply;
            }
            return result;
        }

        /// <summary>
        /// This is the binary counterpart of SendStringMessage. The reply is matched by the "msgid"
        /// inside cmd. It polls every 50 ms until the timeout runs out, and returns null on timeout
        /// or when the send failed.
        /// </summary>
        public byte[] SendByteMessage(object cmd, string msgId = null, string fileName = null, byte[] msgBytes = null, bool isQiniu = false, int timeout = 15000)
        {
            //i 它是一条需要求证的消息
            string val = JsonConvert.SerializeObject(cmd);
            // Same flow as SendStringMessage. The reply comes from _SendByteHash, which holds
            // FileCertificate frames whose header msgid, as decimal text, equals the msgid in cmd.
            bool success = _BM.Send(val, msgId, fileName, msgBytes, isQiniu);
            string newId = JObject.Parse(val).GetValue("msgid", StringComparison.OrdinalIgnoreCase)?.ToString();
            int cleft = 0;
            // Polls in 50 ms steps: the default 15000 gives 300 polls, about 15 s.
            while (success && !_SendByteHash.ContainsKey(newId))
            {
                if (cleft >= timeout) break;
                cleft += 50;
                System.Threading.Thread.Sleep(50);
            }

            byte[] result = null;
            // Consumes the reply so it is returned only once. Null means a timeout, a failed send,
            // or no matching frame.
            if (_SendByteHash.TryRemove(newId, out byte[] reply))
            {
                result = reply;
            }
            return result;
        }

        /// <summary>
        /// Fire-and-forget send over the current channel. Network mode hands the object to WSSend
        /// only while the connection thread runs. Bluetooth mode serializes it to JSON and sends it
        /// only when the string link is connected. In any other state the message is dropped
        /// without an error.
        /// </summary>
        public void Send(object obj)
        {
            if (!IsBluetooth)
            {
                if (_WS != null && _WS.ConnectionThreadIsAlive)
                    _WS.WSSend(obj);
            }
            else if (
            _BM != null && _BM.StringReceiveConnected)
                _BM.Send(JsonConvert.SerializeObject(obj));
        }
        //立即发出，不进入发送队列
        public void SendNow(string cmd)
        {
            // Takes JSON that is already serialized. On the network it uses WSSendNow, which skips
            // the send queue; on Bluetooth it takes the same path as Send.
            if (!IsBluetooth)
            {
                if (_WS != null && _WS.ConnectionThreadIsAlive)
                    _WS.WSSendNow(cmd);
            }
            else if (_BM.StringReceiveConnected)
                _BM.Send(cmd);
        }

        public void SendLogin(string cmd)
        {
            // Login strings go out only over Bluetooth; in network mode this does nothing.
            if (IsBluetooth) _BM.SendLogin(cmd);
        }

        /// <summary>
        /// Dispatches one JSON command by its op. Most cases first check that lessonid or
        /// presentation matches the active lesson or presentation and return otherwise, so commands
        /// for another lesson are ignored. Required fields are read with direct casts: a missing or
        /// unconvertible one throws, and the outer catch drops the whole command. Optional fields
        /// sit in their own try blocks with defaults.
        /// </summary>
        private void processRainmote(string cmd)
        {
            try
            {
                JObject jbody = JObject.Parse(cmd);
                var op = (string)jbody["op"];
                // These locals are shared by several cases below, and each case assigns them
                // before use.
                int pres;
                int curlesson;
                int problemID;
                switch (op)
                {
                    case "tryshowpresentation":
                        // Both slide-show commands act only while a slide show is running.
                        if (!Globals.ThisAddIn.IsSlideShow)
                        {
                            return;
                        }
                        Globals.ThisAddIn.LaunchPresentation();
                        break;
                    case "tryzoomqrcode":
                        if (!Globals.ThisAddIn.IsSlideShow)
                        {
                            return;
                        }
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        Globals.ThisAddIn.ShowQRCode((int)jbody["qrcode"]);
                        break;
                    case "next":
                        // Slide navigation is accepted only for the presentation on screen. The UI
                        // work runs synchronously on the add-in's dispatcher with its own catch,
                        // so a failure there is not reported back.
                        if (Globals.ThisAddIn.ActivePres == null || Globals.ThisAddIn.ActivePres.PresentationID != (int)jbody["presentation"]) return;
                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                // HideAll runs first so any overlay is closed before the slide
                                // changes.
                                Globals.ThisAddIn.HideAll(false);
                                Globals.ThisAddIn.SlideShowWnd_ViewNext();
                            }
                            catch
                            {
                            }
                        }));
                        break;
                    case "prev":
                        if (Globals.ThisAddIn.ActivePres == null || Globals.ThisAddIn.ActivePres.PresentationID != (int)jbody["presentation"]) return;
                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                Globals.ThisAddIn.HideAll(false);
                                Globals.ThisAddIn.SlideShowWnd_ViewPrevious();
                            }
                            catch
                            {
                            }
                        }));
                        break;
                    case "navtoslide":
                        if (Globals.ThisAddIn.ActivePres == null || Globals.ThisAddIn.ActivePres.PresentationID != (int)jbody["presentation"]) return;
                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                Globals.ThisAddIn.HideAll(false);
                                // navtoslide is not carried out here. After the overlays are
                                // hidden, the raw command is handed to the active client.
                                Globals.ThisAddIn.SendToActiveClient(cmd);
                            }
                            catch
                            {
                            }
                        }));
                        break;
                    case "endshow":
                        if (Globals.ThisAddIn.ActivePres == null || Globals.ThisAddIn.ActivePres.PresentationID != (int)jbody["presentation"]) return;
                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                Globals.ThisAddIn.SlideShowWnd_EndShow();
                            }
                            catch
                            {
                            }
                        }));
                        break;
                    case "postproblemresult":
                        problemID = (int)jbody["problemid"];
                        // Results for a problem other than the current one are ignored.
                        if (!RainProtocol.CheckProblemID(problemID)) return;
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        // showresult defaults to true. A missing or non-boolean field throws in
                        // the cast below and leaves that default in place.
                        bool showresult = true;
                        try
                        {
                            showresult = (bool)jbody["showresult"];
                        }
                        catch
                        {
                        }
                        Globals.ThisAddIn.ShowColumnChart(problemID, showresult);
                        break;
                    case "postquizresult":
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        Globals.ThisAddIn.ShowQuizResult((int)jbody["quizid"]);
                        break;
                    case "displayname":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // The phone sends hide. The add-in stores the opposite as
                        // show_user_profile in the user's config and then applies it.
                        Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile = !(bool)jbody["hide"];
                        Globals.ThisAddIn.ShowProfile(Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile);
                        break;
                    case "turnondanmu":
                        // Only a real change of state is acted on, so a repeated command does not
                        // switch the comments twice.
                        if (!Globals.ThisAddIn.ActiveLesson.DanmuOn)
                        {
                            Globals.ThisAddIn.SetDanmuMenu(true);
                            Globals.ThisAddIn.TurnOnDanmu(true, false);
                        }
                        break;
                    case "turnoffdanmu":
                        if (Globals.ThisAddIn.ActiveLesson.DanmuOn)
                        {
                            Globals.ThisAddIn.SetDanmuMenu(false);
                            Globals.ThisAddIn.TurnOnDanmu(false, false);
                        }
                        // Leftover comments are cleared only when the comment-wall page is on screen.
                        if (Globals.ThisAddIn.GetNWinPage() == Rain.NTWin.DanmakuCurtain_Ctrl) // 在弹幕界面上
                        {
                            Globals.ThisAddIn.ClearDanmaku();
                        }
                        break;
                    case "newdanmu":
                        // A new comment is drawn only while comments are on and the comment-wall
                        // page is showing; otherwise it is discarded.
                        if (Globals.ThisAddIn.ActiveLesson.DanmuOn && Globals.ThisAddIn.GetNWinPage() == Rain.NTWin.DanmakuCurtain_Ctrl) //在弹幕界面上
                        {
                            Globals.ThisAddIn.NewDanmaku((string)jbody["danmu"]);
                        }
                        break;
                    case "systemdanmu":
                        // System comments appear even when comments are off. The curtain is opened
                        // first, then the text is posted.
                        if (!Globals.ThisAddIn.ActiveLesson.DanmuOn)
                        {
                            Globals.ThisAddIn.ShowDanmakuCurtain(false, false);
                        }
                        Globals.ThisAddIn.NewDanmaku((string)jbody["danmu"]);
                        break;
                    case "hello":
                        try
                        {
                            // When the greeting names the active lesson, the comment switch is
                            // synced with the phone. DanmuOn and the menu are set directly,
                            // without TurnOnDanmu, so the comment window itself is not opened or
                            // closed here. Every field is optional, and a bad value leaves the
                            // state unchanged.
                            if (jbody["lessonid"] != null)
                            {
                                int lessonID = (int)jbody["lessonid"];

                                if (Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID == lessonID)
                                {
                                    try
                                    {
                                        if (jbody["danmu"] != null)
                                        {
                                            bool danmuOn = (bool)jbody["danmu"];
                                            if (Globals.ThisAddIn.ActiveLesson.DanmuOn != danmuOn)
                                            {
                                                Globals.ThisAddIn.ActiveLesson.DanmuOn = danmuOn;
                                                Globals.ThisAddIn.SetDanmuMenu(danmuOn);

                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "unlockproblem":
                    case "extendtime":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // The problem id sits in the nested problem object under prob. If that
                        // problem is not the current one, the command stops before it is
                        // forwarded.
                        if (!RainProtocol.CheckProblemID((int)jbody["problem"]["prob"])) return;
                        try
                        {
                            // The client gets the command before the timer is set, and a failure
                            // while forwarding does not stop the timer.
                            Globals.ThisAddIn.SendToActiveClient(cmd);
                        }
                        catch
                        {
                        }
                        // 开始计时
                        DateTime curTime;
                        try
                        {
                            // dt is milliseconds since the Unix epoch. The start is then shifted
                            // by DateTime.Now minus Utils.GetServerDateTime, so the local
                            // countdown lines up with the server. Example: if that difference is
                            // 2000 ms, a start of 10:00:00 becomes 10:00:02. A missing or bad dt
                            // falls back to UtcNow.
                            curTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)jbody["problem"]["dt"]);
                            curTime = curTime.AddMilliseconds((DateTime.Now - Utils.GetServerDateTime()).TotalMilliseconds);  //让时间在本机上也是准确的

                        }
                        catch
                        {
                            curTime = DateTime.UtcNow;
                        }
                        DateTime? end = null;
                        try
                        {
                            // limit is in seconds. Any value below 0 leaves end null, meaning no
                            // end, and so does a missing field. Example: limit 60 with the start
                            // above gives an end of 10:01:02.
                            var limit = (int)jbody["problem"]["limit"];
                            if (limit > -1)
                            {
                                end = curTime.AddSeconds(limit);
                            }
                        }
                        catch
                        {
                        }
                        Globals.ThisAddIn.SetProblemTime(true, end, curTime);
                        break;
                    case "problemfinished":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // The timer is stopped by calling SetProblemTime with an end of now and no
                        // start. The command goes to the client whether or not the problem is
                        // current.
                        if (RainProtocol.CheckProblemID((int)jbody["prob"])) //这次确实是当前题题目的计时开始了
                        {
                            Globals.ThisAddIn.SetProblemTime(true, DateTime.UtcNow, null); //停止计时器
                        }
                        Globals.ThisAddIn.SendToActiveClient(cmd);
                        break;
                    case "closeproblemresult":
                        // The chart is hidden only for the current problem.
                        if (!RainProtocol.CheckProblemID((int)jbody["problemid"])) return;
                        Globals.ThisAddIn.HideColumnChart(); break;
                    case "closequizresult":
                        Globals.ThisAddIn.HideQuizResult();
                        break;
                    case "problemresult":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        Globals.ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer = (bool)jbody["show"];
                        Globals.ThisAddIn.ShowAnswer(Globals.ThisAddIn.ActiveUser.PPT_Config_Data.problem_show_answer);
                        break;
                    case "loginsuccess":
                        // The command is forwarded to the client first. A failure inside
                        // LoginSuccess is swallowed and does not undo the forward.
                        Globals.ThisAddIn.SendToActiveClient(cmd);
                        try
                        {
                            Globals.ThisAddIn.LoginSuccess(cmd, (string)jbody["loginid"]);
                        }
                        catch
                        {
                        }
                        break;
                    case "return":
                        // This is a delivery receipt. It only counts when it matches the 1-based
                        // number of the last network message sent, and it marks that outgoing
                        // message (at messageSendIndex - 1) with status 1.
                        if (_WS != null && (int)jbody["messageid"] == _WS.messageSendIndex) //回执
                        {
                            MessageStatus.ChangeStatus(_WS.messageOutList[_WS.messageSendIndex - 1], 1);
                        }
                        break;
                    case "simplemessage":
                        //显示消息对话框  { "op":"simplemessage", "uid":学生uid, "content":"文本内容", "msgid":消息编号 }
                        Globals.ThisAddIn.ShowMessage((string)jbody["content"]);
                        break;
                    case "speedtest":
                        Globals.ThisAddIn.SpeedTest((string)jbody["msgid"], (string)jbody["recieved"]);
                        break;

                    case "closemask":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        var maskType = (string)jbody["type"];
                        // type picks which overlay to hide. An unknown type hides nothing, but the
                        // close is still reported back below.
                        switch (maskType)
                        {
                            case "all":
                                Globals.ThisAddIn.HideAll(false);
                                break;
                            case "call":
                                Globals.ThisAddIn.HideRollCall(false);
                                break;
                            case "post":
                                Globals.ThisAddIn.HidePost(false);
                                break;
                            case "danmu":
                                Globals.ThisAddIn.HideDanmu(false);
                                break;
                            case "subjective":
                                Globals.ThisAddIn.HideSubjReply(false);
                                break;
                        }
                        // The report echoes the phone's msgid when one was sent, and null
                        // otherwise. A msgid that cannot convert to int throws in the cast, and no
                        // report is sent.
                        if (jbody["msgid"] != null)
                        {
                            RainProtocol.WSSend_ClosedMask(curlesson, (int)jbody["msgid"], maskType);
                        }
                        else
                        {
                            RainProtocol.WSSend_ClosedMask(curlesson, null, maskType);
                        }
                        break;
                    case "signin":
                        {
                            curlesson = (int)jbody["lessonid"];
                            if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                            // The int and long fields (uid, lessonid, order, dt) are required. The
                            // string fields may be absent and become null.
                            var student = new StudentInfo((int)jbody["uid"], (string)jbody["sid"], (string)jbody["name"], (string)jbody["nickname"], (string)jbody["avatar"], (int)jbody["lessonid"], (int)jbody["order"], (long)jbody["dt"]);
                            Globals.ThisAddIn.Participations.Add(student);
                        }
                        break;
                    case "callwakeup":
                        {
                            // The wake-up runs in this order: start refreshing the participant
                            // list, request page 0 of the called list with a fresh message id,
                            // show the ready screen, then report the wake-up with the current
                            // participant count.
                            curlesson = (int)jbody["lessonid"];
                            if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                            Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                            Globals.ThisAddIn.Participations.StartUpdateList();
                            Rain.SignInList.CalledList(curlesson, RainProtocol.NewMsgID(), 0, Rain.SignInList.CalledListPageSize);
                            //准备开始签到
                            Globals.ThisAddIn.ShowRollCallReady();
                            if (jbody["msgid"] != null)
                            {
                                Rain.SignInList.CallWokeUp(curlesson, (int)jbody["msgid"], Globals.ThisAddIn.Participations.Count);
                            }
                            else
                            {
                                Rain.SignInList.CallWokeUp(curlesson, null, Globals.ThisAddIn.Participations.Count);
                            }
                        }
                        break;
                    case "callstart":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // Unlike the other cases, msgid is used here only when it is an integer
                        // token. Any other type, such as a string, is passed as null instead of
                        // being converted.
                        if (jbody["msgid"] != null && jbody["msgid"].Type == JTokenType.Integer)
                        {
                            Globals.ThisAddIn.ShowRollCallStart(curlesson, (int)jbody["msgid"]);
                        }
                        else
                        {
                            Globals.ThisAddIn.ShowRollCallStart(curlesson, null);
                        }
                        break;
                    case "callpause":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        int uid = (int)jbody["uid"];
                        long dt = (long)jbody["dt"];
                        // A uid with no sign-in record yet is added first, built from the fields
                        // in this same message. A uid that is already signed in is not added
                        // again.
                        if (!Globals.ThisAddIn.Participations.SignedIn(uid))
                        {
                            var student = new StudentInfo(uid, (string)jbody["sid"], (string)jbody["name"], (string)jbody["nickname"], (string)jbody["avatar"], curlesson, (int)jbody["order"], dt);
                            Globals.ThisAddIn.Participations.Add(student);
                        }
                        if (jbody["msgid"] != null)
                        {
                            Globals.ThisAddIn.RollStop(curlesson, (int)jbody["msgid"], uid, dt);
                        }
                        else
                        {
                            Globals.ThisAddIn.RollStop(curlesson, null, uid, dt);
                        }
                        break;
                    case "calledlist":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // Items without a uid are skipped. count, page and size are passed on
                        // exactly as the phone sent them.
                        List<int> list = new List<int>();
                        var arr = (JArray)jbody["calledlist"];
                        if (arr.Count > 0)
                        {
                            foreach (JObject item in arr)
                            {
                                if (item != null && item["uid"] != null)
                                {
                                    list.Add((int)item["uid"]);
                                }
                            }
                        }
                        Globals.ThisAddIn.Participations.UpdateCalledList((int)jbody["count"], (int)jbody["page"], (int)jbody["size"], list);
                        break;
                    case "showdanmu":
                        //显示弹幕界面
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        // danmuid and msgid are required here: a missing msgid drops the command,
                        // unlike closemask and callpause, which accept its absence.
                        int danmuID = (int)jbody["danmuid"];
                        var danmuText = (string)jbody["danmu"];
                        int msg = (int)jbody["msgid"];
                        Globals.ThisAddIn.ShowDanmuStill(curlesson, danmuID, danmuText, msg);
                        break;
                    case "showpost":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        int postID = (int)jbody["postid"];
                        // hide is optional. When it is missing, the show_user_profile value stored
                        // by earlier commands is used.
                        try
                        {
                            Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile = !(bool)jbody["hide"];
                        }
                        catch
                        {
                        }
                        Globals.ThisAddIn.ShowPost(curlesson, postID, Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile);
                        break;
                    case "postshown":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        int shownPostID = (int)jbody["postid"];
                        bool sent = (bool)jbody["sent"];
                        Globals.ThisAddIn.PostSend(curlesson, shownPostID, sent);
                        break;
                    case "sendpost":    //学生端发来的调查表
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // The post id is nested under post, and a post sent from a student is
                        // always reported as sent.
                        int sentPostID = (int)jbody["post"]["postid"];
                        Globals.ThisAddIn.PostSend(curlesson, sentPostID, true);
                        break;
                    case "showsproblem":
                        curlesson = (int)jbody["lessonid"];
                        // msgid is read before the lesson check, so a command without it is
                        // dropped even when it is for another lesson.
                        int msgidOfSproblem = (int)jbody["msgid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        try
                        {
                            Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile = !(bool)jbody["hide"];
                        }
                        catch
                        {
                        }
                        Globals.ThisAddIn.DoRainUSBDeviceChanged(false);
                        int reSubjQuesID = (int)jbody["spid"];
                        Globals.ThisAddIn.ShowSubjQuesReply(curlesson, reSubjQuesID, msgidOfSproblem, Globals.ThisAddIn.ActiveUser.PPT_Config_Data.show_user_profile);
                        break;
                    case "sproblemshown":
                        curlesson = (int)jbody["lessonid"];
                        int msgidOfSproblem5 = (int)jbody["msgid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        int shownReSubjQuesID = (int)jbody["spid"];
                        bool replySent = (bool)jbody["sent"];
                        Globals.ThisAddIn.SubjQuesReplySend(curlesson, shownReSubjQuesID, replySent);
                        break;
                    case "sendsproblem":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // As with sendpost, the id is nested (problem, then spid) and the reply is
                        // marked as sent.
                        int sentReSubjQuesID = (int)jbody["problem"]["spid"];
                        Globals.ThisAddIn.SubjQuesReplySend(curlesson, sentReSubjQuesID, true);
                        break;
                    case "lessonfinished":
                        curlesson = (int)jbody["lessonid"];
                        // Lesson data is cleared on the UI thread only for the active lesson, with
                        // a second null check inside the dispatched action. The command is
                        // forwarded to the client whether or not the lesson matched.
                        if (Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID == curlesson)
                        {
                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    if (Globals.ThisAddIn.ActiveLesson != null)
                                    {
                                        Globals.ThisAddIn.ClearLessonData();
                                    }
                                }
                                catch
                                {
                                }
                            }));
                        }
                        Globals.ThisAddIn.SendToActiveClient(cmd);
                        break;
                    case "forcequit":
                        // Logout runs only when logged in; the command reaches the client either
                        // way.
                        if (Globals.ThisAddIn.IsLogin)
                        {
                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    Globals.ThisAddIn.LogoutOps();
                                }
                                catch
                                {
                                }
                            }));
                        }
                        Globals.ThisAddIn.SendToActiveClient(cmd);
                        break;
                    case "newquiz":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        // Every quiz field except type and title is required. Those two are read
                        // as strings and may be null.
                        JObject quizObj = (JObject)jbody["quiz"];
                        Rain.QuizNew quiz = new Rain.QuizNew();
                        quiz.Type = (string)quizObj["type"];
                        quiz.Paperid = (int)quizObj["paperid"];
                        quiz.Quiz = (int)quizObj["quiz"];
                        quiz.Title = (string)quizObj["title"];
                        quiz.Total = (int)quizObj["total"];
                        quiz.Dt = (long)quizObj["dt"];
                        try
                        {
                            // The publish time uses the same conversion as the problem timer:
                            // epoch milliseconds, then shifted by the difference between the local
                            // clock and the server clock.
                            quiz.PublishTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(quiz.Dt);
                            quiz.PublishTime = quiz.PublishTime.AddMilliseconds((DateTime.Now - Utils.GetServerDateTime()).TotalMilliseconds);
                        }
                        catch
                        {
                            quiz.PublishTime = DateTime.UtcNow; // 出错的，那就按现在算吧
                        }
                        Globals.ThisAddIn.QuizSended(quiz);
                        break;
                    case "quizfinished":
                        curlesson = (int)jbody["lessonid"];
                        if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != curlesson) return;
                        int quizid = (int)jbody["quizid"];
                        Globals.ThisAddIn.QuizFinished(quizid);
                        break;
                    case "videocontrol":
                        try
                        {
                            // All fields are read inside this try. If any of them is missing, the
                            // catch below forwards the command to the active client instead.
                            pres = (int)jbody["pres"];
                            curlesson = (int)jbody["lessonid"];
                            int mid_slide = (int)jbody["sid"];//所属幻灯id
                            int mid_shape = (int)jbody["pptshapeid"];//形状id
                            string status = (jbody["status"]).ToString();
                            // Acts only when status is change, for the active presentation and
                            // lesson, while the show is running. Other statuses or mismatches do
                            // nothing and are not forwarded.
                            if (Globals.ThisAddIn.ActivePres != null && Globals.ThisAddIn.ActivePres.PresentationID == pres && Globals.ThisAddIn.ActivePres.LessonID == curlesson && Globals.ThisAddIn.IsSlideShow && status == "change")
                            {
                                Rain.Data.Lesson.Shape moocShape = null;
                                // CurrentSlideIndex is 1-based and Slides is 0-based: index 3
                                // reads Slides[2]. The range check accepts 1 to Slides.Count, so 0
                                // or a larger index leaves moocShape null.
                                int index = Globals.ThisAddIn.CurrentSlideIndex;
                                if (Globals.ThisAddIn.ActivePres.Slides.Count >= index && index > 0)
                                {
                                    EvdeTix.Lesson.Slide slide = Globals.ThisAddIn.ActivePres.Slides[index - 1];
                                    if (slide.SlideID == mid_slide)
                                    {
                                        foreach (var obj in slide.Shapes)
                                        {
                                            // Only a shape with the matching PPTShapeId that is
                                            // also marked IsMOOC counts, and the first such shape
                                            // is used.
                                            if (obj.PPTShapeId == mid_shape && obj.IsMOOC)
                                            {
                                                moocShape = obj;
                                                break;
                                            }
                                        }
                                    }

                                }
                                if (moocShape != null)
                                {
                                    try
                                    {
                                        string state = null;
                                        // DoTouchItem runs synchronously on the dispatcher. state
                                        // is captured from the lambda and stays null if the call
                                        // throws.
                                        Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                state = Globals.ThisAddIn.DoTouchItem(moocShape);// 总会在UI线程里运行的
                                            }
                                            catch { }
                                        }));
                                        // A non-empty state is reported at once through SendNow on
                                        // the add-in's messager, bypassing the queue. An empty
                                        // state ends handling without forwarding anything.
                                        if (!string.IsNullOrEmpty(state))
                                        {
                                            Globals.ThisAddIn.RainMessager.SendNow(JsonConvert.SerializeObject(new { op = "videostatuschanged", lessonid = curlesson, pres, sid = mid_slide, pptshapeid = mid_shape, status = state }));

                                        }
                                        else
                                        {
                                            return;
                                        }

                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // When the slide or shape is not found locally, the client
                                    // gets the original command.
                                    Globals.ThisAddIn.SendToActiveClient(cmd);

                                }
                            }
                        }
                        catch
                        {
                            Globals.ThisAddIn.SendToActiveClient(cmd);
                        }
                        break;
                    // Heartbeats, including the netping built from network pings, are ignored here
                    // so the default branch does not forward them.
                    case "netping":
                        break;
                    case "xintiao":
                        break;
                    default:
                        // Any op without its own case reaches the active client unchanged.
                        Globals.ThisAddIn.SendToActiveClient(cmd);
                        break;
                }
            }
            catch
            {
            }
        }
    }
}
