/*
 * Keeps one WebSocket session to the server alive for the add-in, using two background threads and
 * a shared outgoing queue. The connection thread (StartConnect) builds a socket and sends a hello
 * that describes the current user, lesson and slide. It then sleeps on _locker, and each time it
 * wakes it flushes messageOutList from messageSendIndex and sends a heartbeat if the heartbeat
 * thread has flagged one. Socket close or error events, a network change, WSSend and each
 * heartbeat tick pulse _locker to wake it. When its retries run out it announces a reconnect and
 * waits on _retryLocker until Reconnect pulses it; the static helpers build small outgoing
 * messages and message IDs.
 */
#pragma warning disable CS0162
#pragma warning disable CS0219

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using Rain;
using Rain.Remote;
using Rain.Data;
using System.IO;
using Newtonsoft.Json;
using Rain.Conf;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Windows;
using System.Runtime;

namespace EvdeTix
{
    /// <summary>
    /// 教师机客户端与Rain 服务器通信协议管理类
    /// </summary>
    public class RainProtocol
    {
        #region 字段
        /// <summary>
        /// Signature of the OnMessage event, which passes on every message the current socket
        /// receives, with the socket as sender.
        /// </summary>
        public delegate void OnMessageHandler(object sender, Rain.Remote.MessageEventArgs e);
        /// <summary>
        /// Raised from ws_OnMessage on the socket's own thread, not on the UI dispatcher.
        /// </summary>
        public event OnMessageHandler OnMessage;

        /// <summary>
        /// The current socket; InitWS replaces it on every connection attempt, and the older
        /// instance is only detached from the handlers.
        /// </summary>
        private Rain.Remote.WebSocket ws;
        private Thread conThread;
        private Thread heartBeatThread;
        /// <summary>
        /// Static, so all instances share it; it guards the queue, the send loop and the flags
        /// below, and is the monitor that the connection thread waits on between sends.
        /// </summary>
        private static readonly object _locker = new object();  //定义锁
        /// <summary>
        /// Held by the connection thread for its whole retry loop, and released only inside
        /// Monitor.Wait(_retryLocker), which is the only window in which Reconnect can take it.
        /// </summary>
        private static readonly object _retryLocker = new object();  //定义重试锁
        /// <summary>
        /// False once the socket reports close or error, or the network goes down; it ends the send
        /// loop so that the retry loop reconnects.
        /// </summary>
        private bool _wsNoError;
        public const int MAX_RETRY = 3;
        /// <summary>
        /// Attempts made in the current round; the loop stops at MAX_RETRY, and a successful
        /// connect sets it back to 0.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// Set by the heartbeat thread, cleared by the connection thread after it sends a
        /// heartbeat.
        /// </summary>
        private bool xintiaoNeeded;
        /// <summary>
        /// Sent as xintiaocnt and incremented after each heartbeat, so the first heartbeat carries
        /// 0; stopHeartBeat and ClearData reset it.
        /// </summary>
        private int heartbeatCount;
        //服务器 client 消息发送机制
        //发送消息包，加入按序发送机制
        /// <summary>
        /// 已经处理的消息列表
        /// </summary>
        public List<MessageOut> messageOutList;
        /// <summary>
        /// 已经处理消息的索引号
        /// </summary>
        public int messageSendIndex;

        /// <summary>
        /// Static counter behind NewMsgID, shared by every instance.
        /// </summary>
        private static int _msgID = 0;

        /// <summary>
        /// 网络是否正常，是否连接上
        /// </summary>
        public bool IsNetworkOK = true;
        #endregion

        #region 构造函数

        public RainProtocol()
        {
            // Holds every queued message, sent or not; messageSendIndex marks the first unsent
            // one.
            messageOutList = new List<MessageOut>();
            _wsNoError = true;

            try
            {
                // If the query throws, IsNetworkOK keeps its initial true.
                IsNetworkOK = NetworkInterface.GetIsNetworkAvailable();
            }
            catch 
            {                
            }

            //网络监听
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
        }

        #endregion

