/*
 * Runs a local TCP server for add-in clients. It binds the first port in TcpUtils.AppServerPorts
 * that accepts both Bind and Listen, accepts connections on a background thread, and gives each
 * client its own receive thread. Clients are tracked in four dictionaries keyed by the remote
 * endpoint string and guarded by the lock on _clients. Incoming JSON is dispatched by its op: a
 * few ops are answered on the receive thread, and most go to ProcessRemote on a new thread.
 * ProcessRemote stores replies for SendWait, proxies HTTP requests and answers the active add-in,
 * updates user, lesson and presentation state on the UI dispatcher, or forwards messages to
 * RainMessager. A heartbeat thread drops silent clients, and a timer shuts the application down
 * once no client remains.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RainUtils;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rain;
using RainData;
using Rain.Data;
using Rain.Data.Conf;
using Newtonsoft.Json;
using System.IO;
using System.Windows;
using Newtonsoft.Json.Linq;
using Rain.Conf;

namespace EvdeTix
{
    /// <summary>
    /// Owns the listening socket and every accepted client connection. The constructor does all of
    /// the setup. Callers then use the Send overloads, Broadcast and SendWait, and stop listening
    /// with CloseServer or Dispose.
    /// </summary>
    class AppServer : IDisposable
    {
        /// <summary>
        /// Send uses this encoding for outgoing chunks, and PostJson uses it to decode the file
        /// named by jsonPath, so changing it changes what both sides must read.
        /// </summary>
        internal static Encoding ENCODING = Encoding.UTF8;

        Thread _listenThread = null;                                       //监听客户端连接的线程
        Socket _serverSocket = null;                                       //服务端 Socket
        /// <summary>
        /// Passed to Listen as the backlog, which is the number of pending connections queued
        /// before Accept takes them. It does not limit how many clients can be connected at once.
        /// </summary>
        private static int MAX = 10;                                       //同时允许提出请求数量
        /// <summary>
        /// Milliseconds the countdown waits, once started, before shutting down when no user is
        /// logged in. When a user is logged in, CLOSINGWAITTIME_LONG (60 s) is used instead.
        /// </summary>
        private static int CLOSINGWAITTIME_NORMAL = 10000;
        private static int CLOSINGWAITTIME_LONG = 60000;

        /// <summary>
        /// Per-connection state, keyed by each client socket's RemoteEndPoint string in
        /// address:port form. ListenClientConnect fills all four dictionaries together and
        /// CloseOneConnect empties them together, both while holding the lock on _clients.
        /// Broadcast takes the same lock.
        /// </summary>
        Dictionary<string, Socket> _clients = new Dictionary<string, Socket>();
        Dictionary<string, Thread> _receivers = new Dictionary<string, Thread>();
        /// <summary>
        /// A receive buffer of Rain.Data.Utils.BUFFERLENGTH bytes is stored for each endpoint on
        /// accept and removed on close.
        /// </summary>
        Dictionary<string, byte[]> _buffers = new Dictionary<string, byte[]>();
        /// <summary>
        /// UTC time of the last non-empty message from each endpoint. CheckConn compares it with
        /// TcpUtils.ReceiveMsgMaxInterval to find silent clients.
        /// </summary>
        Dictionary<string, DateTime> _lastReceiveTimes = new Dictionary<string, DateTime>();

        /// <summary>
        /// While armed, this timer fires every _closingCountDownInterval ms. ClosingCountDown_Ticks
        /// disarms it on entry and rearms it only while a countdown is still running.
        /// </summary>
        Timer _closingCountDown;   // Countdown for auto-close.
        int _closingCountDownInterval = 10000;
        /// <summary>
        /// Set from the login state when a countdown phase begins, then compared on later ticks
        /// with the time elapsed since _closingBegin.
        /// </summary>
        int _closingWaitTime = CLOSINGWAITTIME_NORMAL;
        /// <summary>
        /// Reset when a tick moves Closing from false to true, marking the start of the current
        /// countdown.
        /// </summary>
        DateTime _closingBegin = DateTime.UtcNow;

        /// <summary>
        /// Background thread that runs CheckConn. CloseServer aborts it.
        /// </summary>
        Thread _checkConnThread = null;

        #region Wait response. SendWait

        // Filled by the receiving threads and drained by SendWait, which takes each reply out once.
        ConcurrentDictionary<int, string> _localSendWaitResponses = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Sends obj as JSON to one client, then blocks the caller, polling every 100 ms, until
        /// ProcessRemote stores a message whose integer exemsgid equals localMsgID. Returns null if
        /// the endpoint is unknown or the send fails, the raw reply JSON if one arrives, and an
        /// empty string on timeout. With the default 15000 ms the loop sleeps at most 150 times, so
        /// the call can block for about 15 s.
        /// </summary>
        public string SendWait(int localMsgID, string endPoint, object obj, int timeout = 15000)
        {
            string strRet = null;

            if (endPoint != null && _clients.ContainsKey(endPoint))
            {
                string cmd = JsonConvert.SerializeObject(obj);
                if (Send(_clients[endPoint], cmd))
                {
                    // Each pass subtracts 100 from the remaining budget, so the wait rounds up to
                    // whole 100 ms steps. For example, 250 ms gives three sleeps (250, 150, 50). A
                    // timeout of zero or less skips the sleeps and checks only once.
                    for (; timeout > 0 && !_localSendWaitResponses.ContainsKey(localMsgID); timeout -= 100)
                    {
                        Thread.Sleep(100);
                    }

                    // TryRemove takes the reply out, so it is returned only once. A reply that
                    // arrives after the timeout stays stored until a later SendWait with the same
                    // ID removes it. Meanwhile, any further message with that exemsgid is
                    // dispatched by its op instead of being stored.
                    if (_localSendWaitResponses.TryRemove(localMsgID, out string response))
                    {
                        strRet = response;
                    }
                    else
                    {
                        strRet = "";
                    }
                }
            }

            return strRet;
        }
        #endregion

        /// <summary>
        /// Order matters here: the socket is bound and listening before the accept thread starts,
        /// and the countdown timer is armed straight after, so the application closes if no add-in
        /// connects in time. If no port works, the constructor shuts the application down and
        /// returns early, and none of the threads or the timer are created.
        /// </summary>
        public AppServer()
        {
            // Centralize listening port.
            IPAddress ipAddress = TcpUtils.GetLocalIPAddress(Config.USELOCALHOST4SOCKETBETWEENPROCS);

            // One IPv4 stream socket is created once and reused for every bind attempt in the loop
            // below.
            _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            #region find available port and listen the port
            // i is declared outside the loop so it can be checked afterwards. It equals the
            // port-list length only when every candidate failed. A successful Listen breaks out
            // with i still at the working port's index.
            int i = 0;
            for (; i < RainUtils.TcpUtils.AppServerPorts.Length; i++)
            {
                try
                {
                    Globals.ThisAddIn.log(string.Format("Server Socket Bind {0}:{1}", ipAddress.ToString(), RainUtils.TcpUtils.AppServerPorts[i]), Rain.Conf.Config.LogLevel.ALL);
                    // Bind throws when the address and port cannot be taken, and the catch then
                    // moves on to the next port.
                    _serverSocket.Bind(
                            new IPEndPoint(ipAddress, RainUtils.TcpUtils.AppServerPorts[i]));  //绑定IP地址：端口
                    // IsBound is checked as well. When it is false, the next port is tried without
                    // calling Listen.
                    if (!_serverSocket.IsBound)
                    {
                        Globals.ThisAddIn.log(string.Format("IsBound = false. {0}:{1}", ipAddress.ToString(), RainUtils.TcpUtils.AppServerPorts[i]), Rain.Conf.Config.LogLevel.WARN);
                        continue;
                    }
                    else
                    {
                        Globals.ThisAddIn.log("Bind Local EndPoint: " + _serverSocket.LocalEndPoint, Rain.Conf.Config.LogLevel.ALL);
                    }
                }
                catch (Exception ex)
                {
                    Globals.ThisAddIn.log(string.Format("Bind Failed. {0}:{1}", ipAddress.ToString(), RainUtils.TcpUtils.AppServerPorts[i]), Rain.Conf.Config.LogLevel.WARN);
                    Globals.ThisAddIn.log(ex.ToString(), Rain.Conf.Config.LogLevel.ALL);
                    continue;
                }

                // Listen can still fail after a successful Bind, and that case also moves on to
                // the next candidate port.
                try
                {
                    Globals.ThisAddIn.log("Server Socket Listen", Rain.Conf.Config.LogLevel.INFO);
                    _serverSocket.Listen(AppServer.MAX);//设定最多N个排队连接请求
                }
                catch (Exception exListen)
                {
                    Globals.ThisAddIn.log(string.Format("Listen Failed. {0}:{1}", ipAddress.ToString(), RainUtils.TcpUtils.AppServerPorts[i]), Rain.Conf.Config.LogLevel.WARN);
                    Globals.ThisAddIn.log(exListen.ToString(), Rain.Conf.Config.LogLevel.ALL);
                    continue;
                }

                // Found port.
                break;
            }

            // Reached only when every port in the list failed to bind or listen.
            if (i >= RainUtils.TcpUtils.AppServerPorts.Length)
            {
                Globals.ThisAddIn.log("Quit for no port could be used.", Rain.Conf.Config.LogLevel.FATAL);

                try
                {
                    // Shutdown is wrapped so a failure inside it cannot escape the constructor.
                    // The return that follows still skips all thread and timer setup.
                    Globals.ThisAddIn.Shutdown();
                }
                catch
                { }

                return;
            }

            //通过多线程监听收到的连接
            _listenThread = new Thread(ListenClientConnect);
            // A background thread does not keep the process alive, so shutdown does not wait for
            // the blocking Accept loop.
            _listenThread.IsBackground = true;
            _listenThread.Start();
            #endregion

            #region Init auto-quit settings

            Globals.ThisAddIn.log("Init auto-quit settings", Rain.Conf.Config.LogLevel.INFO);

            // With Closing false, the next countdown tick starts a new phase instead of finishing
            // one.
            Globals.ThisAddIn.Closing = false;

            // The timer is created disarmed, then armed with a 10 s due time and a 10 s period.
            // The first tick therefore comes 10 s after start, and if no add-in has connected by
            // then, it begins the countdown.
            _closingCountDown = new Timer(ClosingCountDown_Ticks, null, Timeout.Infinite, Timeout.Infinite);
            _closingCountDown.Change(_closingCountDownInterval, _closingCountDownInterval);
            #endregion

            #region Init Conn Check Thread

            Globals.ThisAddIn.log("Init checking connection state", Rain.Conf.Config.LogLevel.INFO);

            // Runs CheckConn for the life of the server, alongside the accept thread.
            _checkConnThread = new Thread(CheckConn);
            _checkConnThread.IsBackground = true;
            _checkConnThread.Start();
            #endregion
        }

        /// <summary>
        /// Heartbeat watchdog. Every TcpUtils.HeartbeatInterval it walks a snapshot of the client
        /// endpoints and closes any whose last message is at least TcpUtils.ReceiveMsgMaxInterval
        /// seconds old, or which has no recorded time. It exits only on ThreadAbortException,
        /// raised by CloseServer's Abort. Any other exception is swallowed so the watchdog keeps
        /// running.
        /// </summary>
        private void CheckConn()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(TcpUtils.HeartbeatInterval);

                    // Keys are copied with ToArray because CloseOneConnect removes entries from
                    // _clients while this loop runs.
                    foreach (string endPoint in _clients.Keys.ToArray())
                    {
                        try
                        {
                            if (_lastReceiveTimes.ContainsKey(endPoint))
                            {
                                // The test is strictly less than. For example, were the limit 30,
                                // a client last heard 29.5 s ago is kept, and one heard exactly 30
                                // s ago is closed.
                                if ((DateTime.UtcNow - _lastReceiveTimes[endPoint]).TotalSeconds < TcpUtils.ReceiveMsgMaxInterval)
                                { continue; }
                            }

                            Globals.ThisAddIn.log(string.Format("No msg for long time. {0}", endPoint), Rain.Conf.Config.LogLevel.ALL);

                            if (_clients.ContainsKey(endPoint))
                            {
                                // abortReceiver is true here because the client's ReceiveMessage
                                // thread may still be blocked in ReceiveData. Aborting it ends
                                // that thread instead of leaving it waiting on a closed socket.
                                CloseOneConnect(_clients[endPoint], endPoint, true);
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            return; // Stop while(true)
                        }
                        catch { }
                    }
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the same text to every connected client. It waits at most 2 s for the _clients
        /// lock and, if it cannot get it, drops the message without telling the caller. Monitor
        /// locks are reentrant, so a failed Send can still call CloseOneConnect, which locks
        /// _clients again on the same thread.
        /// </summary>
        internal void Broadcast(string data)
        {
            if (Monitor.TryEnter(_clients, 2000))
            {
                try
                {
                    if (_clients != null && _clients.Count > 0)
                    {// Found good client. A failed send removes its client, so a copy is walked.
                        foreach (var item in _clients.ToArray())
                        {
                            try
                            {
                                // Each send is independent: a failure for one client is logged and
                                // removes that client, and the loop carries on with the rest.
                                Send(item.Value, data);
                            }
                            catch { }
                        }

                        // The return still runs the finally block and releases the lock. With no
                        // clients, the method falls through to the same release.
                        return;
                    }
                }
                finally
                {
                    Monitor.Exit(_clients);
                }
            }
        }

        /// <summary>
        /// Serializes obj to JSON with default Newtonsoft settings and sends it to the named
        /// client. Returns false if the endpoint is unknown or the send failed.
        /// </summary>
        internal bool Send(string endPoint, object obj)
        {
            if (endPoint != null && _clients.ContainsKey(endPoint))
            {// Found Host
                string cmd = JsonConvert.SerializeObject(obj);
                return Send(_clients[endPoint], cmd);
            }

            return false;
        }

        /// <summary>
        /// Sends an already serialized string unchanged, with the same false cases as the object
        /// overload.
        /// </summary>
        internal bool Send(string endPoint, string cmd)
        {
            if (endPoint != null && _clients.ContainsKey(endPoint))
            {// Found Host
                return Send(_clients[endPoint], cmd);
            }

            return false;
        }
        /// <summary>
        /// The byte array itself is never put on the socket. Send(Socket, byte[]) writes it to a
        /// temp file and sends a write2file message naming that file.
        /// </summary>
        internal bool Send(string endPoint, byte[] data)
        {
            if (endPoint != null && _clients.ContainsKey(endPoint))
            {// Found Host
                return Send(_clients[endPoint], data);
            }

            return false;
        }

        /// <summary>
        /// True while at least one client is registered. The count is read without the _clients
        /// lock, so it is only a snapshot.
        /// </summary>
        internal bool HavingClient
        {
            get
            {
                return _clients.Count > 0;
            }
        }

        /// <summary>
        /// Process-wide counter shared by all instances; the first call returns 1. The newmsgid
        /// handler in ProcessRemote uses RainProtocol.NewMsgID, not this method.
        /// </summary>
        static int _msgID = 0;
        public static int NewMsgID()
        {
            return ++_msgID;
        }

        /// <summary>
        /// Accept loop run on _listenThread. Each accepted socket cancels any auto-close countdown,
        /// is registered in the four per-endpoint dictionaries, becomes the active add-in, and gets
        /// its own ReceiveMessage thread. A failed Accept is logged and the loop tries again. The
        /// loop stops when _serverSocket is null or the thread is aborted.
        /// </summary>
        void ListenClientConnect()
        {
            while (true)
            {
                // CloseServer sets _serverSocket to null, so this check ends the loop on the next
                // pass.
                if (_serverSocket == null) { break; }

                Globals.ThisAddIn.log("Try Socket Accept", Rain.Conf.Config.LogLevel.INFO);
                Socket clientSocket = null;
                try
                {
                    // Accept blocks until a client connects or the socket is closed. Closing the
                    // socket makes Accept throw, which lands in the catch below.
                    clientSocket = _serverSocket.Accept();
                }
                catch (Exception ex)
                {
                    Globals.ThisAddIn.log("Socket Accept Failed. " + ex.ToString(), Rain.Conf.Config.LogLevel.ALL);
                    clientSocket = null;
                }

                Globals.ThisAddIn.log("Socket Accepted", Rain.Conf.Config.LogLevel.INFO);

                if (clientSocket != null)
                {
                    // Disarming the timer and clearing Closing together stop a countdown in
                    // progress. When this client later leaves, CloseOneConnect restarts the
                    // countdown from its first phase.
                    _closingCountDown.Change(Timeout.Infinite, Timeout.Infinite);
                    Globals.ThisAddIn.Closing = false;

                    //每一个客户端连接创建一个线程来接受客户端发送的消息
                    Thread thread = new Thread(ReceiveMessage);

                    // This string is the key for the client everywhere in the class.
                    // ReceiveMessage computes the same string from the same socket.
                    string endPoint = clientSocket.RemoteEndPoint.ToString();
                    Globals.ThisAddIn.log(string.Format("Socket Accept {0}", endPoint), Rain.Conf.Config.LogLevel.ALL);

                    // All four entries are written under one lock, so CloseOneConnect and
                    // Broadcast never see a half-registered client.
                    lock (_clients)
                    {
                        _clients[endPoint] = clientSocket;
                        _buffers[endPoint] = new byte[Rain.Data.Utils.BUFFERLENGTH];
                        _receivers[endPoint] = thread;
                        _lastReceiveTimes[endPoint] = DateTime.UtcNow; // a new connection counts as heard from

                        // The newest connection becomes the target of replies that the
                        // ProcessRemote handlers send to ActiveAddin.
                        Globals.ThisAddIn.ActiveAddin = endPoint;
                    }

                    // The thread starts only after registration, so its first message already
                    // finds the endpoint in _clients and _lastReceiveTimes.
                    thread.Start(clientSocket);

                    // Called with the same socket that ReceiveMessage reads through
                    // Rain.Data.Utils.ReceiveData. CloseOneConnect later calls
                    // Rain.Data.Utils.AbortThread on this socket.
                    Rain.Data.Utils.StartReceiveData(clientSocket);
                }                
            }
        }

        #region Socket server methods

        /// <summary>
        /// Answers an add-in's helloexe with this executable's state. Every reply carries the
        /// connection method (Bluetooth or WS) and the UI language. A logged-in user adds the user
        /// and avatar path, and an active lesson with a positive ID adds the lesson too. user and
        /// lesson are JSON strings nested inside the JSON message, so they must be parsed a second
        /// time, as ProcessRemote does for incoming ones.
        /// </summary>
        void SendHello(string endPoint)
        {
            Globals.ThisAddIn.log("Try send hello to addin", Rain.Conf.Config.LogLevel.INFO);

            Socket socket = null;

            if (endPoint != null && _clients.ContainsKey(endPoint))
            {
                socket = _clients[endPoint];
            }

            // An unknown or null endpoint sends nothing.
            if (socket == null)
            {
                return;
            }

            Globals.ThisAddIn.log("Send hello to addin", Rain.Conf.Config.LogLevel.ALL);
            try
            {
                // Three shapes of the same message follow, differing only in their fields. A new
                // field must be added to each branch that should carry it.
                if (Globals.ThisAddIn.IsLogin)
                {
                    if (Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID > 0)
                    {
                        Send(socket, JsonConvert.SerializeObject(new
                        {
                            op = "helloexe",
                            role = "exe",
                            method = Globals.ThisAddIn.RainMessager.IsBluetooth ? "Bluetooth" : "WS",
                            user = JsonConvert.SerializeObject(Globals.ThisAddIn.ActiveUser),
                            avaterfile = Globals.ThisAddIn.GetAvaterPath(),
                            lesson = JsonConvert.SerializeObject(Globals.ThisAddIn.ActiveLesson),
                            lang = Rain.ResourcesManager.CurrentUsedCultureName,
                        }));
                    }
                    else
                    {
                        Send(socket, JsonConvert.SerializeObject(new
                        {
                            op = "helloexe",
                            role = "exe",
                            method = Globals.ThisAddIn.RainMessager.IsBluetooth ? "Bluetooth" : "WS",
                            user = JsonConvert.SerializeObject(Globals.ThisAddIn.ActiveUser),
                            avaterfile = Globals.ThisAddIn.GetAvaterPath(),
                            lang = Rain.ResourcesManager.CurrentUsedCultureName,
                        }));
                    }
                }
                else
                {
                    Send(socket, JsonConvert.SerializeObject(new
                    {
                        op = "helloexe",
                        role = "exe",
                        method = Globals.ThisAddIn.RainMessager.IsBluetooth ? "Bluetooth" : "WS",
                        lang = Rain.ResourcesManager.CurrentUsedCultureName,
                    }));
                }
            }
            catch (Exception e)
            {
                // Serialization or lookup failures are only logged, and no hello is sent in that
                // case.
                Globals.ThisAddIn.log("Send hello to addin failed. " + e.ToString(), Rain.Conf.Config.LogLevel.ALL);
            }
        }

        /// <summary>
        /// Writes cmd to one socket as UTF-8, in chunks of at most 512 chars. It holds a lock
        /// object private to that socket, so concurrent senders never interleave chunks while other
        /// sockets stay unblocked. Returns true only when every chunk was passed to Socket.Send. On
        /// an exception it logs, closes the connection through CloseOneConnect (removing the client
        /// from the dictionaries), and returns false.
        /// </summary>
        bool Send(Socket socket, string cmd)
        {
            bool bRet = false;
            if (socket != null && socket.Connected)
            {
                Globals.ThisAddIn.log(string.Format("Try send data to addin({0}): {1} chars", socket.RemoteEndPoint, cmd.Length), Rain.Conf.Config.LogLevel.ALL);

                string sendmsg = null;
                // Log preview only: a cmd over 40 chars is cut to its first 32 chars plus "...",
                // so a 100-char command logs as 35 chars. A command of exactly 40 chars is logged
                // whole.
                if (cmd.Length > 40)
                {
                    sendmsg = cmd.Substring(0, 32) + "...";
                }
                else
                { sendmsg = cmd; }

                object sendLocker;
                // The lock object for a socket is created lazily under the lock on sendLockers, so
                // two threads sending to a new socket get the same object.
                lock (sendLockers)
                {
                    if (!sendLockers.ContainsKey(socket) || sendLockers[socket] == null)
                    {
                        sendLockers[socket] = new object();
                    }
                    sendLocker = sendLockers[socket];
                }

                try
                {
                    lock (sendLocker)
                    {
                        // Connected is checked again inside the lock because another sender may
                        // have closed the socket while this one was waiting.
                        if (socket != null && socket.Connected)
                        {
                            Globals.ThisAddIn.log("Sending data to addin: " + sendmsg, Rain.Conf.Config.LogLevel.ALL);

                            List<char> lstCmd = new List<char>(cmd);
                            int totalSendLen = 0;
                            int lstCmdLength = lstCmd.Count;
                            // For example, 1200 chars go out as 512, 512 and 176, and the loop
                            // ends when totalSendLen reaches 1200. The surrogate step applies only
                            // when more than 512 chars remain, so toSend never drops below 511 and
                            // the loop always advances.
                            while (totalSendLen != lstCmdLength)
                            {
                                int toSend = lstCmd.Count >= 512 ? 512 : lstCmd.Count;
                                // A surrogate pair stays in one chunk, or each half is encoded as U+FFFD.
                                if (toSend < lstCmd.Count && char.IsHighSurrogate(lstCmd[toSend - 1])) toSend--;

                                List<char> tobeSent = lstCmd.Take(toSend).ToList();

                                // totalSendLen counts chars, not bytes; a chunk's UTF-8 encoding
                                // may be longer than toSend.
                                totalSendLen += toSend;
                                lstCmd = lstCmd.Skip(toSend).ToList();

                                // Nothing is added between chunks, so the peer receives the UTF-8
                                // bytes of the whole cmd back to back. Keeping surrogate pairs
                                // within one chunk is what makes the joined chunks encode the same
                                // as the whole string.
                                socket.Send(ENCODING.GetBytes(new string(tobeSent.ToArray())));
                            }

                            bRet = true;
                        }
                    }

                    if (bRet)
                    {
                        Globals.ThisAddIn.log("Sent to addin: " + sendmsg, Rain.Conf.Config.LogLevel.ALL);
                    }
                }
                catch (Exception e)
                {
                    Globals.ThisAddIn.log("Send data to addin failed. " + sendmsg + Environment.NewLine + e.ToString(), Rain.Conf.Config.LogLevel.FATAL);

                    try
                    {
                        // RemoteEndPoint can throw once the socket is disposed, and the catch
                        // keeps that from escaping Send.
                        CloseOneConnect(socket, socket.RemoteEndPoint.ToString());
                    }
                    catch { }
                }
            }
            else
            {
                Globals.ThisAddIn.log("Send data to addin failed for disconnected. " + (cmd == null ? 0 : cmd.Length) + " chars", Rain.Conf.Config.LogLevel.WARN);
            }

            return bRet;
        }

        /// <summary>
        /// Binary data travels by temp file: the socket carries only the write2file JSON containing
        /// the file path.
        /// </summary>
        bool Send(Socket socket, byte[] data)
        {
            string filename = Write2File(data);

            return Send(socket, filename);
        }

        /// <summary>
        /// One thread per client, started by ListenClientConnect. It reads messages with
        /// Rain.Data.Utils.ReceiveData, records the time of each non-empty one, and preprocesses by
        /// op. Login, Bluetooth mode, closeconnection, tryhello and xintiao are handled on this
        /// thread. Every other op starts a new ProcessRemote thread per message, so those messages
        /// run concurrently and may finish out of order. The loop ends on a receive error, a closed
        /// socket or a closeconnection message, each after CloseOneConnect.
        /// </summary>
        void ReceiveMessage(object clientSocket)
        {
            Socket myClientSocket = (Socket)clientSocket;

            // Computed once while the socket is open. The same string keys this client in the
            // dictionaries and stays usable after the socket closes.
            string endPoint = myClientSocket.RemoteEndPoint.ToString();

            while (true)
            {
                string strReceiveData = null;
                try
                {
                    strReceiveData = Rain.Data.Utils.ReceiveData(myClientSocket);
                }
                catch (Exception e)
                {
                    Globals.ThisAddIn.log("Receive data from addin failed. " + e.ToString(), Rain.Conf.Config.LogLevel.ALL);
                    // abortReceiver stays false because this thread is the receiver, and it leaves
                    // by the break below.
                    CloseOneConnect(myClientSocket, endPoint);

                    break;
                }

                Globals.ThisAddIn.log("Receive data from addin: " + (strReceiveData == null ? 0 : strReceiveData.Length) + " chars", Rain.Conf.Config.LogLevel.ALL);

                // An empty read on a still-connected socket is not an error, and the loop simply
                // reads again. On a disconnected socket it ends the connection and the thread.
                if (string.IsNullOrEmpty(strReceiveData))
                {
                    // Close Check kick
                    if (myClientSocket == null) { continue; }  // Go on kicking
                    if (myClientSocket.Connected) { continue; }  // Go on kicking;

                    CloseOneConnect(myClientSocket, endPoint);

                    break;  // End receiving for no data received.
                }

                string cmd = strReceiveData;

                // Save time of last message, under the lock that CloseOneConnect takes to remove it.
                lock (_clients)
                {
                    _lastReceiveTimes[endPoint] = DateTime.UtcNow;
                }

                // Preprocess
                try
                {
                    // Bad JSON, or a missing field in a cast outside the inner try blocks, lands
                    // in the catch at the end. It is only logged, and the loop goes on with the
                    // next message.
                    JObject jreq = JObject.Parse(cmd);
                    string op = (string)jreq["op"];
                    switch (op)
                    {
                        case "loginsuccess":
                        case "loginconfirm":
                            // Both login ops forward the raw message text, unchanged, to
                            // RainMessager.SendLogin.
                            Globals.ThisAddIn.RainMessager.SendLogin(cmd);
                            break;
                        case "bluetoothlogin":
                            // The cast throws if haslogin is missing or not a boolean, and the
                            // Bluetooth mode is then left unchanged.
                            bool hasLogin = (bool)jreq["haslogin"];
                            Globals.ThisAddIn.RainMessager.SetBluetooth(true, hasLogin);
                            break;
                        case "wslogin":
                            Globals.ThisAddIn.RainMessager.SetBluetooth(false, false);
                            break;
                        case "closeconnection":
                            CloseOneConnect(myClientSocket, endPoint);  // Already received data. There is no need to abort receiving.
                            // return rather than break: a break would only leave the switch, and
                            // the loop would then read again from the socket just closed.
                            return;
                        #region Process asynchronized.
                        case "newmsgid":
                        case "helloexe":
                        case "useravatar":
                        case "connectserver":
                        case "beginslideshow":
                        case "showpresasync":
                        case "presentationcreated":
                        case "presentationupdated":
                        case "showpresentation":
                            // Only these ops move ActiveAddin to the sender before handing off, so
                            // their handlers' replies, which go to ActiveAddin, reach this client.
                            // Ops in the default branch leave ActiveAddin where it was.
                            Globals.ThisAddIn.ActiveAddin = endPoint;
                            Thread processCmd = new Thread(ProcessRemote);
                            processCmd.Start(cmd);
                            break;
                        #endregion

                        #region Try hello

                        case "tryhello":
                            {
                                try
                                {
                                    // tryhello is answered immediately with op running, whatever
                                    // the login or lesson state.
                                    Globals.ThisAddIn.SendTo(endPoint, new
                                    {
                                        op = "running",
                                    });
                                }
                                catch
                                {
                                }
                                break;
                            }

                        #endregion

                        #region Keep Live

                        case "xintiao":
                            try
                            {
                                // The heartbeat's messageid is echoed back in a xintiao reply. A
                                // missing or non-integer messageid throws in the cast, so no reply
                                // is sent, although the message still counted as received above.
                                Globals.ThisAddIn.SendTo(endPoint, new
                                {
                                    op = "xintiao",
                                    messageid = (int)jreq["messageid"],
                                });
                            }
                            catch
                            {
                            }
                            break;
                        #endregion

                        #region Process normal.

                        default:
                            // Any other op, including replies that carry an exemsgid for SendWait,
                            // goes to ProcessRemote on its own thread.
                            Thread processThread = new Thread(ProcessRemote);
                            processThread.Start(cmd);
                            break;

                        #endregion
                    }
                }
                catch (Exception e)
                {
                    Globals.ThisAddIn.log("Preprocess addin data failed. " + e.ToString(), Rain.Conf.Config.LogLevel.ALL);
                }
            }
        }
        #endregion

        #region Process data received from addin

        /// <summary>
        /// Proxies an HTTP GET for the add-in and answers with a getjson message carrying the same
        /// msgid and the result in datastring. In WS mode the request goes through GetResponse to
        /// Config.SERVER_HOST plus url, and the result is always a serialized CallRet. In Bluetooth
        /// mode a request description goes to RainMessager.SendStringMessage, and its string is
        /// returned unchanged. A missing timeout field throws in the int cast, and then no reply is
        /// sent.
        /// </summary>
        void GetJson(JObject jcmd)
        {
            string msgid = (string)jcmd["msgid"];

            string url = (string)jcmd["url"];
            int timeout = (int)jcmd["timeout"];

            string strResult = String.Empty;

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                // usingConfigProxy is true, which lets GetResponse retry once with the other proxy
                // setting after a connect failure.
                strResult = GetResponse(url, "GET", Config.USEIEPROXY, true, null, timeout);
            }
            else
            {
                object param = new
                {
                    op = "getjson",
                    msgid = msgid,
                    protocol = "http",
                    url = url,
                    method = "get",
                    timeout = timeout,
                    contentType = "text/json",
                };

                strResult = Globals.ThisAddIn.RainMessager.SendStringMessage(param);
            }

            object obj = new { op = "getjson", msgid = msgid, datastring = strResult };
            // The reply goes, through Globals.ThisAddIn.AddinsServer, to whichever add-in is
            // active when the request finishes.
            Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, obj);
        }

        /// <summary>
        /// Kick off thread
        /// </summary>
        /// <param name="cmd"></param>
        void DownloadString(JObject jcmd)
        {
            // Downloads a page as text for the add-in and answers with downloadstring, msgid and
            // datastring. Unlike GetJson, url is used as a full address and is not appended to
            // SERVER_HOST, and there is no network check. An exception from the download reaches
            // ProcessRemote's catch, and no reply is sent.
            string msgid = (string)jcmd["msgid"];
            string url = (string)jcmd["url"];

            string strRet = String.Empty;

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                RainWebClient wc = new RainWebClient();

                // If a system proxy applies to this URL and Config.USEIEPROXY is false, it is
                // replaced by an empty WebProxy so the request does not use the system proxy. URLs
                // that the proxy bypasses keep the default setting.
                if (wc.Proxy != null)
                {
                    if (!wc.Proxy.IsBypassed(new Uri(url)))
                    {
                        if (!Config.USEIEPROXY)
                        {
                            wc.Proxy = new WebProxy();
                        }
                    }
                }

                strRet = wc.DownloadString(url);
            }
            else
            {
                object param = new
                {
                    msgid = msgid,
                    protocol = "http",
                    url = url,
                };

                strRet = Globals.ThisAddIn.RainMessager.SendStringMessage(param);
            }

            object obj = new
            {
                op = "downloadstring",
                msgid = msgid,
                datastring = strRet
            };

            Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, obj);
        }

        /// <summary>
        /// Writes data to a new temp file and returns the write2file JSON naming it.
        /// Path.GetTempFileName has already created the empty file, so OpenOrCreate opens it. The
        /// file is not deleted here.
        /// </summary>
        string Write2File(byte[] data)
        {
            string tmpFile = Path.GetTempFileName();
            using (FileStream fs = new FileStream(tmpFile, FileMode.OpenOrCreate))
            {
                fs.Write(data, 0, data.Length);
            }

            return JsonConvert.SerializeObject(new { op = "write2file", filename = tmpFile });
        }

        /// <summary>
        /// Downloads binary data for the add-in and delivers it through a temp file. In WS mode the
        /// payload is framed as DataTransmission.HeadBytes, then the FileCertificate type as a
        /// 4-byte Int32, then msgid as a 4-byte Int32, then the downloaded bytes. BitConverter
        /// writes both integers in machine byte order. For example, a 1000-byte download with an
        /// H-byte head becomes H + 1008 bytes. In Bluetooth mode, the bytes from
        /// RainMessager.SendByteMessage are written as returned.
        /// </summary>
        void DownloadData(JObject jcmd)
        {
            string msgid = (string)jcmd["msgid"];
            string url = (string)jcmd["url"];

            byte[] bytes = null;

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                // With the network down or an empty url, nothing is downloaded, bytes stays null,
                // and the header-only frame below is sent instead.
                if (Globals.ThisAddIn.RainMessager.IsNetworkOK && !string.IsNullOrEmpty(url))
                {
                    try
                    {
                        RainWebClient wc = new RainWebClient();

                        if (wc.Proxy != null)
                        {
                            if (!wc.Proxy.IsBypassed(new Uri(url)))
                            {
                                if (!Config.USEIEPROXY)
                                {
                                    wc.Proxy = new WebProxy();
                                }
                            }
                        }

                        bytes = wc.DownloadData(url);
                        List<byte> lstBytes = new List<byte>();
                        lstBytes.AddRange(DataTransmission.HeadBytes);
                        lstBytes.AddRange(BitConverter.GetBytes((Int32)DataTransmissionType.FileCertificate));
                        // msgid arrives as a string and is converted to Int32 for the frame, so it
                        // must be numeric text.
                        lstBytes.AddRange(BitConverter.GetBytes(Convert.ToInt32(msgid)));

                        lstBytes.AddRange(bytes);

                        bytes = lstBytes.ToArray();
                    }
                    catch { }
                }
            }
            else
            {
                object param = new
                {
                    msgid = msgid,
                    protocol = "http",
                    type = "file",
                    url = url,
                };

                bytes = Globals.ThisAddIn.RainMessager.SendByteMessage(param);
            }

            // A failed download still answers the add-in: the frame's header with its msgid and no data.
            bytes = bytes ?? DataTransmission.HeadBytes.Concat(BitConverter.GetBytes((Int32)DataTransmissionType.FileCertificate)).Concat(BitConverter.GetBytes(Convert.ToInt32(msgid))).ToArray();
            // The frame never goes on the socket; the add-in gets only the temp file's path.
            string strdata_tmpfile = Write2File(bytes);

            Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, strdata_tmpfile);
        }

        /// <summary>
        /// Proxies an HTTP POST for the add-in and answers with postjson, msgid and the result. The
        /// body is jsonobj from the message, unless jsonPath names a file; that file is then read
        /// as UTF-8 JSON and replaces jsonobj. In WS mode the request goes through GetResponse. In
        /// Bluetooth mode the request description goes to RainMessager.SendStringMessage.
        /// </summary>
        void PostJson(JObject jcmd)
        {
            string msgid = (string)jcmd["msgid"];
            // jsonobj stays a JToken, and GetResponse serializes it back to the same JSON without
            // indentation.
            object jsonObj = jcmd["jsonobj"];
            string url = (string)jcmd["url"];
            int timeout = (int)jcmd["timeout"];

            string strResult = String.Empty;

            var jsonPath = (string)jcmd["jsonPath"];

            if (!string.IsNullOrEmpty(jsonPath))
            {
                byte[] data = null;
                // The whole file is read into one array sized from its length. A missing file
                // throws, and the request then gets no reply.
                using (FileStream fs = new FileStream(jsonPath, FileMode.Open, FileAccess.Read))
                {
                    data = new byte[fs.Length];
                    fs.Read(data, 0, data.Length);
                }

                // DeserializeObject without a type yields a JToken, so both sources hand
                // GetResponse the same kind of object.
                jsonObj = JsonConvert.DeserializeObject(ENCODING.GetString(data));
            }

            if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
            {
                strResult = GetResponse(url, "POST", Config.USEIEPROXY, true, jsonObj, timeout);
            }
            else
            {
                object param = new
                {
                    msgid = msgid,
                    protocol = "http",
                    url = url,
                    method = "post",
                    jsonObj = jsonObj,
                    timeout = timeout,
                    contentType = "text/json",
                };

                strResult = Globals.ThisAddIn.RainMessager.SendStringMessage(param);
            }

            object obj = new
            {
                op = "postjson",
                msgid = msgid,
                datastring = strResult
            };

            Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, obj);
        }

        /// <summary>
        /// Performs one request against Config.SERVER_HOST + url_sub and returns a serialized
        /// CallRet instead of throwing. It has two fallbacks. On TrustFailure or SendFailure it
        /// sets Config.SERVER_INDEX to 1 and repeats, which can happen only once because the index
        /// is then 1. On a ConnectFailure through a proxy, with usingConfigProxy true, it repeats
        /// with useIEProxy flipped and usingConfigProxy false, so the proxy flips at most once. Any
        /// other failure becomes a BadRequest CallRet carrying the exception.
        /// </summary>
        string GetResponse(string url_sub, string method, bool useIEProxy, bool usingConfigProxy, object jsonObj = null, int timeout = 100000, int retryTimes = 0, int sleepBeforeRetry = 0)
        {
            bool useProxy = false;

            try
            {
                if (!Globals.ThisAddIn.RainMessager.IsNetworkOK)
                {
                    // Without a network no request is made, and the caller gets a BadRequest
                    // CallRet with the localized message.
                    return JsonConvert.SerializeObject(new CallRet(HttpStatusCode.BadRequest, RainData.Properties.Resources.String_GENERAL_NETWORKNOTAVAILABLE));
                }

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(Config.SERVER_HOST + url_sub);
                webrequest.Method = method;
                webrequest.Timeout = timeout;

                webrequest.ContentType = "text/json";

                // useProxy records whether the default proxy applies to this URI at all,
                // regardless of useIEProxy. The connect-failure fallback runs only when it does.
                if (webrequest.Proxy != null)
                {
                    if (!webrequest.Proxy.IsBypassed(webrequest.RequestUri))
                    {
                        useProxy = true;
                        if (!useIEProxy)
                        {
                            // An empty WebProxy replaces the system proxy for this request only.
                            webrequest.Proxy = new WebProxy();
                        }
                    }
                }

                if (jsonObj != null)
                {
                    string jsonBody = JsonConvert.SerializeObject(jsonObj, Formatting.None);

                    // Opening the request stream connects, so a connect failure can already throw
                    // here and reach the catch.
                    using (var streamWriter = new StreamWriter(webrequest.GetRequestStream()))
                    {
                        streamWriter.Write(jsonBody);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }

                // retryTimes and sleepBeforeRetry default to 0, and every caller in this file
                // leaves them that way, so the inner call makes a single attempt.
                var ret = GetResponse(webrequest, retryTimes, sleepBeforeRetry);

                // Only a successful call reaches this point. The proxy setting that worked,
                // including one flipped by the fallback, is saved in Config.USEIEPROXY for later
                // requests.
                if (Config.USEIEPROXY != useIEProxy)
                {
                    Config.USEIEPROXY = useIEProxy;
                }

                return JsonConvert.SerializeObject(ret);
            }
            catch (Exception e)
            {
                if (e is WebException)
                {
                    if ((e as WebException).Status == WebExceptionStatus.TrustFailure
                        || (e as WebException).Status == WebExceptionStatus.SendFailure)
                    {
                        if (Config.SERVER_INDEX != 1)
                        {
                            // The new index stays in Config after this call returns, so later
                            // requests use it too.
                            Config.SERVER_INDEX = 1;

                            return GetResponse(url_sub, method, useIEProxy, usingConfigProxy, jsonObj, timeout, retryTimes, sleepBeforeRetry);
                        }
                    }
                }

                if (e is WebException && (e as WebException).Status == WebExceptionStatus.ConnectFailure && useProxy && usingConfigProxy)
                {
                    // For example, with USEIEPROXY false and a system proxy that applies, the
                    // request first runs with the empty proxy. On ConnectFailure it repeats with
                    // useIEProxy true, using the system proxy. If that succeeds, USEIEPROXY
                    // becomes true.
                    return GetResponse(url_sub, method, !useIEProxy, false, jsonObj, timeout, retryTimes, sleepBeforeRetry);
                }
                else
                {
                    return JsonConvert.SerializeObject(new CallRet(HttpStatusCode.BadRequest, e));
                }
            }
        }

        /// <summary>
        /// Runs the request and retries up to retryTimes more times, sleeping sleepBeforeRetry ms
        /// before each attempt; retryTimes 2 allows three attempts. TrustFailure, SendFailure and
        /// ConnectFailure are rethrown at once, without retry, so the outer GetResponse can switch
        /// server or proxy. Other exceptions and the listed statuses are retried. When retries run
        /// out, an exception becomes a BadRequest CallRet, and a status is returned with its body.
        /// </summary>
        CallRet GetResponse(HttpWebRequest httpWebRequest, int retryTimes, int sleepBeforeRetry)
        {
            HttpWebResponse response = null;

            try
            {
                // The as cast gives null if the response is not an HttpWebResponse; that case is
                // handled at the end.
                response = httpWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (Exception e)
            {
                if (e is WebException)
                {
                    if ((e as WebException).Status == WebExceptionStatus.TrustFailure
                      || (e as WebException).Status == WebExceptionStatus.SendFailure
                        || (e as WebException).Status == WebExceptionStatus.ConnectFailure)
                    {
                        throw e;
                    }
                }

                if (retryTimes <= 0)
                {
                    return new CallRet(HttpStatusCode.BadRequest, e);
                }

                #region Counting down

                if (sleepBeforeRetry > 0)
                {
                    Thread.Sleep(sleepBeforeRetry);
                }

                #endregion

                return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
            }

            if (response != null)
            {
                HttpStatusCode statusCode = response.StatusCode;

                // Retry if following status was got.
                if (retryTimes > 0
                    && (statusCode == HttpStatusCode.Forbidden
                    || statusCode == HttpStatusCode.GatewayTimeout
                    || statusCode == HttpStatusCode.InternalServerError
                    || statusCode == HttpStatusCode.NotFound
                    || statusCode == HttpStatusCode.RequestTimeout
                    || statusCode == HttpStatusCode.ServiceUnavailable))
                {
                    #region Counting down

                    if (sleepBeforeRetry > 0)
                    {
                        Thread.Sleep(sleepBeforeRetry);
                    }

                    #endregion


                    return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
                }

                // The body is read fully as text and stored in the CallRet along with the status
                // code.
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();

                    return new CallRet(statusCode, result);
                }
            }
            else
            {
                return new CallRet(HttpStatusCode.BadRequest, "No response is got.");
            }
        }

        /// <summary>
        /// Passes the whole message to Utils.PutFileWithoutKey, then answers the active add-in with
        /// putqiniu, the same msgid and the returned string.
        /// </summary>
        void PutFileWithoutKey(JObject jcmd)
        {
            string msgid = (string)jcmd["msgid"];
            string ret = Utils.PutFileWithoutKey(jcmd);

            object obj = new
            {
                op = "putqiniu",
                msgid = msgid,
                datastring = ret
            };

            Globals.ThisAddIn.AddinsServer.Send(Globals.ThisAddIn.ActiveAddin, obj);
        }
        #endregion

        #region Socket clients

        /// <summary>
        /// Runs on its own thread for each message handed off by ReceiveMessage. A message with a
        /// positive integer exemsgid is first offered to SendWait: it is stored and nothing else
        /// happens, unless a reply with that ID is already waiting. Otherwise op selects the work:
        /// HTTP and upload proxies that answer ActiveAddin, user and lesson updates, presentation
        /// and window handling, slide navigation, and forwarding of unknown ops to RainMessager.
        /// Dispatcher.Invoke blocks this thread until its delegate has run on the UI thread.
        /// </summary>
        void ProcessRemote(object cmd)
        {
            try
            {
                JObject jcmd = JObject.Parse(cmd as string);

                #region Responsed msg

                if (jcmd["exemsgid"] != null)
                {
                    if (jcmd["exemsgid"].Type == JTokenType.Integer)
                    {
                        try
                        {
                            int exemsgid = (int)jcmd["exemsgid"];

                            // For example, exemsgid 7 arriving while no reply 7 is stored is saved
                            // for SendWait. A second 7 arriving before SendWait removes the first
                            // falls through and is handled by its op. An exemsgid of 0 or below is
                            // ignored here.
                            if (exemsgid > 0 && !_localSendWaitResponses.ContainsKey(exemsgid))
                            {
                                _localSendWaitResponses[exemsgid] = cmd as string;
                                return;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                #endregion

                #region Main Process

                string op = (string)jcmd["op"];
                switch (op)
                {
                    case "downloadstring":
                        DownloadString(jcmd);
                        break;
                    case "downloaddata":
                        DownloadData(jcmd);
                        break;
                    case "postjson":
                        PostJson(jcmd);
                        break;
                    case "getjson":
                        GetJson(jcmd);
                        break;
                    case "putqiniu":
                        PutFileWithoutKey(jcmd);
                        break;

                    case "newmsgid":
                        {
                            // ReceiveMessage set ActiveAddin to the sender, but another message
                            // can move it before this thread runs. The reply goes to whichever
                            // endpoint ActiveAddin names now.
                            if (Globals.ThisAddIn.ActiveAddin != null
                                && _clients.ContainsKey(Globals.ThisAddIn.ActiveAddin))
                            {
                                int addinmsgid = (int)jcmd["addinmsgid"];

                                // The executor ID comes from RainProtocol.NewMsgID, not from this
                                // class's NewMsgID, and both IDs are sent back together.
                                int executorMsgId = RainProtocol.NewMsgID();

                                Send(_clients[Globals.ThisAddIn.ActiveAddin], JsonConvert.SerializeObject(new
                                {
                                    op = "newmsgid",
                                    role = "exe",
                                    addinmsgid = addinmsgid,
                                    executormsgid = executorMsgId
                                }));
                            }
                        }
                        break;
                    case "helloexe":
                        {
                            Globals.ThisAddIn.log("Receive hello from addin", Rain.Conf.Config.LogLevel.INFO);

                            try
                            {
                                // The culture is changed only when lang differs from the current
                                // one, and any exception from ChangeCulture is ignored.
                                if (jcmd["lang"] != null)
                                {
                                    try
                                    {
                                        var lang = (string)jcmd["lang"];
                                        if (!string.Equals(lang, ResourcesManager.CurrentUsedCultureName))
                                        {
                                            Rain.ResourcesManager.ChangeCulture(lang);
                                        }
                                    }
                                    catch
                                    { }
                                }

                                bool needbroadcast = false;
                                RainUser user = new RainUser();

                                if (jcmd["user"] != null)
                                {
                                    // user is a JSON string inside the message, so it is populated
                                    // from that string value, with dates in the sortable "s"
                                    // format.
                                    JsonConvert.PopulateObject((string)jcmd["user"], user,
                                                     new JsonSerializerSettings { DateFormatString = "s" });
                                }
                                if (user.IsLogined)
                                {
                                    // Login state is refreshed only when the user ID or auth
                                    // differs from the active user. The same user saying hello
                                    // again changes nothing and triggers no broadcast.
                                    if (Globals.ThisAddIn.ActiveUser.UserID != user.UserID || Globals.ThisAddIn.ActiveUser.Auth != user.Auth)
                                    {
                                        needbroadcast = true;

                                        if (Globals.ThisAddIn.RainMessager == null)
                                        {
                                            Globals.ThisAddIn.RainMessager = new RainMessager(false);
                                        }

                                        Globals.ThisAddIn.ActiveUser.update((string)jcmd["user"]);

                                        if (jcmd["avaterfile"] != null && jcmd["avaterfile"].Type == JTokenType.String)
                                        {
                                            UpdateAvater((string)jcmd["avaterfile"], false);
                                        }


                                        bool isbluetooth = false;

                                        // Any mode other than exactly Bluetooth, including a
                                        // missing one, counts as WS.
                                        if (jcmd["mode"] != null)
                                        {
                                            if ((string)jcmd["mode"] == "Bluetooth")
                                            {
                                                isbluetooth = true;
                                            }
                                        }

                                        if (Globals.ThisAddIn.RainMessager.IsBluetooth != isbluetooth)
                                        {
                                            Globals.ThisAddIn.RainMessager.SetBluetooth(isbluetooth, false);
                                        }

                                        Globals.ThisAddIn.updateLoginBtn(Globals.ThisAddIn.ActiveUser);

                                        // In WS mode the server connection is started right after
                                        // the user changes; in Bluetooth mode it is not.
                                        if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
                                        {
                                            Globals.ThisAddIn.RainMessager.initConnection();
                                        }
                                    }
                                }

                                bool broadcastLesson = false;

                                EvdeTix.Lesson.RainLesson newLesson = null;
                                if (jcmd["lesson"] != null)
                                {
                                    // A placeholder lesson with ID 0 is populated from the nested
                                    // lesson string. A parse failure keeps ID 0, which the check
                                    // below treats as no lesson.
                                    newLesson = new EvdeTix.Lesson.RainLesson("", 0, 0, "", "", "");
                                    try
                                    {
                                        JsonConvert.PopulateObject((string)jcmd["lesson"], newLesson, new JsonSerializerSettings { DateFormatString = "s" });
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Invoke is synchronous, so broadcastLesson is final before the
                                // code after it reads the flag. When nobody is logged in, lesson
                                // data is cleared first.
                                Globals.ThisAddIn.Dispatcher.Invoke(
                                    new Action(
                                        delegate
                                        {
                                            if (!Globals.ThisAddIn.IsLogin)
                                            {
                                                Globals.ThisAddIn.ClearLessonData();
                                            }

                                            if (newLesson != null && newLesson.ID > 0)
                                            {
                                                if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != newLesson.ID)
                                                {
                                                    Globals.ThisAddIn.ClearLessonData();

                                                    // Only these six fields of the parsed lesson carry
                                                    // over into the new active lesson.
                                                    Globals.ThisAddIn.ActiveLesson = new EvdeTix.Lesson.RainLesson(newLesson.Title, newLesson.ID, newLesson.ClassroomID,
                                                        newLesson.QRCodeURL, newLesson.InviteCode, newLesson.QRCodeText);
                                                    broadcastLesson = true;
                                                }
                                            }
                                        }
                                    ));

                                // The hello reply goes out after the updates above, so it carries
                                // the user and lesson just adopted.
                                SendHello(Globals.ThisAddIn.ActiveAddin);

                                if (needbroadcast)
                                {
                                    BroadcastUser();
                                }

                                if (broadcastLesson)
                                {
                                    BroadcastLesson();

                                    // When the lesson changed and NIsShown is false, the active
                                    // add-in is asked to resume that lesson with lessonresume.
                                    if (!Globals.ThisAddIn.NIsShown)
                                    {
                                        Globals.ThisAddIn.SendToActiveClient(new
                                        {
                                            op = "lessonresume",
                                            lessonid = Globals.ThisAddIn.ActiveLesson.ID,
                                        });
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;

                    case "updatelang":
                        {
                            if (jcmd["lang"] != null)
                            {
                                try
                                {
                                    var lang = (string)jcmd["lang"];
                                    if (!string.Equals(lang, ResourcesManager.CurrentUsedCultureName))
                                    {
                                        Rain.ResourcesManager.ChangeCulture(lang);
                                    }
                                }
                                catch
                                { }
                            }
                            break;
                        }
                    case "updateuser":
                        {
                            // Like the user part of helloexe, but with no mode switch. When the
                            // incoming user is logged out, the active user is logged out too and
                            // the RainMessager connection is closed. Any difference in ID or auth
                            // ends with BroadcastUser, even when both users are logged out.
                            RainUser user = new RainUser();
                            if (jcmd["user"] != null)
                            {
                                JsonConvert.PopulateObject((string)jcmd["user"], user,
                                                     new JsonSerializerSettings { DateFormatString = "s" });
                            }
                            if (Globals.ThisAddIn.ActiveUser.UserID == user.UserID && Globals.ThisAddIn.ActiveUser.Auth == user.Auth)
                            {
                                break; // Nothing changed.
                            }

                            if (user.IsLogined)
                            {
                                if (Globals.ThisAddIn.RainMessager == null)
                                {
                                    Globals.ThisAddIn.RainMessager = new RainMessager(false);
                                }

                                Globals.ThisAddIn.ActiveUser.update((string)jcmd["user"]);

                                if (jcmd["avaterfile"] != null && jcmd["avaterfile"].Type == JTokenType.String)
                                {
                                    UpdateAvater((string)jcmd["avaterfile"], false);
                                }

                                Globals.ThisAddIn.updateLoginBtn(Globals.ThisAddIn.ActiveUser);

                                if (!Globals.ThisAddIn.RainMessager.IsBluetooth)
                                {
                                    Globals.ThisAddIn.RainMessager.initConnection();
                                }
                            }
                            else if (Globals.ThisAddIn.ActiveUser.IsLogined)
                            {
                                Globals.ThisAddIn.ActiveUser.Logout();

                                if (Globals.ThisAddIn.RainMessager != null)
                                {
                                    Globals.ThisAddIn.RainMessager.CloseConnection();
                                }
                            }

                            BroadcastUser();
                        }
                        break;
                    case "updateavatar":
                        {
                            #region Can not login. False
                            // The avatar is loaded only when a user is logged in, has no avatar
                            // image yet, and the uid matches. In every other case the message is
                            // dropped.
                            if (!Globals.ThisAddIn.IsLogin)
                            {
                                break;
                            }
                            if (Globals.ThisAddIn.ActiveUser.avatarImage != null)
                            {
                                break;
                            }
                            #endregion

                            int uid = (int)jcmd["uid"];
                            if (Globals.ThisAddIn.ActiveUser.UserID != uid) { break; }

                            // Passing true re-broadcasts the avatar path to all add-ins through
                            // Globals.ThisAddIn.Broadcast once it loads.
                            UpdateAvater((string)jcmd["file"], true);
                        }
                        break;
                    case "useravatar":
                        {
                            int addinmsgid = -1;
                            if (jcmd["addinmsgid"] != null && jcmd["addinmsgid"].Type == JTokenType.Integer)
                            {
                                addinmsgid = (int)jcmd["addinmsgid"];
                            }

                            // A missing uid throws in the cast, and the outer catch drops the
                            // request.
                            if ((int)jcmd["uid"] == Globals.ThisAddIn.ActiveUser.UserID)
                            {
                                #region Try to wait.
                                // Waits while the active user's avatar is still downloading, for
                                // at most 1000 sleeps of 100 ms (about 100 s), holding this thread
                                // the whole time.
                                int sleepTimes = 100000;
                                while (sleepTimes > 0 && Globals.ThisAddIn.DownloadingUserAvatar)
                                {
                                    Thread.Sleep(100);
                                    sleepTimes -= 100;
                                }
                                #endregion

                                #region Try to get from server
                                // If there is still no avatar image, a fresh fetch is started and
                                // this request gets no direct answer. Otherwise TryResetAvatar
                                // answers the active add-in with addinmsgid.
                                if (Globals.ThisAddIn.IsLogin && Globals.ThisAddIn.ActiveUser.avatarImage == null)
                                {
                                    Globals.ThisAddIn.TryGetAvatar(Globals.ThisAddIn.ActiveUser);

                                    break;
                                }
                                #endregion

                                Globals.ThisAddIn.TryResetAvatar(Globals.ThisAddIn.ActiveAddin, addinmsgid);
                            }
                            else
                            {
                                // For another user's uid, a request with a positive addinmsgid
                                // gets an updateavatar reply with an empty file; a request without
                                // one gets nothing.
                                if (addinmsgid > 0)
                                {
                                    Globals.ThisAddIn.SendToActiveClient(new
                                    {
                                        op = "updateavatar",
                                        file = "",
                                        uid = (int)jcmd["uid"],
                                        addinmsgid = addinmsgid
                                    });
                                }
                            }
                        }
                        break;

                    case "updateuserconf":
                        // The conf string is applied to a fresh RainUserConfig, which is then
                        // passed to the active user's PPT_Config_Data. The original message text
                        // is re-broadcast unchanged to every add-in, the sender included.
                        RainUserConfig conf = new RainUserConfig();
                        if (jcmd["conf"] != null)
                        {
                            JsonConvert.PopulateObject((string)jcmd["conf"], conf,
                                                     new JsonSerializerSettings { DateFormatString = "s" });
                        }

                        if (Globals.ThisAddIn.ActiveUser == null)
                        {
                            break;
                        }
                        Globals.ThisAddIn.ActiveUser.PPT_Config_Data.SetProperties(conf);
                        var strconf = cmd as string;

                        if (!string.IsNullOrEmpty(strconf))
                        {
                            Broadcast(strconf);
                        }
                        break;

                    case "updatelesson":
                        {
                            EvdeTix.Lesson.RainLesson newLesson = null;
                            if (jcmd["lesson"] != null)
                            {
                                newLesson = new EvdeTix.Lesson.RainLesson("", 0, 0, "", "", "");
                                try
                                {
                                    JsonConvert.PopulateObject((string)jcmd["lesson"], newLesson, new JsonSerializerSettings { DateFormatString = "s" });
                                }
                                catch
                                {
                                }
                            }

                            bool needUpdate = false;

                            Globals.ThisAddIn.Dispatcher.Invoke(
                                    new Action(
                                        delegate
                                        {
                                            // A missing or zero-ID lesson clears the active lesson
                                            // if there is one. A different positive ID replaces
                                            // it. The same ID changes nothing and broadcasts
                                            // nothing.
                                            if (newLesson == null || newLesson.ID <= 0)
                                            {
                                                if (Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID > 0)
                                                {
                                                    Globals.ThisAddIn.ClearLessonData();
                                                    needUpdate = true;
                                                }
                                            }
                                            else
                                            {
                                                if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != newLesson.ID)
                                                {

                                                    Globals.ThisAddIn.ClearLessonData();


                                                    Globals.ThisAddIn.ActiveLesson = new EvdeTix.Lesson.RainLesson(newLesson.Title, newLesson.ID, newLesson.ClassroomID,
                                                        newLesson.QRCodeURL, newLesson.InviteCode, newLesson.QRCodeText);

                                                    needUpdate = true;
                                                }
                                            }
                                        }
                                    ));

                            if (needUpdate)
                            {
                                BroadcastLesson();
                            }
                        }
                        break;
                    case "lessonresumed":
                        {
                            // The message is ignored unless lessonid matches the active lesson. A
                            // missing lessonid throws, and the message is dropped.
                            int lessonid = (int)jcmd["lessonid"];

                            if (Globals.ThisAddIn.ActiveLesson == null || Globals.ThisAddIn.ActiveLesson.ID != lessonid)
                            {
                                break;
                            }

                            Globals.ThisAddIn.LessonResumed();

                            // A message with wWidth carries window geometry. The geometry is
                            // stored and the windows are repositioned before the presentation is
                            // applied.
                            if (jcmd["wWidth"] != null)
                            {
                                RefreshWndPosData(jcmd);

                                Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                    delegate
                                    {
                                        try
                                        {
                                            Globals.ThisAddIn.ResetAllWndPos();
                                        }
                                        catch 
                                        { }

                                        try
                                        {
                                            Globals.ThisAddIn.ShowDanmakuCurtain(true, true);
                                            Globals.ThisAddIn.DownloadQRCode();
                                            Globals.ThisAddIn.ResetMagicBoxPos();
                                        }
                                        catch 
                                        { }
                                    }));
                            }

                            if (jcmd["presentation"] != null)
                            {
                                var presRet = GetPresRet(cmd);

                                Globals.ThisAddIn.Dispatcher.Invoke(
                                    new Action(
                                    delegate
                                    {
                                        try
                                        {
                                            Globals.ThisAddIn.PresentationUpdated(presRet.fullname, presRet.presentation, presRet.slideinfos);
                                        }
                                        catch 
                                        { }
                                    }));

                                // hwnd is passed to SetSlideShowWnd only when it is a positive
                                // integer; any other value leaves the slideshow window as it was.
                                int hwnd = -1;
                                if (jcmd["hwnd"] != null && jcmd["hwnd"].Type == JTokenType.Integer)
                                {
                                    hwnd = (int)jcmd["hwnd"];
                                }

                                if (hwnd > 0)
                                {
                                    Globals.ThisAddIn.SetSlideShowWnd(hwnd);
                                }
                            }

                            // When N is not shown and a positive window size is known, the curtain
                            // and QR code are shown again.
                            if (!Globals.ThisAddIn.NIsShown && Globals.ThisAddIn.wWidth > 0 && Globals.ThisAddIn.wHeight > 0)
                            {
                                Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                    delegate
                                    {

                                        try
                                        {
                                            Globals.ThisAddIn.ShowDanmakuCurtain(true, true);
                                            Globals.ThisAddIn.DownloadQRCode();
                                        }
                                        catch
                                        {}
                                    }));
                            }

                            int si = -1;
                            if (jcmd["si"] != null && jcmd["si"].Type == JTokenType.Integer)
                            {
                                si = (int)jcmd["si"];
                            }

                            // A positive si sets the current slide and redraws the problem pad. A
                            // missing or non-integer si skips this step.
                            if (si > 0)
                            {
                                Globals.ThisAddIn.CurrentSlideIndex = si;

                                Globals.ThisAddIn.Dispatcher.Invoke(
                                    new Action(
                                    delegate
                                    {
                                        try
                                        {
                                            Globals.ThisAddIn.RefreshProblemPad();
                                        }
                                        catch 
                                        { }
                                    }));
                            }
                        }
                        break;
                    case "connectserver":
                        {
                            // With no live connection thread, WS mode is forced and the connection
                            // started. With one alive, every add-in is told that the connection is
                            // up.
                            if (!Globals.ThisAddIn.RainMessager.ConnectionThreadIsAlive)
                            {
                                Globals.ThisAddIn.RainMessager.SetBluetooth(false, false);
                                Globals.ThisAddIn.RainMessager.initConnection();
                            }
                            else
                            {
                                Globals.ThisAddIn.AddinsServer.Broadcast(JsonConvert.SerializeObject(new
                                {
                                    op = "connectserver",
                                    role = "exe",
                                    value = true
                                }));
                            }
                        }
                        break;
                    case "disconnectserver":
                        {
                            if (Globals.ThisAddIn.RainMessager == null)
                            {
                                break;
                            }
                            Globals.ThisAddIn.RainMessager.CloseConnection();
                        }
                        break;
                    case "reconnect":
                        {
                            if (Globals.ThisAddIn.RainMessager == null)
                            {
                                break;
                            }
                            Globals.ThisAddIn.RainMessager.Reconnect();
                        }
                        break;

                    case "resetwndpos":
                        {
                            // resetwndpos updates both the window (w*) and area (a*) values;
                            // resetwndarea below updates only the area.
                            RefreshWndPosData(jcmd);

                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                delegate
                                {
                                    try
                                    {
                                        Globals.ThisAddIn.ResetAllWndPos();
                                    }
                                    catch
                                    { }
                                }));
                        }
                        break;
                    case "resetwndarea":
                        {
                            RefreshWndAreaData(jcmd);

                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                delegate
                                {
                                    try
                                    {
                                        Globals.ThisAddIn.ResetAllWndPos();
                                    }
                                    catch
                                    { }
                                }));
                        }
                        break;
                    case "activate":
                        {
                            Globals.ThisAddIn.NTWinActivate();
                        }
                        break;
                    case "activated":
                        {
                            // Activates only when the message has an integer hwnd and active is
                            // false. A missing active throws in the cast, and the message is
                            // dropped.
                            if (jcmd["hwnd"] != null && jcmd["hwnd"].Type == JTokenType.Integer && !(bool)jcmd["active"])
                            {
                                Globals.ThisAddIn.NTWinActivate();
                            }
                        }
                        break;
                    case "customlogo":
                        {
                            // Only a real boolean def is applied; other types leave the logo
                            // setting unchanged.
                            if (jcmd["def"] != null && jcmd["def"].Type == JTokenType.Boolean)
                            {
                                Rain.CResources.SetDefault((bool)jcmd["def"]);
                            }
                        }
                        break;
                    case "slidenav":
                        {
                            // im starts as true and keeps that value when the field is missing or
                            // not a boolean, because the failed cast is caught.
                            bool im = true;
                            try
                            {
                                im = (bool)jcmd["im"];  // lesson mode
                            }
                            catch { }

                            if (im)
                            {
                                try
                                {
                                    Globals.ThisAddIn.ClearProblemDisplay();
                                    Globals.ThisAddIn.HideMediaPlayer();

                                    // A missing to throws here and skips the rest of this block,
                                    // including the pad refresh.
                                    Globals.ThisAddIn.CurrentSlideIndex = (int)(jcmd["to"]);

                                    Globals.ThisAddIn.log("EvdeTix Goto Slide: " + Globals.ThisAddIn.CurrentSlideIndex, Rain.Conf.Config.LogLevel.ALL);

                                    // Pads are hidden and redrawn only when NP is not running.
                                    if (!Globals.ThisAddIn.NPIsAlive)
                                    {
                                        #region  不是 NP 模式显示
                                        Globals.ThisAddIn.log("Hide all pads", Rain.Conf.Config.LogLevel.INFO);
                                        Globals.ThisAddIn.HideAll();

                                        Globals.ThisAddIn.log("Show Rain Buttons", Rain.Conf.Config.LogLevel.INFO);
                                        Globals.ThisAddIn.RefreshProblemPad();
                                        #endregion

                                    }
                                }
                                catch 
                                {
                                }
                            }

                            // The message is forwarded only when it carries presentation and NP is
                            // not running. It is re-parsed from the original text, so the JSON
                            // RainMessager sends matches what arrived.
                            if (jcmd["presentation"] != null && !Globals.ThisAddIn.NPIsAlive)
                            {
                                #region Broadcast to All Pads
                                Globals.ThisAddIn.log("slidenav", Rain.Conf.Config.LogLevel.INFO);

                                var strobj = cmd as string;

                                if (!string.IsNullOrEmpty(strobj))
                                {// Same string                           
                                    Globals.ThisAddIn.RainMessager.Send(JsonConvert.DeserializeObject(strobj));
                                }
                                #endregion
                            }
                        }
                        break;

                    case "showfinished":
                        {
                            // The show is ended on the UI thread before the message is forwarded.
                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                delegate
                                {
                                    try
                                    {
                                        Globals.ThisAddIn.DoEndSlideShow();
                                        Globals.ThisAddIn.HideMediaPlayer();
                                    }
                                    catch
                                    { }
                                }));

                            #region Broadcast to All
                            string role = "";
                            bool needBroadcast = true;

                            try
                            {
                                if (jcmd["role"] != null)
                                {
                                    role = (string)jcmd["role"];
                                }
                            }
                            catch
                            { }
                            // A message with role exe is not forwarded; any other role, or none,
                            // is forwarded.
                            if (!string.IsNullOrEmpty(role) && role == "exe")
                            {
                                needBroadcast = false;
                            }

                            var strobj = cmd as string;

                            if (!string.IsNullOrEmpty(strobj) && needBroadcast)
                            {// Same string  
                                Globals.ThisAddIn.RainMessager.Send(JsonConvert.DeserializeObject(strobj));
                            }
                            #endregion
                        }
                        break;
                    case "showpresentation":
                        {
                            try
                            {
                                int slideindex = -1;
                                if (jcmd["slideindex"] != null && jcmd["slideindex"].Type == JTokenType.Integer)
                                {
                                    slideindex = (int)jcmd["slideindex"];
                                }

                                // The slide index is applied only when it is positive and
                                // different from the current one. The forwarding below runs either
                                // way.
                                if (slideindex > 0 && Globals.ThisAddIn.CurrentSlideIndex != slideindex)
                                {
                                    Globals.ThisAddIn.CurrentSlideIndex = slideindex;

                                    Globals.ThisAddIn.Dispatcher.Invoke(
                                    new Action(
                                    delegate
                                    {
                                        try
                                        {
                                            Globals.ThisAddIn.ResetMagicBoxPos();

                                            Globals.ThisAddIn.RefreshProblemPad();

                                            Globals.ThisAddIn.log("showpresentation", Rain.Conf.Config.LogLevel.INFO);
                                        }
                                        catch
                                        {}
                                    }));
                                }
                            }
                            catch
                            { }

                            #region Broadcast to All

                            var strobj = cmd as string;

                            if (!string.IsNullOrEmpty(strobj))
                            {// Same string                           
                                Globals.ThisAddIn.RainMessager.Send(JsonConvert.DeserializeObject(strobj));
                            }
                            #endregion
                        }
                        break;
                    case "blackpage":
                        {
                            #region Broadcast to All
                            Globals.ThisAddIn.BlackPage();

                            #endregion
                        }
                        break;
                    case "renewpresconfirm":
                        {
                            Globals.ThisAddIn.ReconnectConfirm();
                        }
                        break;
                    case "beginslideshow":
                        // Set for the whole handler, so the showpresasync, presentationcreated and
                        // presentationupdated threads that check it wait until BeginSlideShow has
                        // run. The finally clears it even when a cast below throws.
                        _startingSlideShow = true;
                        try
                        {
                            RefreshWndPosData(jcmd);

                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                delegate
                                {
                                    try
                                    {
                                        Globals.ThisAddIn.ResetAllWndPos();
                                    }
                                    catch 
                                    {}
                                }));

                            // sv and hwnd are read after the windows are repositioned. A missing
                            // value throws here and skips BeginSlideShow, and the finally still
                            // clears the flag.
                            bool sv = (bool)jcmd["sv"];
                            int hwnd = (int)jcmd["hwnd"];

                            Globals.ThisAddIn.Dispatcher.Invoke(new Action(
                                delegate
                                {
                                    try
                                    {
                                        Globals.ThisAddIn.BeginSlideShow(sv, hwnd);
                                    }
                                    catch 
                                    {}
                                }));

                            // When sv is false, the active add-in is asked to send showpresasync,
                            // which the case below handles.
                            if (!sv)
                            {
                                Globals.ThisAddIn.SendToActiveClient(new
                                {
                                    op = "showpresasync",
                                });
                            }
                        }
                        finally
                        {
                            _startingSlideShow = false;
                        }
                        break;

                    case "showpresasync":
                        {
                            if (Globals.ThisAddIn.ActiveLesson != null)
                            {
                                // Ignored unless a lesson is active and lessonid matches it. A
                                // missing lessonid throws, and the message is dropped.
                                int lessonid = (int)jcmd["lessonid"];

                                if (Globals.ThisAddIn.ActiveLesson.ID == lessonid)
                                {
                                    // GetPresRet parses the presentation data before the wait;
                                    // only the UI call waits for _startingSlideShow to clear.
                                    var presRet = GetPresRet(cmd);

                                    while (_startingSlideShow)
                                    {// Must block the thread to wait for beginning done.
                                        Thread.Sleep(10);
                                    }

                                    Globals.ThisAddIn.Dispatcher.Invoke(
                                        new Action(
                                        delegate
                                        {
                                            try
                                            {
                                                Globals.ThisAddIn.ShowPresAsync(presRet.fullname, presRet.presentation, presRet.slideinfos);
                                            }
                                            catch 
                                            {}
                                        }));
                                }
                            }
                        }
                        break;
                    case "presentationcreated":
                        {
                            if (Globals.ThisAddIn.ActiveLesson != null)
                            {
                                int lessonid = (int)jcmd["lessonid"];

                                if (Globals.ThisAddIn.ActiveLesson.ID == lessonid)
                                {
                                    var presRet = GetPresRet(cmd);

                                    while (_startingSlideShow)
                                    {// Must block the thread to wait for beginning done.
                                        Thread.Sleep(10);
                                    }

                                    Globals.ThisAddIn.Dispatcher.Invoke(
                                        new Action(
                                        delegate
                                        {
                                            try
                                            {
                                                Globals.ThisAddIn.PresentationUpdated(presRet.fullname, presRet.presentation, presRet.slideinfos);
                                                Globals.ThisAddIn.PadResumeButton(false);
                                            }
                                            catch 
                                            {}
                                        }));

                                    // After the UI update, RainMessager is told the lesson ID, the
                                    // ActivePres ID and its completion flag. These are read after
                                    // Invoke returns, so they reflect this update.
                                    Globals.ThisAddIn.RainMessager.Send(new
                                    {
                                        op = "presentationcreated",
                                        lessonid = Globals.ThisAddIn.ActiveLesson.ID,
                                        presentationid = Globals.ThisAddIn.ActivePres.PresentationID,
                                        completed = Globals.ThisAddIn.ActivePres.DataCompleted,
                                    });
                                }
                            }
                        }
                        break;

                    case "presentationupdated":
                        {
                            if (Globals.ThisAddIn.ActiveLesson != null)
                            {
                                int lessonid = (int)jcmd["lessonid"];

                                if (Globals.ThisAddIn.ActiveLesson.ID == lessonid)
                                {
                                    var presRet = GetPresRet(cmd);

                                    while (_startingSlideShow)
                                    {// Must block the thread to wait for beginning done.
                                        Thread.Sleep(10);
                                    }

                                    Globals.ThisAddIn.Dispatcher.Invoke(
                                        new Action(
                                        delegate
                                        {
                                            try
                                            {
                                                Globals.ThisAddIn.PresentationUpdated(presRet.fullname, presRet.presentation, presRet.slideinfos);
                                            }
                                            catch 
                                            {}
                                        }));

                                    // Same report as presentationcreated, under the
                                    // presentationupdated op, and sent only after
                                    // PresentationUpdated has run on the UI thread.
                                    Globals.ThisAddIn.RainMessager.Send(new
                                    {
                                        op = "presentationupdated",
                                        lessonid = Globals.ThisAddIn.ActiveLesson.ID,
                                        presentationid = Globals.ThisAddIn.ActivePres.PresentationID,
                                        completed = Globals.ThisAddIn.ActivePres.DataCompleted,
                                    });
                                }
                            }
                        }
                        break;
                    default:
                        {
                            #region Broadcast to All Pads

                            var strobj = cmd as string;

                            if (!string.IsNullOrEmpty(strobj))
                            {// Same string                            
                                // Unknown ops are forwarded to RainMessager as re-parsed JSON,
                                // with no local handling.
                                Globals.ThisAddIn.RainMessager.Send(JsonConvert.DeserializeObject(strobj));
                            }
                            #endregion
                        }
                        break;
                }
                #endregion
            }
            catch (Exception e)
            {
                // Any exception not caught inside a handler, such as bad JSON or a missing field
                // in a cast, ends up here and is only logged. No reply is sent.
                Globals.ThisAddIn.log("Process addin data failed. " + e.ToString(), Rain.Conf.Config.LogLevel.ALL);
            }
        }

        /// <summary>
        /// Copies the window (w*) and area (a*) geometry from a message into Globals.ThisAddIn.
        /// Each field has its own try, so a missing or non-numeric value leaves that one field
        /// unchanged while the rest update. For example, a message with only wWidth and wHeight
        /// changes just those two.
        /// </summary>
        static void RefreshWndPosData(JObject jcmd)
        {
            try
            {
                Globals.ThisAddIn.wWidth = (double)jcmd["wWidth"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.wHeight = (double)jcmd["wHeight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.wLeft = (double)jcmd["wLeft"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.wTop = (double)jcmd["wTop"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.wRight = (double)jcmd["wRight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.wBottom = (double)jcmd["wBottom"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aWidth = (double)jcmd["aWidth"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aHeight = (double)jcmd["aHeight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aLeft = (double)jcmd["aLeft"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aTop = (double)jcmd["aTop"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aRight = (double)jcmd["aRight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aBottom = (double)jcmd["aBottom"];
            }
            catch
            { }
        }

        /// <summary>
        /// Follows the same per-field rule as RefreshWndPosData, but for the six area values only;
        /// the w* values are left as they are.
        /// </summary>
        static void RefreshWndAreaData(JObject jcmd)
        {
            try
            {
                Globals.ThisAddIn.aWidth = (double)jcmd["aWidth"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aHeight = (double)jcmd["aHeight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aLeft = (double)jcmd["aLeft"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aTop = (double)jcmd["aTop"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aRight = (double)jcmd["aRight"];
            }
            catch
            { }
            try
            {
                Globals.ThisAddIn.aBottom = (double)jcmd["aBottom"];
            }
            catch
            { }
        }
        /// <summary>
        /// Tells every add-in who the current user is. When logged in, the message carries the user
        /// as a nested JSON string plus the avatar path. When logged out, it carries only op and
        /// role, so receivers see no user field.
        /// </summary>
        void BroadcastUser()
        {
            string sendmsg = null;
            if (Globals.ThisAddIn.IsLogin)
            {
                sendmsg = JsonConvert.SerializeObject(new
                {
                    op = "updateuser",
                    role = "exe",
                    user = JsonConvert.SerializeObject(Globals.ThisAddIn.ActiveUser),
                    avaterfile = Globals.ThisAddIn.GetAvaterPath(),
                });
            }
            else
            {
                sendmsg = JsonConvert.SerializeObject(new
                {
                    op = "updateuser",
                    role = "exe",
                });
            }
            Broadcast(sendmsg);
        }

        /// <summary>
        /// Sends every add-in the active lesson as a nested JSON string. If there is no lesson, or
        /// its ID is not positive, it sends updatelesson with no lesson field.
        /// </summary>
        void BroadcastLesson()
        {
            string sendmsg = null;

            if (Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID > 0)
            {
                sendmsg = JsonConvert.SerializeObject(new
                {
                    op = "updatelesson",
                    role = "exe",
                    lesson = JsonConvert.SerializeObject(Globals.ThisAddIn.ActiveLesson),
                });
            }
            else
            {
                sendmsg = JsonConvert.SerializeObject(new
                {
                    op = "updatelesson",
                    role = "exe",
                });
            }

            Broadcast(sendmsg);
        }

        /// <summary>
        /// Loads the image at filepath as the active user's avatar and records the path. A missing
        /// file or any load failure changes nothing. With broadcast true, every add-in is told the
        /// new path and user ID. A Bitmap created from a file keeps that file open for as long as
        /// the image lives.
        /// </summary>
        static void UpdateAvater(string filepath, bool broadcast)
        {
            if (File.Exists(filepath))
            {
                try
                {
                    System.Drawing.Image img = new System.Drawing.Bitmap(filepath);
                    Globals.ThisAddIn.ActiveUser.avatarImage = img;
                    Globals.ThisAddIn.ActiveUser.avatarLocalPath = filepath;

                    if (broadcast)
                    {
                        Globals.ThisAddIn.Broadcast(new
                        {
                            op = "updateavatar",
                            file = filepath,
                            uid = Globals.ThisAddIn.ActiveUser.UserID
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds an ActivePresRet for the active lesson and overlays it with fields from the whole
        /// message. A populate failure is swallowed, and the object is returned anyway.
        /// </summary>
        static EvdeTix.Lesson.ActivePresRet GetPresRet(object cmd)
        {
            EvdeTix.Lesson.ActivePresRet presRet = new EvdeTix.Lesson.ActivePresRet(Globals.ThisAddIn.ActiveLesson);

            try
            {
                JsonConvert.PopulateObject(
                    (string)cmd, presRet, new JsonSerializerSettings { DateFormatString = "s" });
            }
            catch
            {
            }

            return presRet;
        }
        #endregion

        /// <summary>
        /// Timer callback that shuts the application down when no add-in stays connected. The first
        /// tick with no clients and Closing false starts a phase: it records _closingBegin, sets
        /// Closing, and picks a 60 s wait if a user is logged in or 10 s otherwise. Later ticks
        /// rearm the timer until that wait has passed, then end the lesson if the conditions below
        /// hold, and call Shutdown. For example, a logged-in phase starting at t=0 logs Close later
        /// on the ticks near 10 to 50 s, and shuts down on the tick near 60 s.
        /// </summary>
        private void ClosingCountDown_Ticks(object status)
        {
            // Disarmed first so no tick overlaps the work. A tick that finds clients connected
            // leaves it disarmed, and CloseOneConnect rearms it when the last client leaves.
            _closingCountDown.Change(Timeout.Infinite, Timeout.Infinite);
            if (Globals.ThisAddIn != null)
            {
                if (_clients == null || _clients.Count == 0)
                {
                    // Returns at once if another tick is still running, such as one fired
                    // immediately by CloseOneConnect's Change(0, ...).
                    if (_countDownTicksRunning)
                    {
                        return;
                    }

                    _countDownTicksRunning = true;

                    Globals.ThisAddIn.log("Countdown to Quit for no client connected.", Rain.Conf.Config.LogLevel.ALL);

                    try
                    {
                        if (Globals.ThisAddIn.Closing)
                        { // Close at last time.
                            // Elapsed milliseconds are compared with the _closingWaitTime chosen
                            // when this phase began.
                            if ((DateTime.UtcNow - _closingBegin).TotalMilliseconds < _closingWaitTime)
                            {
                                // Keep closing
                                _closingCountDown.Change(_closingCountDownInterval, _closingCountDownInterval);
                                Globals.ThisAddIn.log("Close later.", Rain.Conf.Config.LogLevel.ALL);

                                return;
                            }

                            Globals.ThisAddIn.log("End countdown.", Rain.Conf.Config.LogLevel.ALL);

                            try
                            {


                                // The lesson is ended on the server before shutdown only on a
                                // shared-version install with a logged-in user and an active
                                // lesson. A failure there is ignored, and shutdown still goes
                                // ahead.
                                if (Globals.ThisAddIn.SharedVersion && Globals.ThisAddIn.IsLogin && Globals.ThisAddIn.ActiveLesson != null && Globals.ThisAddIn.ActiveLesson.ID > 0)
                                {
                                    Globals.ThisAddIn.log("End Lesson for public computer.", Rain.Conf.Config.LogLevel.ALL);

                                    Utils.PostJSON("/api/end_lesson",
                                    new
                                    {
                                        uid = Globals.ThisAddIn.ActiveUser.UserID,
                                        auth = Globals.ThisAddIn.ActiveUser.Auth,
                                        version = "1.3",
                                        lang = Rain.ResourcesManager.CurrentUsedCultureName,
                                        lessonid = Globals.ThisAddIn.ActiveLesson.ID,
                                    }
                                    );
                                }
                            }
                            catch { }

                            Globals.ThisAddIn.log("Shutdown", Rain.Conf.Config.LogLevel.ALL);

                            // Shutdown runs on the UI thread through Invoke, and this timer thread
                            // waits for it to finish.
                            Globals.ThisAddIn.Dispatcher.Invoke(
                                new Action(
                                    delegate
                                    {
                                        try
                                        {
                                            Globals.ThisAddIn.Shutdown();
                                        }
                                        catch
                                        {
                                        }
                                    }));

                            return;
                        }

                        // The login state is read now, so logging in or out during the wait does
                        // not change the wait already chosen.
                        _closingBegin = DateTime.UtcNow;
                        Globals.ThisAddIn.Closing = true;

                        if (Globals.ThisAddIn.IsLogin)
                        {// One minutes
                            _closingWaitTime = CLOSINGWAITTIME_LONG;
                            Globals.ThisAddIn.log("Continue countdown for having user.", Rain.Conf.Config.LogLevel.ALL);
                        }
                        else
                        {// 10 s
                            _closingWaitTime = CLOSINGWAITTIME_NORMAL;
                            Globals.ThisAddIn.log("Continue countdown for no user.", Rain.Conf.Config.LogLevel.ALL);
                        }

                        // Check up 10s.
                        _closingCountDown.Change(_closingCountDownInterval, _closingCountDownInterval);
                    }
                    finally
                    {
                        // Cleared on every path out of the try, including the early returns.
                        _countDownTicksRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Disposing does exactly what CloseServer does.
        /// </summary>
        public void Dispose()
        {
            CloseServer();
        }

        /// <summary>
        /// Stops the server side in order: abort the heartbeat thread, abort the accept thread,
        /// then close the listening socket and set it to null. Each step has its own try, so one
        /// failure does not prevent the next.
        /// </summary>
        internal void CloseServer()
        {
            // Abort CheckConn
            try
            {
                // Abort raises ThreadAbortException in CheckConn, and its catch blocks turn that
                // into a normal exit.
                if (_checkConnThread != null && _checkConnThread.IsAlive)
                {
                    _checkConnThread.Abort();
                    _checkConnThread = null;
                }
            }
            catch { }

            try
            {
                if (_listenThread != null && _listenThread.IsAlive)
                {
                    _listenThread.Abort();
                    _listenThread = null;
                }
            }
            catch
            { }

            try
            {
                if (_serverSocket != null)
                {
                    // A listening socket is normally not Connected, so Shutdown is usually skipped
                    // and Close is what releases the port.
                    if (_serverSocket.Connected)
                    {
                        _serverSocket.Shutdown(SocketShutdown.Both);
                    }
                    _serverSocket.Close();
                    _serverSocket = null;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// One lock object per client socket, created by Send(Socket, string) on the first send to
        /// that socket.
        /// </summary>
        Dictionary<Socket, object> sendLockers = new Dictionary<Socket, object>();
        /// <summary>
        /// True only while the beginslideshow handler runs; the three presentation handlers poll it
        /// every 10 ms.
        /// </summary>
        bool _startingSlideShow = false;
        /// <summary>
        /// True while ClosingCountDown_Ticks is doing its countdown work, so a second tick returns
        /// at once.
        /// </summary>
        bool _countDownTicksRunning = false;

        /// <summary>
        /// Tears down one client. It clears ActiveAddin if it pointed here, closes the socket,
        /// removes the endpoint from all four dictionaries, and fires the countdown timer at once
        /// if no client is left. Either argument may be null: a null socket is looked up by
        /// endpoint, and a null endpoint only closes the socket. A second call for an endpoint
        /// already removed finds nothing to remove, but still rearms the timer when no client
        /// remains.
        /// </summary>
        void CloseOneConnect(Socket clientSocket, string endPoint, bool abortReceiver = false)
        {
            Globals.ThisAddIn.log("Close one connection from addin", Rain.Conf.Config.LogLevel.ALL);

            if (Globals.ThisAddIn.ActiveAddin == endPoint)
            {
                Globals.ThisAddIn.ActiveAddin = null;
            }

            if (clientSocket == null && endPoint != null && _clients.ContainsKey(endPoint))
            {
                clientSocket = _clients[endPoint];
            }

            if (clientSocket != null)
            {
                // Rain.Data.Utils.AbortThread is the counterpart of StartReceiveData in
                // ListenClientConnect, and it runs before the socket is closed.
                Rain.Data.Utils.AbortThread(clientSocket);

                try
                {
                    if (clientSocket.Connected)
                    {
                        clientSocket.Shutdown(SocketShutdown.Both);
                    }
                    clientSocket.Close();
                }
                catch { }
            }

            if (endPoint != null)
            {
                lock (_clients)
                {
                    if (_clients.ContainsKey(endPoint))
                    {
                        _clients.Remove(endPoint);
                    }

                    if (_buffers.ContainsKey(endPoint))
                    {
                        _buffers.Remove(endPoint);
                    }

                    if (_receivers.ContainsKey(endPoint))
                    {
                        // Only CheckConn passes true, because it closes clients from another
                        // thread while the receiver may still be blocked. ReceiveMessage and Send
                        // use false.
                        if (abortReceiver)
                        {
                            try
                            {
                                _receivers[endPoint].Abort();
                            }
                            catch
                            { }
                        }
                        _receivers.Remove(endPoint);
                    }

                    if (_lastReceiveTimes.ContainsKey(endPoint))
                    {
                        _lastReceiveTimes.Remove(endPoint);
                    }

                    if (_clients.Count == 0)
                    {// Last Client is down.
                        // A due time of 0 makes the first tick run immediately and then every 10
                        // s, so the countdown starts as soon as the last client is gone.
                        _closingCountDown.Change(0, _closingCountDownInterval);
                    }
                }
            }

        }
    }
}