        #region 连接管理方法
        /// <summary>
        /// 检查网络是否连接正常的事件
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Always recorded, but it is acted on only while the user is logged in or the login
            // window is showing.
            IsNetworkOK = e.IsAvailable;          
            if (Globals.ThisAddIn.IsLogin || Globals.ThisAddIn.ShowingLogin)
            {
                if (e.IsAvailable)
                {
                    // Network back: hides the prompt and wakes the connection thread if it is
                    // parked after running out of retries.
                    this.Reconnect();
                }
                else
                {
                    lock (_locker)
                    {
                        _wsNoError = false;
                        // Together with _wsNoError = false this ends the send loop, and it also
                        // stops the retry loop from trying again, so the connection thread goes
                        // straight to its reconnect prompt and waits for Reconnect.
                        retryCount = MAX_RETRY;
                        Monitor.PulseAll(_locker);
                    }
                }
            }
        }

        /// <summary>
        /// 初始化心跳线程
        /// </summary>
        private void initHeartBeat()
        {
            // Only one heartbeat thread is started; a second call while it is alive does nothing.
            if (heartBeatThread == null || !heartBeatThread.IsAlive)
            {
                heartBeatThread = new Thread(new ThreadStart(StartHeartBeat));
                heartBeatThread.Start();
            }
        }

        /// <summary>
        /// 开始运行心跳线程
        /// </summary>
        private void StartHeartBeat()
        {
            // Runs until aborted by stopHeartBeat; it never sends anything itself, it only sets
            // xintiaoNeeded and wakes the connection thread.
            while (true)
            {
                //每30秒发一次
                Thread.Sleep(30000);
                lock (_locker)
                {
                    if (ws != null && ws.IsConnected)
                    {
                        if (messageOutList.Count > 0)
                        {
                            //如果距离最后发送时间超过30秒，则发心跳
                            TimeSpan ts = DateTime.Now.Subtract(messageOutList[messageOutList.Count - 1].TimeStamp);
                            if (ts.TotalMilliseconds > 30000)
                            {
                                xintiaoNeeded = true;
                            }
                        }
                        else
                        {
                            xintiaoNeeded = true;
                        }
                    }
                    // Pulsed on every tick, even when disconnected, so the send loop also rechecks
                    // the socket state at least every 30 s.
                    Monitor.PulseAll(_locker);
                }
            }
        }

        /// <summary>
        /// 停止心跳线程
        /// </summary>
        private void stopHeartBeat()
        {
            // The field is cleared, so initHeartBeat starts a new heartbeat thread even while this
            // one is still ending.
            if (heartBeatThread != null)
            {
                heartBeatThread.Abort();
                heartBeatThread = null;
            }
            // The count restarts at 0 with the next heartbeat thread.
            heartbeatCount = 0;
            xintiaoNeeded = false;
        }

        /// <summary>
        /// 初始化连接线程
        /// </summary>
        public void initConnection()
        {
            //如果没有线程在运行。重新加载新的线程
            if (!ConnectionThreadIsAlive)
            {
                // A fresh connection thread starts with a full set of attempts.
                retryCount = 0;
                conThread = new Thread(new ThreadStart(StartConnect));
                conThread.Start();
            }
            // Runs even when a connection thread already exists, so the heartbeat thread is
            // restored after stopHeartBeat.
            initHeartBeat();
        }

        /// <summary>
        /// 检查是否正确连接
        /// </summary>
        public bool CheckConnection
        {
            get
            {
                // True only when the connection thread is running and the current socket reports
                // alive.
                return this.ConnectionThreadIsAlive && this.WebSocketIsAlive;
            }
        }

        /// <summary>
        /// 如果连接线程正在运行
        /// </summary>
        public bool ConnectionThreadIsAlive
        {
            get
            {
                return conThread != null && conThread.IsAlive;
            }
        }

        /// <summary>
        /// 如果WewSocket正在运行
        /// </summary>
        public bool WebSocketIsAlive
        {
            get
            {
                return ws != null && ws.IsAlive;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void CloseConnection() {
            // The heartbeat thread stops first, so it no longer pulses while the connection is
            // being torn down.
            stopHeartBeat();
            if (ConnectionThreadIsAlive)
            {
                conThread.Abort();
            }
            retryCount = 0;
            if (ws != null)
            {
                // Handlers are removed before Close, so the close event of this socket does not
                // reach ws_OnClose.
                ClearWS();
                if (ws.IsConnected)
                {
                    ws.Close();
                }
            }
        }

        /// <summary>
        /// 初始化 WebSocket 实例
        /// </summary>
        private void InitWS()
        {
            // Detaches the old socket first, so late close or error events from it cannot clear
            // _wsNoError for the new socket.
            ClearWS();
            Globals.ThisAddIn.log("EvdeTix try connect " + Config.WS_HOST, Config.LogLevel.DEBUG);
            ws = new Rain.Remote.WebSocket(Config.WS_HOST);

            // With USEIEPROXY set, the system default proxy is read, but SetProxy is passed the
            // null locals declared here; otherwise the proxy is cleared explicitly.
            if (Config.USEIEPROXY)
            {
                string proxyStr = null;
                string proxyUser = null, proxyPassword = null;
                try
                {
                    //使用代理
                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    NetworkCredential iecredential = null;
                    if (proxy != null)
                    {
                        //IE上次使用的代理等
                        iecredential = proxy.Credentials as NetworkCredential;
                    }
                }
                catch
                {
                }
                ws.SetProxy(proxyStr, proxyUser, proxyPassword);
            }
            else
            {
                ws.SetProxy(null, null, null);
            }

            // The trace log is only written when both debug flags are set.
            if (Config.IS_DEBUG && Config.SAVEFILEFORDEBUGLOG)
            {
                try
                {
                    //创建或获取临时文件目录
                    string dataFile = null;
                    try
                    {
                        // Uses the user's Personal folder, creating it if needed, and falls back
                        // to the temp folder if that lookup throws.
                        dataFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                    }
                    catch
                    {
                        dataFile = Path.GetTempPath();
                    }
                    // The log goes to an EvdeTix subfolder, ws.debug.log, at TRACE level; if the
                    // folder cannot be created, the error is ignored and the outer catch absorbs
                    // any failure to set the log file.
                    dataFile = Path.Combine(dataFile, "EvdeTix");
                    if (!Directory.Exists(dataFile))
                    {
                        try
                        {
                            Directory.CreateDirectory(dataFile);
                        }
                        catch
                        {
                        }
                    }
                    ws.Log.File = Path.Combine(dataFile, "ws.debug.log");
                    ws.Log.Level = Rain.Remote.LogLevel.TRACE;
                }
                catch (ThreadAbortException te)
                {
                    // Rethrown so that an Abort from CloseConnection is not absorbed by the
                    // catch-all below.
                    throw te;
                }
                catch
                {
                }
            }

            ws.OnMessage += new EventHandler<Rain.Remote.MessageEventArgs>(ws_OnMessage);
            ws.OnError += new EventHandler<Rain.Remote.ErrorEventArgs>(ws_OnError);
            ws.OnClose += new EventHandler<CloseEventArgs>(ws_OnClose);
            ws.EmitOnPing = true;
        }

        private void ws_OnClose(object sender, CloseEventArgs e)
        {
            lock (_locker)
            {
                // Ends the send loop; after being woken, the connection thread leaves its wait and
                // begins the next retry.
                _wsNoError = false;
                Monitor.PulseAll(_locker);
            }
        }

        private void ws_OnError(object sender, Rain.Remote.ErrorEventArgs e)
        {
            lock (_locker)
            {
                // Handled the same way as a close: the connection thread wakes and begins the next
                // retry.
                _wsNoError = false;
                Monitor.PulseAll(_locker);
            }
        }

        private void ws_OnMessage(object sender, Rain.Remote.MessageEventArgs e)
        {
            if (OnMessage != null)
            {
                // Forwards the socket's own sender and arguments unchanged.
                OnMessage(sender, e);
            }
        }

        /// <summary>
        /// 清空websocket事件监听
        /// </summary>
        private void ClearWS()
        {
            if (ws != null)
            {
                // A new delegate made from the same method and target equals the one added in
                // InitWS, so these lines do remove the subscriptions.
                ws.OnMessage -= new EventHandler<Rain.Remote.MessageEventArgs>(ws_OnMessage);
                ws.OnError -= new EventHandler<Rain.Remote.ErrorEventArgs>(ws_OnError);
                ws.OnClose -= new EventHandler<CloseEventArgs>(ws_OnClose);
            }
        }

        /// <summary>
        /// 开始连接
        /// </summary>
        public void StartConnect()
        {
            // Never returns on its own; CloseConnection ends it by aborting the thread.
            while (true)
            {
                lock (_retryLocker)
                {
                   // One round allows up to MAX_RETRY attempts per server index. From index 0 it
                   // tries three times, switches to index 1 and tries three more, then sets the
                   // index back to 0 and leaves the loop; starting from index 1 gives only three.
                   while (retryCount < MAX_RETRY)
                    {
                        retryCount++;
                        try
                        {
                            InitWS();
                            ws.Connect();
                            // Connect can return without a connection instead of throwing; that
                            // case is handled by the retryCount check below.
                            if (ws.IsConnected)
                            {
                                // The hello has three forms: full lesson and slide state when a
                                // lesson and a presentation are active, only the lesson ID when a
                                // lesson is active without a presentation, and user identity only
                                // when logged in without a lesson. With none of these, no hello is
                                // sent but the socket still counts as connected.
                                if ((Globals.ThisAddIn.ActiveLesson != null) && (Globals.ThisAddIn.ActiveLesson.ID > 0))
                                {
                                    if ((Globals.ThisAddIn.ActivePres != null) && (Globals.ThisAddIn.ActivePres.PresentationID != null) && (Globals.ThisAddIn.ActivePres.PresentationID > 0))
                                    {
                                        int slideID = 0;
                                        try
                                        {
                                            // CurrentSlideIndex is 1-based and Slides is 0-based;
                                            // if the lookup fails, slideID stays 0.
                                            slideID = Globals.ThisAddIn.ActivePres.Slides[Globals.ThisAddIn.CurrentSlideIndex - 1].SlideID;
                                        }
                                        catch
                                        {

                                        }
                                        ws.Send(JsonConvert.SerializeObject(new
                                        {
                                            action = "hello",
                                            source = "addin",
                                            userID = Globals.ThisAddIn.ActiveUser.UserID,
                                            auth = Globals.ThisAddIn.ActiveUser.Auth,
                                            ver = "1.3",
                                            lessonID = Globals.ThisAddIn.ActiveLesson.ID,
                                            lesson_status = Globals.ThisAddIn.GetStatusCode("call"),
                                            presentationID = Globals.ThisAddIn.ActivePres.PresentationID,
                                            slideIndex = Globals.ThisAddIn.CurrentSlideIndex,
                                            slideID
                                        }));
                                    }
                                    else
                                    {
                                        ws.Send(JsonConvert.SerializeObject(new
                                        {
                                            action = "hello",
                                            source = "addin",
                                            userID = Globals.ThisAddIn.ActiveUser.UserID,
                                            auth = Globals.ThisAddIn.ActiveUser.Auth,
                                            ver = "1.3",
                                            lessonID = Globals.ThisAddIn.ActiveLesson.ID
                                        }));
                                    }
                                    // After a hello with a lesson, the participation list refresh
                                    // starts and the first page of the called list is requested
                                    // with a new message ID.
                                    Globals.ThisAddIn.Participations.StartUpdateList();
                                    SignInList.CalledList(Globals.ThisAddIn.ActiveLesson.ID, NewMsgID(), 0, SignInList.CalledListPageSize);
                                }
                                else if (Globals.ThisAddIn.IsLogin)
                                {
                                    ws.Send(JsonConvert.SerializeObject(new
                                    {
                                        action = "hello",
                                        source = "addin",
                                        userID = Globals.ThisAddIn.ActiveUser.UserID,
                                        auth = Globals.ThisAddIn.ActiveUser.Auth,
                                        ver = "1.3",
                                    }));
                                }
                                // A successful connect restores the full attempt count for the
                                // next disconnect.
                                retryCount = 0;
                                _wsNoError = true;
                                // Invoke is synchronous, so the connection thread waits here until
                                // the UI thread has hidden the prompt.
                                Globals.ThisAddIn.Dispatcher.Invoke(new MethodInvoker(delegate
                                {
                                    Globals.ThisAddIn.HideMsgForm();
                                }));
                                // Tells the clients of the local AddinsServer that the server
                                // connection is up.
                                Globals.ThisAddIn.AddinsServer.Broadcast(JsonConvert.SerializeObject(new
                                {
                                    action = "connectserver",
                                    source = "exe",
                                    isConnected = true,
                                }));
                            }
                            else if (retryCount >= MAX_RETRY)
                            {
                                if (Config.SERVER_INDEX != 1)
                                {
                                    retryCount = 0;
                                    Config.SERVER_INDEX = 1;
                                    // Skips the send loop and starts a new set of attempts on the
                                    // other index.
                                    continue;
                                }
                                else
                                {
                                    // Both indexes have been tried; the index is set back to 0 for
                                    // the next round, and the round ends because retryCount is at
                                    // MAX_RETRY.
                                    Config.SERVER_INDEX = 0;
                                }
                          
                            }
                        }
                        catch (ThreadAbortException te)
                        {
                            // Keeps an Abort from being treated as a failed attempt by the catch
                            // below.
                            throw te;
                        }
                        catch (Exception we)
                        {
                            // Failures before the last attempt are silent; only the final failure
                            // on the second index is logged and can prompt the user.
                            if (retryCount >= MAX_RETRY)
                            {
                                if (Config.SERVER_INDEX != 1)
                                {
                                    retryCount = 0;
                                    Config.SERVER_INDEX = 1;
                                    continue;
                                }
                                Config.SERVER_INDEX = 0;
                                Globals.ThisAddIn.log("Connect Rain server failed. " + we.ToString(), Config.LogLevel.ERROR);
                                if (we is SocketException)
                                {
                                    Globals.ThisAddIn.log("SocketException ErrorCode: " + (we as SocketException).ErrorCode, Config.LogLevel.ERROR);
                                }
                                else if (we is WebSocketException)
                                {
                                    Globals.ThisAddIn.log("WebSocketException Code: " + (we as WebSocketException).Code, Config.LogLevel.ERROR);
                                }
                                //异常信息确定是SocketException.ErrorCode==10106时提示用户修复。
                                if (we is SocketException && (we as SocketException).ErrorCode == 10106)
                                {
                                    MessageBoxResult mbr = MessageBoxResult.None;
                                    Globals.ThisAddIn.Dispatcher.Invoke(new MethodInvoker(delegate
                                    {
                                        // When msgForm is null, no prompt is shown and mbr stays
                                        // None, so the tool is not run.
                                        if(Globals.ThisAddIn.msgForm!=null){
                                         mbr = System.Windows.MessageBox.Show(Globals.ThisAddIn.msgForm, RainData.Properties.Resources.resetnetwork,
                                         RainData.Properties.Resources.String_GENERAL_PROMPT, MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                                        }
                                    }));
                                    if (mbr == MessageBoxResult.Yes)
                                    {
                                        //获取当前程序路径
                                        try
                                        {
                                            // Finds the folder of this assembly from its CodeBase
                                            // URI; the tool is expected in a ResetNetwork
                                            // subfolder there.
                                            FileInfo fileInfo = new FileInfo(Uri.UnescapeDataString(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).AbsolutePath));
                                            string dirTool = System.IO.Path.Combine(fileInfo.DirectoryName, "ResetNetwork/ResetNetwork.exe");
                                            using (Process process = new Process())
                                            {
                                                process.StartInfo.FileName = dirTool;
                                                process.StartInfo.CreateNoWindow = true;
                                                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                process.Start();
                                                // Blocks the connection thread until the tool exits;
                                                // any failure to start it is ignored.
                                                process.WaitForExit();  //等待工具运行完成
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        // Reached after each attempt that did not jump away. If the socket is not
                        // connected, the loop below is skipped and the next attempt starts.
                        lock (_locker)
                        {
                            // Stays here for as long as the connection lasts. Each pass flushes
                            // the queue, sends a heartbeat if one is due, then sleeps until
                            // something pulses _locker.
                            while (_wsNoError && ws.IsConnected)
                            {
                                while (messageSendIndex < messageOutList.Count)
                                {
                                    //发送一个包，如果发送失败，则跳出本次的循环，并跳过发送的索引增加
                                    if (!ws.Send(JsonConvert.SerializeObject(messageOutList[messageSendIndex].Msg))) break;
                                    messageSendIndex += 1;
                                }

                                // A close or error event may have arrived during the sends; it
                                // ends the loop so the retry loop can reconnect.
                                if (!_wsNoError)
                                {
                                    break;
                                }
                                else
                                {
                                    //发送心跳，发送完之后，等待下次的心跳判断是否需要发送
                                    if (ws.IsConnected)
                                    {
                                        if (xintiaoNeeded)
                                        {
                                            //执行发送，并将标志改成false,并增加发送心跳包的序列号
                                            if ((Globals.ThisAddIn.ActiveLesson != null) && (Globals.ThisAddIn.ActiveLesson.ID > 0))
                                            {
                                                // A failed heartbeat send leaves the send loop at
                                                // once, and the flag and counter stay unchanged for
                                                // the next attempt.
                                                if(!ws.Send(JsonConvert.SerializeObject(new
                                                {
                                                    action = "xintiao",
                                                    lessonID = Globals.ThisAddIn.ActiveLesson.ID,
                                                    xintiaocnt = heartbeatCount
                                                }))){
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                if(!ws.Send(JsonConvert.SerializeObject(new
                                                {
                                                    action = "xintiao",
                                                    xintiaocnt = heartbeatCount
                                                }))){
                                                  break;
                                                }
                                            }
                                            heartbeatCount++;
                                            xintiaoNeeded = false;
                                        }
                                        // Releases _locker, but not _retryLocker, while sleeping;
                                        // WSSend, the heartbeat tick, socket events and the
                                        // network handler pulse it.
                                        Monitor.Wait(_locker);
                                    }
                                }
                            }
                        }
                    }
                    // Retries are exhausted: the local clients are told a reconnect is pending.
                    Globals.ThisAddIn.AddinsServer.Broadcast(JsonConvert.SerializeObject(new
                    {
                        action = "reconnect",
                        source = "exe",
                        start = true
                    }));
                    Globals.ThisAddIn.Dispatcher.Invoke(new MethodInvoker(delegate
                    {
                        // The reconnect prompt is shown only when the user is logged in and the
                        // local server has a client.
                        if (Globals.ThisAddIn.IsLogin && Globals.ThisAddIn.AddinsServer.HavingClient)
                        {
                            Globals.ThisAddIn.ShowMsgForm(RainData.Properties.Resources.String_MESSAGEWINDOW_RECONNECTMSG_TEXT,
                                                                     RainData.Properties.Resources.String_MESSAGEWINDOW_RECONNECTBTN_TEXT,
                                                                     RainData.Properties.Resources.String_MESSAGEWINDOW_CLOSEBTN_TEXT, 5);
                        }

                    }));
                    //进入等待状态
                    Monitor.Wait(_retryLocker);
                }
            }
        }

        /// <summary>
        /// 重连
        /// </summary>
        public void Reconnect()
        {
            // Runs synchronously on the UI thread before the connection thread is signalled.
            Globals.ThisAddIn.Dispatcher.Invoke(new MethodInvoker(delegate
            {
                Globals.ThisAddIn.HideMsgForm();
            }));

            Globals.ThisAddIn.AddinsServer.Broadcast(JsonConvert.SerializeObject(new
            {
                action = "reconnect",
                source = "exe",
                start = false
            }));
            // Succeeds only while the connection thread is parked in Monitor.Wait(_retryLocker) or
            // has not taken the lock. While it is connected and inside the send loop it holds
            // _retryLocker, so this call hides the prompt and broadcasts, but it does not reset
            // anything.
            if (Monitor.TryEnter(_retryLocker))
            {
                try
                {
                    retryCount = 0;
                    _wsNoError = true;
                    Monitor.PulseAll(_retryLocker);
                }
                finally
                {
                    Monitor.Exit(_retryLocker);
                }
            }
        }

        /// <summary>
        /// 清空心跳次数，清空发送索引，清空队列
        /// </summary>
        public void ClearData()
        {
            // The queue and its index are reset together, because messageSendIndex indexes into
            // messageOutList.
            heartbeatCount = 0;
            messageSendIndex = 0;
            messageOutList.Clear();
        }
        #endregion

        #region 消息处理方法
        /// <summary>
        /// 客户端向服务器发送数据包的方法放在一个队列里，由队列线程进行统一发送
        /// 这样放在队列里之后可以保证发送的包可保存下来
        /// </summary>
        /// <param name="cmd"></param>
        public void WSSend(object cmd)
        {
            lock (_locker)
            {
                // Commands are queued only while connected; otherwise this one is not stored, but
                // the pulse still wakes the send loop.
                if ((ws != null) && (ws.IsConnected))
                {
                    //生成一个包数据
                    messageOutList.Add(MessageStatus.CreateMessage(cmd, messageOutList.Count + 1));
                }
                Monitor.PulseAll(_locker);
            }
        }

        /// <summary>
        /// 直接发送消息，不进入队列
        /// </summary>
        /// <param name="cmd"></param>
        public void WSSendNow(string cmd)
        {
            // Bypasses the queue and ignores the send result, so a failed message is not retried.
            if ((ws != null) && _wsNoError && (ws.IsConnected))
            {
                ws.Send(cmd);
            }
        }

        /// <summary>
        /// Sends through RainMessager rather than this class's queue.
        /// </summary>
        public static void WSSend_CloseMask(int lessonId, int msgId, string type)
        {
            Globals.ThisAddIn.RainMessager.Send(new
            {
                action = "closemask",
                lessonID = lessonId,
                messageID = msgId,
                type = type
            });
        }

        public static void WSSend_ClosedMask(int lessonId, int? msgId, string type)
        {
            // With no message ID, the messageID field is left out of the payload entirely.
            if (msgId != null)
            {
                Globals.ThisAddIn.RainMessager.Send(new
                {
                    action = "closedmask",
                    lessonID = lessonId,
                    messageID = msgId.Value,
                    type = type
                });
            }
            else
            {
                Globals.ThisAddIn.RainMessager.Send(new
                {
                    action = "closedmask",
                    lessonID = lessonId,
                    type = type
                });
            }
        }

        public static int NewMsgID()
        {
            // Pre-increment, so the first ID is 1; the counter is shared across all instances.
            return ++_msgID;
        }

        public static bool CheckProblemID(int problemID)
        {
            try
            {
                if (Globals.ThisAddIn.ActivePres != null)
                {
                    int Index = Globals.ThisAddIn.CurrentSlideIndex;
                    // CurrentSlideIndex is treated as 1-based; an index of 0 or one beyond the
                    // slide count gives false.
                    if (Globals.ThisAddIn.ActivePres.Slides.Count >= Index && Index > 0)
                    {
                        EvdeTix.Lesson.Slide slide = Globals.ThisAddIn.ActivePres.Slides[Index - 1];

                        // True only when the current slide has a problem with a non-null ID equal
                        // to problemID.
                        return slide.Problem != null && slide.Problem.ProblemID != null && slide.Problem.ProblemID == problemID;
                    }
                }
                return false;
            }
            catch
            {
                // Any exception while reading the slides makes this return true.
                return true;
            }
        }
        #endregion
    }
}
