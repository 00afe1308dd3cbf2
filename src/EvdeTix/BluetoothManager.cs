/*
 * Runs a Bluetooth link to phones over two RFCOMM services and turns what arrives into OnMessage
 * events. One service carries newline-delimited JSON strings and the other carries framed binary
 * files. Each incoming connection first goes into a pending table keyed by device address, with
 * its own reader thread. When a pending string connection sends a "loginsuccess" op, it and the
 * file connection from the same address become the single confirmed pair held in _StringClient and
 * _FileClient, and all other pending connections are closed. Fixed background threads read the
 * confirmed pair, queue and dispatch what arrives, drop silent or broken connections, restart the
 * listeners and drain an outgoing queue fed by Send2MessageOutList. The connection fields, tables
 * and queues are static and shared by every instance, while the listeners and radio flags belong
 * to each instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Rain.Conf;
using Rain.Data;
using Rain.Remote;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EvdeTix
{
    /// <summary>
    /// Each instance starts its own set of endless background loops in the constructor, and all of
    /// those loops work on the same static tables and queues.
    /// </summary>
    public class BluetoothManager
    {
        internal const int FILEHEADLENGTH = 16; // file 文件的头部长度
        /// <summary>
        /// Item1 is the confirmed phone's address and Item2 its connection. The watchdog sets Item2
        /// to null but keeps Item1, so when the same address connects again the accept thread puts
        /// it straight back in this slot instead of the pending table.
        /// </summary>
        private static Tuple<string, BluetoothClientEx> _StringClient = null;//字符串接收客户端

        /// <summary>
        /// Position in messageOutList of the next message to send. Every entry before it has
        /// already gone out, and it only moves forward after a successful send.
        /// </summary>
        private static int messageSendIndex = 0; //发送消息的索引
        /// <summary>
        /// Outgoing commands added by Send2MessageOutList and sent in order by the SendMessage
        /// thread. Entries stay in the list after sending, so ClearData and Dispose reset the list
        /// and the index together.
        /// </summary>
        private static List<MessageOut> messageOutList = null; //发送消息列表
        private static BluetoothRadio _Radio = null;
        /// <summary>
        /// Service class ids the two listeners register. A phone must connect to the string id for
        /// JSON lines and to the file id for binary data.
        /// </summary>
        private static Guid _StringService = new Guid("11111111-0000-1000-8000-00805f9b34fb"); // 字符串接收服务
        private static Guid _FileService = new Guid("22222222-0000-1000-8000-00805f9b34fb"); // 文件接收服务
        private static Tuple<string, BluetoothClientEx> _FileClient = null; // file接收客户端
        /// <summary>
        /// Pending string connections keyed by device address. Each is read by its own
        /// ReceiveStringSpecial thread until one of them sends "loginsuccess" and is promoted.
        /// </summary>
        private static Dictionary<string, BluetoothClientEx> _StringClientHash = new Dictionary<string, BluetoothClientEx>(); // 字符串配对的客户端
        /// <summary>
        /// Pending file connections keyed by address. The one whose address matches the promoted
        /// string connection becomes _FileClient, and the rest are closed.
        /// </summary>
        private static Dictionary<string, BluetoothClientEx> _FileClientHash = new Dictionary<string, BluetoothClientEx>(); // file文件配对的客户端
        /// <summary>
        /// Guards messageOutList and messageSendIndex. It is also the monitor the send thread waits
        /// on and Send2MessageOutList pulses.
        /// </summary>
        private static object _LockObj = new object(); // 锁
        /// <summary>
        /// Reader threads started for pending clients, kept so Dispose can abort them. The fixed
        /// threads started by Init are not added here.
        /// </summary>
        private static List<Thread> _ThreadList = new List<Thread>(); // 添加的线程列表
        private BluetoothListener _BluetoothStringListener; // 字符串蓝牙server
        private BluetoothListener _BluetoothFileListener; // 文件蓝牙server

        /// <summary>
        /// Shared by both watchdog threads. It is false while the radio cannot be reached, so the
        /// first pass after the radio comes back restarts the listeners.
        /// </summary>
        private bool _BluetoothOpen; // 蓝牙是否开启
        /// <summary>
        /// Set when a watchdog drops a connection. The next pass with a reachable radio clears it
        /// and restarts both listeners.
        /// </summary>
        private bool _NeedReconnect; // 是否需要重启
        /// <summary>
        /// Inbound file payloads, as byte arrays, waiting for HandleMsg. _MsgStrList below holds
        /// inbound JSON lines as strings.
        /// </summary>
        private static List<object> _MsgFileList = new List<object>(); // fileBytes 的消息
        private static List<object> _MsgStrList = new List<object>();

        /// <summary>
        /// Raised on a new thread per message. The sender is a fresh BluetoothClientEx built with
        /// true for a file payload and false for a string, and the args wrap the byte array or the
        /// JSON line.
        /// </summary>
        public event EventHandler<MessageEventArgs> OnMessage;

        public BluetoothManager()
        {
            Init();
        }

        private void Init()
        {
            // Must exist before the send thread and Dispose below touch it; every other step only
            // starts a thread.
            messageOutList = new List<MessageOut>();
            // Records whether the radio could be reached and set discoverable; the watchdogs
            // compare later checks against this flag.
            _BluetoothOpen = GetBluetoothRadio(); // 初始化是判断蓝牙开启状态
            StartStringReceiveServer();//初始化等待蓝牙接收的server
            StartFileReceiveServer();// 初始化文件等待接收的server
            SendMessage();// 初始化 发送消息线程
            Receive(); //初始化接收消息 字符串 和 文件
            ReadFile();//读取 文件 线程
            Reconnect();//重启线程
            ReconnectSpecial();//重启线程(当做多台设备连接的时候)
            HandleMsg();// 逻辑处理线程
            // Called with hasLogin false, so it stops the listeners, closes any confirmed pair
            // left in the static fields by an earlier instance and clears all queues. An accept
            // call that fails as a result is caught by the accept loop, which sleeps a second and
            // starts a fresh listener.
            Dispose();
        }

        private void HandleMsg()
        {
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    // Count is read here without the lock. It only decides whether to sleep; the
                    // item itself is taken under the lock below.
                    if (_MsgFileList.Count == 0 && _MsgStrList.Count == 0)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // At most one file and one string are taken per pass, so neither queue starves
                    // the other while both have entries.
                    if (_MsgFileList.Count > 0)
                    {
                        lock (_MsgFileList)
                        {
                            object msg = _MsgFileList[0];
                            _MsgFileList.RemoveAt(0);
                            // Each message gets its own thread, so handlers can run at the same
                            // time and finish out of order.
                            Thread dispatch = new Thread(() =>
                            {
                                if (OnMessage != null)
                                {
                                    // The sender is a new BluetoothClientEx marked true, not the
                                    // connection the bytes came from. Its flag is the only sign of
                                    // which queue the message came from.
                                    OnMessage(new BluetoothClientEx(true), new MessageEventArgs(msg));
                                }
                            });
                            dispatch.Start();
                        }
                    }
                    if (_MsgStrList.Count > 0)
                    {
                        lock (_MsgStrList)
                        {
                            object msg = _MsgStrList[0];
                            _MsgStrList.RemoveAt(0);
                            Thread dispatch = new Thread(() =>
                            {
                                if (OnMessage != null)
                                {
                                    OnMessage(new BluetoothClientEx(false), new MessageEventArgs(msg));
                                }
                            });
                            dispatch.Start();
                        }
                    }
                }
            });
            t.IsBackground = true; t.Start(); // these loops never end: background, so they do not keep the program alive
        }

        /// <summary>
        /// Returns true when the primary radio could be read and set discoverable. Any exception,
        /// such as when no radio is present, is swallowed and gives false. Each call also resets
        /// _Radio and re-applies discoverable mode, and the watchdogs and listener restarts call it
        /// repeatedly.
        /// </summary>
        private bool GetBluetoothRadio()
        {
            try
            {
                _Radio = BluetoothRadio.PrimaryRadio;
                _Radio.Mode = RadioMode.Discoverable;
                return true;
            }
            catch
            {
            }
            return false;
        }

        private static void handleRequests(object thing, BluetoothWin32AuthenticationEventArgs args)
        {
        }

        /// <summary>
        /// 判断蓝牙灭有开启，如果没有关闭则开启
        /// </summary>
        private void Reconnect()
        {
            // Watchdog for the confirmed pair, run every 3 seconds. Its three steps sit in
            // separate try blocks, so a failure in one does not skip the others.
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (_StringClient != null && _StringClient.Item2 != null)
                        {
                            // A connection is dropped when its socket reports it closed, or when a
                            // line was received before but none for over 30 seconds.
                            // LastReceiveTime still at DateTime.MinValue means nothing has arrived
                            // yet, so a fresh connection is not timed out. For example, a last
                            // line at 10:00:00 and a check at 10:00:31 give 31 seconds, and the
                            // connection is dropped.
                            if (!_StringClient.Item2.IsConnected || (_StringClient.Item2.LastReceiveTime != DateTime.MinValue && (DateTime.Now - _StringClient.Item2.LastReceiveTime).TotalSeconds > 30))
                            {
                                _NeedReconnect = true;
                                // Invoke runs the notice on the UI dispatcher and blocks this
                                // thread until it returns. The notice only appears while logged
                                // in.
                                Globals.ThisAddIn.Dispatcher.Invoke(new Action(() => //告诉ppt客户端连接断开
                                {
                                    if (Globals.ThisAddIn.IsLogin)
                                    {
                                        Globals.ThisAddIn.HideMsgForm();
                                        Globals.ThisAddIn.ShowMsgForm(
                                            "蓝牙连接已断开，请在手机端尝试重连", null,
                                            RainData.Properties.Resources
                                                .String_MESSAGEWINDOW_CLOSEBTN_TEXT, 0);
                                    }
                                }));
                                // Both halves are closed even if only the string side failed.
                                // Keeping Item1 lets the phone reconnect into the confirmed slots
                                // without a new "loginsuccess".
                                if (_StringClient != null)
                                {
                                    _StringClient.Item2.Close(); //关闭连接
                                    _StringClient = new Tuple<string, BluetoothClientEx>(_StringClient.Item1, null);
                                }
                                if (_FileClient != null)
                                {
                                    _FileClient.Item2.Close();//关闭连接
                                    _FileClient = new Tuple<string, BluetoothClientEx>(_FileClient.Item1, null);
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        // Either a radio that was unreachable and is back, or a dropped
                        // connection, leads to fresh listeners. While the radio is still gone the
                        // flags are left set, so a later pass does the restart.
                        bool isOpen = GetBluetoothRadio();
                        if (!isOpen)
                        {
                            _BluetoothOpen = false;
                        }
                        if ((!_BluetoothOpen || _NeedReconnect) && isOpen) //蓝牙未启动 或者 蓝牙启动 并且需要 重启
                        {
                            _BluetoothOpen = true; //设置蓝牙正常打开
                            _NeedReconnect = false; // 不需要重启
                            RestartStringListener(); //重启 字符串 服务端 开启监听
                            RestartFileListener(); //重启 文件 服务端 开启监听
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Sent as a one-line JSON object every pass while the confirmed string
                        // connection is up. Lines arriving with this op are skipped by the readers
                        // instead of being queued.
                        if (_StringClient != null && _StringClient.Item2 != null && _StringClient.Item2.IsConnected)
                        {
                            var heartbeat = new { op = "xintiao" };
                            _StringClient.Item2.Send(
                                Newtonsoft.Json.JsonConvert.SerializeObject(heartbeat), null, null, null, false);//发送心跳
                        }
                    }
                    catch
                    {
                    }
                    Thread.Sleep(3000);// 3s 一次
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// 为了多台手机连接
        /// </summary>
        private void ReconnectSpecial()
        {
            // Same checks for the pending tables, once a second. A dropped pending string
            // connection is removed from both tables together with the file connection from its
            // address.
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    if (_StringClientHash.Count == 0)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    try
                    {
                        lock (_StringClientHash)
                        {
                            List<string> removeList = new List<string>();
                            foreach (KeyValuePair<string, BluetoothClientEx> stringClient in _StringClientHash)
                            {
                                BluetoothClientEx stringEx = stringClient.Value;
                                // The file connection is looked up by the same key, since the
                                // string and file sockets from one phone share its address.
                                BluetoothClientEx fileEx = _FileClientHash.ContainsKey(stringClient.Key)
                                    ? _FileClientHash[stringClient.Key]
                                    : null;
                                if (stringEx != null)
                                {
                                    if (!stringEx.IsConnected || (stringEx.LastReceiveTime != DateTime.MinValue && (DateTime.Now - stringEx.LastReceiveTime).TotalSeconds > 30))
                                    {
                                        // Setting this makes the restart step below recreate both
                                        // listeners, even though the confirmed pair may be fine.
                                        _NeedReconnect = true;
                                        removeList.Add(stringClient.Key);
                                        stringEx.Close();
                                        // Nulling the locals leaves the tables unchanged. Removal
                                        // happens in the second loop because a dictionary cannot
                                        // be changed while it is being enumerated.
                                        stringEx = null;
                                        if (fileEx != null)
                                        {
                                            fileEx.Close();
                                            fileEx = null;
                                        }
                                    }
                                }
                            }
                            foreach (string key in removeList)
                            {
                                if (_StringClientHash.ContainsKey(key))
                                {
                                    _StringClientHash.Remove(key);
                                }
                                lock (_FileClientHash)
                                {
                                    if (_FileClientHash.ContainsKey(key))
                                    {
                                        _FileClientHash.Remove(key);
                                    }
                                }
                            }
                            removeList.Clear();
                        }
                    }
                    catch
                    {

                    }

                    // Same restart rule as in Reconnect. Both threads share the flags, so
                    // whichever runs first does the restart and clears _NeedReconnect.
                    bool isOpen = GetBluetoothRadio();
                    if (!isOpen)
                    {
                        _BluetoothOpen = false;
                    }
                    if ((!_BluetoothOpen || _NeedReconnect) && isOpen) //蓝牙未启动 或者 蓝牙启动 并且需要 重启
                    {
                        _BluetoothOpen = true; //设置蓝牙正常打开
                        _NeedReconnect = false; // 不需要重启
                        RestartStringListener(); //重启 字符串 服务端 开启监听
                        RestartFileListener(); //重启 文件 服务端 开启监听
                    }
                    Thread.Sleep(1000);// 1s 一次
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// 打开字符串服务
        /// </summary>
        private void StartStringReceiveServer()
        {
            // Accept loop for string connections. Any exception, such as a failed accept after the
            // listener was stopped, drops to the outer loop, which waits a second and starts a
            // fresh listener.
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        RestartStringListener(); //重启服务监听端口
                        while (true)
                        {
                            // AcceptBluetoothClient blocks until a phone connects; the false
                            // argument marks this wrapper as a string connection.
                            BluetoothClientEx client = new BluetoothClientEx(_BluetoothStringListener.AcceptBluetoothClient(), false,_StringService);
                            Globals.ThisAddIn.log("string bluetooth accept " + client.Address, Config.LogLevel.DEBUG);
                            // When the address matches the confirmed phone, the old socket is
                            // closed and the new one takes its slot, and the fixed ReceiveString
                            // thread begins reading it.
                            if (_StringClient != null && _StringClient.Item1 == client.Address)
                            {
                                //字符串重复连接上了 没有发生断开
                                _StringClient.Item2?.Close();
                                _StringClient = new Tuple<string, BluetoothClientEx>(client.Address, client); //更改链接
                                // On both paths "connectconfirm" is sent only after the new
                                // connection has been stored.
                                var msg = new { op = "connectconfirm", source = "addin" };
                                client.Send(JsonConvert.SerializeObject(msg),null,null,null,false);
                            }
                            else
                            {
                                // Any other address goes to the pending table. An older pending
                                // connection from the same address is closed and replaced, and a
                                // reader thread for the new one is started while the lock is held.
                                lock (_StringClientHash)
                                {
                                    if (_StringClientHash.ContainsKey(client.Address) && _StringClientHash[client.Address] != null)
                                    {
                                        _StringClientHash[client.Address].Close();
                                    }
                                    _StringClientHash[client.Address] = client;//添加到连接字典
                                    ReceiveStringSpecial(client);//执行无限接收线程
                                }
                                var msg = new { op = "connectconfirm", source = "addin" };
                                client.Send(JsonConvert.SerializeObject(msg), null, null, null, false);
                            }
                            // The listener is recreated after every accepted connection, so each
                            // phone connection is followed by a new listener on the same service
                            // id.
                            RestartStringListener();//重启服务监听端口
                        }
                    }
                    catch (Exception)
                    {
                    }
                    Thread.Sleep(1000);
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// 打开文件服务
        /// </summary>
        private void StartFileReceiveServer()
        {
            // Same accept loop for file connections. No confirmation is sent on this service, and
            // the true argument marks the wrapper as a file connection.
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        RestartFileListener();
                        while (true)
                        {
                            BluetoothClientEx client = new BluetoothClientEx(_BluetoothFileListener.AcceptBluetoothClient(), true, _FileService); //添加文件客户端
                            Globals.ThisAddIn.log("file bluetooth accept " + client.Address, Config.LogLevel.DEBUG);
                            // A reconnecting confirmed phone is swapped in here and read by the
                            // fixed ReceiveFile and ReadFile threads. Other addresses wait in the
                            // pending table, each read by a ReceiveFileSpecial thread.
                            if (_FileClient != null && _FileClient.Item1 == client.Address)
                            {
                                _FileClient.Item2?.Close();
                                _FileClient = new Tuple<string, BluetoothClientEx>(client.Address, client);//添加文件接收 线程
                            }
                            else
                            {
                                lock (_FileClientHash)
                                {
                                    if (_FileClientHash.ContainsKey(client.Address) && _FileClientHash[client.Address] != null)
                                    {
                                        _FileClientHash[client.Address].Close();
                                    }
                                    _FileClientHash[client.Address] = client;
                                    ReceiveFileSpecial(client);
                                }
                            }
                            RestartFileListener();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    Thread.Sleep(1000);
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        private void SendMessage()
        {
            Thread t = new Thread(() =>
            {
                // The thread takes _LockObj once and keeps it. Monitor.Wait gives the lock up
                // while waiting and takes it back on waking, and that wait is the only window in
                // which Send2MessageOutList can add entries.
                lock (_LockObj) //使用锁，直到发送所有数据包
                {
                    while (true) // the phone may connect after the manager starts
                    {
                        // Messages go out strictly in order, because a failure leaves the index on
                        // the failed entry and later entries wait behind it. For example, with
                        // three entries and the index at 1, a successful send of entry 1 moves the
                        // index to 2, and a failed send of entry 2 leaves it at 2 for the next
                        // round.
                        while (messageSendIndex < messageOutList.Count)
                        {
                            // Each entry's Msg is serialized to one-line JSON and routed through
                            // Send, which uses the confirmed string connection for non-empty data.
                            if (Send(JsonConvert.SerializeObject(messageOutList[messageSendIndex].Msg, Formatting.None)))
                            {
                                messageSendIndex++; //发送成功
                            }
                            else break; // a failed message is tried again on the next wake or second
                        }
                        // Wakes after a pulse from Send2MessageOutList or after one second, then
                        // sleeps 100 ms while still holding the lock.
                        Monitor.Wait(_LockObj, 1000);
                        Thread.Sleep(100);
                    }
                }
            });
            t.IsBackground = true; t.Start();
        }

        private void Receive()
        {
            ReceiveString();
            ReceiveFile();
        }

        /// <summary>
        /// Reader for the confirmed string connection; it idles in 100 ms steps while there is
        /// none.
        /// </summary>
        private void ReceiveString()
        {
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (StringReceiveConnected)
                        {
                            // A new UTF-8 reader is made for each line. ReadLine blocks until a
                            // newline or the end of the stream, and null or empty results are
                            // skipped.
                            string msg = new StreamReader(_StringClient.Item2.Stream, Encoding.UTF8).ReadLine();
                            if (string.IsNullOrEmpty(msg))
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            // Every non-empty line refreshes LastReceiveTime before its op is
                            // checked, so even a "xintiao" line keeps the connection from hitting
                            // the 30-second timeout.
                            _StringClient.Item2.LastReceiveTime = DateTime.Now;
                            // NUL characters are stripped before parsing. A line that is not valid
                            // JSON throws and is dropped by the catch below.
                            msg = msg.Replace("\0", "");
                            JObject json = JObject.Parse(msg);
                            if ((string)json["op"] == "xintiao")
                            {
                                continue;
                            }
                            // When the already confirmed phone sends "loginsuccess" again, any
                            // pending file entry for its address is removed from the table without
                            // being closed. The message is still queued for handlers.
                            if ((string)json["op"] == "loginsuccess")
                            {
                                lock (_FileClientHash)
                                {
                                    if (_FileClientHash.ContainsKey(_StringClient.Item1))
                                    {
                                        _FileClientHash.Remove(_StringClient.Item1);
                                    }
                                }
                            }
                            lock (_MsgStrList)
                            {
                                _MsgStrList.Add(msg);
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// Reader for the confirmed file connection. It only appends raw bytes to the connection's
        /// FileBytes, and ReadFile parses them on another thread.
        /// </summary>
        private void ReceiveFile()
        {
            Thread t = new Thread(() =>
            {
                int buffSize = 1024 * 4; //设置大小为4kb
                byte[] receiveBytes = new byte[buffSize];
                int n = -1;
                while (true)
                {
                    try
                    {
                        if (FileReceiveConnected)
                        {
                            // Reads go in 4 KB chunks into a fresh buffer each time, and only the
                            // n bytes actually received are appended.
                            _FileClient.Item2.BluetoothClient.Client.ReceiveBufferSize = buffSize;
                            receiveBytes = new byte[buffSize];
                            // Receive blocks until data arrives and returns 0 once the peer has
                            // shut down; the loop then sleeps 100 ms before trying again.
                            while ((n = _FileClient.Item2.BluetoothClient.Client.Receive(receiveBytes)) > 0)
                            {
                                _FileClient.Item2.FileBytes.AddRange(receiveBytes.Take(n));
                                receiveBytes = new byte[buffSize];
                            }
                            if (n == 0)
                            {
                                Thread.Sleep(100);
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }

                    }
                    catch
                    {
                    }
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// 处理文件内容
        /// </summary>
        private void ReadFile()
        {
            // Parser for the confirmed file connection. DataTransmission.GetFileData is asked for
            // a complete payload from the client's buffered bytes, and each payload found goes to
            // AddFile with its message type and user id.
            Thread t = new Thread(() =>
            {
                // startTime marks when the current file began. It is moved to now whenever the
                // buffer is empty, so the log in AddFile shows roughly how long the file took to
                // arrive.
                DateTime startTime = DateTime.Now;
                while (true)
                {
                    try
                    {
                        if (FileReceiveConnected)
                        {
                            int userId = -1;//临时存储userId
                            int msgType = -1;
                            byte[] fileData = DataTransmission.GetFileData(_FileClient.Item2, ref msgType, ref userId);
                            if (fileData != null)
                            {
                                AddFile(fileData, msgType, userId, startTime);
                            }
                            else
                            {
                                if (_FileClient.Item2.FileBytes.Count == 0) startTime = DateTime.Now; // no file begun yet
                                Thread.Sleep(100);
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    catch
                    {
                    }
                }
            });
            t.IsBackground = true; t.Start();
        }

        /// <summary>
        /// Queues a payload. For a UserCertificate message it also stores the sender's user id on
        /// the matching connections, so SendLogin can find them. dt, when given, only feeds the
        /// timing log line.
        /// </summary>
        private void AddFile(byte[] fileData, int msgType, int userId, DateTime? dt = null)
        {

            lock (_MsgFileList)
            {
                if (dt != null)
                {
                    Globals.ThisAddIn.log(
                        $"file start:{dt.Value.ToString("yyyyMMdd HH:mm:ss:fff")} file end:{DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff")} file length:{fileData.Length}",
                        Config.LogLevel.DEBUG);
                }
                _MsgFileList.Add(fileData);
            }
            // The user id goes to the confirmed file connection, to the confirmed string
            // connection at the same address, and to a pending string connection at that address
            // if one exists.
            if (msgType == (int)DataTransmissionType.UserCertificate) //清除心跳时间的断开检测
            {
                _FileClient.Item2.UserID = userId;
                if (_StringClient != null && _StringClient.Item1 == _FileClient.Item2.Address && _StringClient.Item2 != null)
                {
                    _StringClient.Item2.UserID = userId;
                }
                lock (_StringClientHash)
                {
                    foreach (KeyValuePair<string, BluetoothClientEx> stringClient in _StringClientHash)
                    {
                        if (stringClient.Key == _FileClient.Item2.Address)
                        {
                            stringClient.Value.UserID = userId;
                            break;
                        }
                    }
                }

                // Same blocking dispatcher call as in Reconnect, showing a connected notice while
                // logged in.
                Globals.ThisAddIn.Dispatcher.Invoke(new Action(() =>
                {
                    if (Globals.ThisAddIn.IsLogin)
                    {
                        Globals.ThisAddIn.HideMsgForm();
                        Globals.ThisAddIn.ShowMsgForm("蓝牙热点已连接", null, RainData.Properties.Resources.String_MESSAGEWINDOW_CLOSEBTN_TEXT, 3);
                    }
                }));
            }
        }

        /// <summary>
        /// 无限接收
        /// </summary>
        /// <param name="stringClient"></param>
        private void ReceiveStringSpecial(BluetoothClientEx stringClient)
        {
            // Reader for one pending string connection. It only acts on "xintiao" and
            // "loginsuccess"; lines with any other op are read and dropped while the connection is
            // still pending.
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Exits once this address holds the confirmed slot, either because this
                        // thread promoted it or because the accept thread swapped in a
                        // reconnection. The fixed ReceiveString thread then reads it.
                        if (_StringClient != null && _StringClient.Item1 == stringClient.Address) //重连反转
                        {
                            break;
                        }
                        String msg = new StreamReader(stringClient.Stream, Encoding.UTF8).ReadLine();
                        if (string.IsNullOrEmpty(msg))
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        stringClient.LastReceiveTime = DateTime.Now;
                        msg = msg.Replace("\0", "");
                        JObject json = JObject.Parse(msg);
                        string op = (string)json["op"];
                        if (op == "xintiao")
                        {
                            continue;
                        }

                        else if (op == "loginsuccess")
                        {
                            // Promotion happens in order. First the file connection from the same
                            // address becomes _FileClient and leaves the table, then every other
                            // pending file connection is closed and the table emptied.
                            lock (_FileClientHash)
                            {
                                BluetoothClientEx fileClient = _FileClientHash.ContainsKey(stringClient.Address) ? _FileClientHash[stringClient.Address] : null;
                                if (fileClient != null)
                                {
                                    _FileClient = new Tuple<string, BluetoothClientEx>(stringClient.Address, fileClient); //查找文件客户端改变连接key
                                    lock (_FileClientHash)
                                    {
                                        _FileClientHash.Remove(fileClient.Address);
                                    }
                                }
                                foreach (KeyValuePair<string, BluetoothClientEx> file in _FileClientHash) //关闭没有得到确认的文件客户端
                                {
                                    file.Value.Close();
                                }
                                _FileClientHash.Clear();
                            }
                            // The string connection then becomes _StringClient and all other
                            // pending string connections are closed; their reader threads stay in
                            // _ThreadList until Dispose.
                            lock (_StringClientHash)
                            {
                                _StringClient = new Tuple<string, BluetoothClientEx>(stringClient.Address, stringClient);
                                _StringClientHash.Remove(stringClient.Address);
                                foreach (KeyValuePair<string, BluetoothClientEx> f in _StringClientHash) //关闭没有得到确认的字符串客户端
                                {
                                    f.Value.Close();
                                }
                                _StringClientHash.Clear();
                            }
                            // The "loginsuccess" line itself is queued for handlers, and then this
                            // thread ends.
                            lock (_MsgStrList)
                            {
                                _MsgStrList.Add(msg);
                            }
                            break;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            // Registered so Dispose can abort it.
            t.IsBackground = true; t.Start();
            lock (_ThreadList)
            {
                _ThreadList.Add(t);
            }
        }

        /// <summary>
        /// 重启字符串服务器
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // the accept and both reconnect threads restart it
        private void RestartStringListener()
        {
            // The old listener is stopped first and any error from it is ignored. The finally
            // block then creates a fresh listener, but only if the radio can be reached; otherwise
            // the field keeps the stopped listener.
            try
            {
                if (_BluetoothStringListener != null)
                {
                    _BluetoothStringListener.Stop();
                    if (_BluetoothStringListener.Server.Connected)
                    {
                        _BluetoothStringListener.Server.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        _BluetoothStringListener.Server.Close();
                    }
                }
            }
            catch
            {

            }
            finally
            {
                // A failure to create or start the listener is swallowed. The accept loop and the
                // watchdogs call this method again later.
                if (GetBluetoothRadio())
                {
                    try
                    {
                        _BluetoothStringListener = new BluetoothListener(_StringService);
                        _BluetoothStringListener.Start();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 停止字符串服务器
        /// </summary>
        private void StopStringListener()
        {
            // Same shutdown steps as RestartStringListener without creating a new listener;
            // Dispose uses it.
            try
            {
                if (_BluetoothStringListener != null)
                {
                    _BluetoothStringListener.Stop();
                    if (_BluetoothStringListener.Server.Connected)
                    {
                        _BluetoothStringListener.Server.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        _BluetoothStringListener.Server.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 停止文件蓝牙
        /// </summary>
        private void StopFileListener()
        {
            try
            {
                if (_BluetoothFileListener != null)
                {
                    _BluetoothFileListener.Stop();
                    if (_BluetoothFileListener.Server.Connected)
                    {
                        _BluetoothFileListener.Server.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        _BluetoothFileListener.Server.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 重启文件服务器
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RestartFileListener()
        {
            // Same steps as RestartStringListener for the file service, also locked on this
            // instance.
            try
            {
                if (_BluetoothFileListener != null)
                {
                    _BluetoothFileListener.Stop();
                    if (_BluetoothFileListener.Server.Connected)
                    {
                        _BluetoothFileListener.Server.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        _BluetoothFileListener.Server.Close();
                    }
                }
            }
            catch
            {

            }
            finally
            {
                if (GetBluetoothRadio())
                {
                    try
                    {
                        _BluetoothFileListener = new BluetoothListener(_FileService);
                        _BluetoothFileListener.Start();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 接收文件处理
        /// </summary>
        /// <param name="fileClient"></param>
        private void ReceiveFileSpecial(BluetoothClientEx fileClient)
        {
            // Reader for one pending file connection. Unlike ReceiveFile, it parses its own bytes
            // through AddFileSpecial, so a phone can deliver its UserCertificate before it is
            // confirmed.
            Thread t = new Thread(() =>
            {
                int buffSize = 1024 * 4; //设置大小为4kb 
                byte[] receiveBytes = new byte[buffSize];
                byte[] fileData = null;
                int n = -1;
                while (true)
                {
                    try
                    {
                        if (_FileClient != null && _FileClient.Item1 == fileClient.Address) //重连反转
                        {
                            break;
                        }
                        int userId = -1;//临时存储userId
                        int msgType = -1;

                        fileClient.BluetoothClient.Client.ReceiveBufferSize = buffSize;
                        fileData = null;
                        // A read that fills the whole 4 KB buffer is taken to mean more is
                        // waiting, so the chunk is appended, parsing is tried and reading
                        // continues. A shorter read ends the burst and only its n bytes are
                        // appended. For example, reads of 4096, 4096 and 1808 bytes give two
                        // rounds of the loop, and then 1808 bytes are appended after it.
                        while ((n = fileClient.BluetoothClient.Client.Receive(receiveBytes)) == buffSize)
                        {
                            fileClient.FileBytes.AddRange(receiveBytes);
                            fileData = DataTransmission.GetFileData(fileClient, ref msgType, ref userId);
                            if (fileData != null)
                            {
                                AddFileSpecial(fileClient, msgType, userId, fileData);
                            }
                            receiveBytes = new byte[buffSize];
                        }
                        fileClient.FileBytes.AddRange(receiveBytes.Take(n));
                        // Parsing is tried again after the final short read. The thread sleeps
                        // only when nothing is buffered, so partial data is read again right away.
                        fileData = DataTransmission.GetFileData(fileClient, ref msgType, ref userId);
                        if (fileData != null)
                        {
                            AddFileSpecial(fileClient, msgType, userId, fileData);
                        }
                        else if (fileClient.FileBytes.Count == 0)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch
                    {

                    }
                }
            });
            t.IsBackground = true; t.Start();
            lock (_ThreadList)
            {
                _ThreadList.Add(t);
            }
        }

        /// <summary>
        /// Queues the payload. For UserCertificate it also copies the user id to the pending string
        /// connection from the same address, which SendLogin searches by that id.
        /// </summary>
        private void AddFileSpecial(BluetoothClientEx fileClient, int msgType, int userId, byte[] fileData)
        {

            lock (_MsgFileList)
            {
                _MsgFileList.Add(fileData);
            }
            if (msgType == (int)DataTransmissionType.UserCertificate) //讲文件客户端和字符串客户端进行关联
            {
                fileClient.UserID = userId;
                lock (_StringClientHash)
                {
                    foreach (KeyValuePair<string, BluetoothClientEx> stringClient in _StringClientHash)
                    {
                        if (stringClient.Key == fileClient.Address)
                        {
                            stringClient.Value.UserID = userId;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="data">消息内容</param>
        /// <param name="msgId">文件名</param>
        /// <param name="msgType">消息类型</param>
        /// <param name="msgBytes">非空就是发送文件</param>
        /// <param name="isQiniu">字符串为空此处无效，为true七牛否则文件</param>
        /// <returns></returns>
        public bool Send(string data, string msgId = null, string fileName = null,
            byte[] msgBytes = null, bool isQiniu = false)
        {
            // With isQiniu set and a confirmed file connection, the call goes to the file side.
            // Empty or null data also goes to the file side, or fails when that side is down.
            // Anything else goes to the confirmed string connection. For example, Send(null, id,
            // name, bytes) sends bytes over the file link, while Send(json) uses the string link.
            if (isQiniu && FileReceiveConnected)
            {
                return _FileClient.Item2.Send(data, msgId, fileName, msgBytes, isQiniu);
            }
            if (string.IsNullOrEmpty(data))
            {
                return FileReceiveConnected && _FileClient.Item2.Send(data, msgId, fileName, msgBytes, isQiniu);
            }
            if (StringReceiveConnected)
            {
                bool sendSuccess = _StringClient.Item2.Send(data, msgId, fileName, msgBytes, isQiniu);
                Globals.ThisAddIn.log("bluetooth  send " + data, Config.LogLevel.DEBUG);
                return sendSuccess;
            }
            return false;
        }

        /// <summary>
        /// 专门发送登录确认的
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SendLogin(string data)
        {
            // data must be JSON holding "op" and "userid", and a missing op throws here. The user
            // id is set on a connection only when a UserCertificate file arrives from it, so a
            // phone that has not sent one gets no match.
            JObject json = JObject.Parse(data);
            string op = json["op"].ToString();
            int userId = Convert.ToInt32(json["userid"]);
            // Pending connections are searched first, then the confirmed one; the first match by
            // user id receives the data.
            lock (_StringClientHash)
            {
                foreach (KeyValuePair<string, BluetoothClientEx> stringClient in _StringClientHash)
                {
                    if (stringClient.Value.UserID == userId)
                    {
                        return stringClient.Value.Send(data);
                    }
                }
            }
            if (_StringClient != null && _StringClient.Item2 != null && _StringClient.Item2.UserID == userId)
            {
                return _StringClient.Item2.Send(data);
            }
            return false;
        }

        /// <summary>
        /// Queues a command for the send thread only while the confirmed string connection is up;
        /// otherwise the command is dropped, though the send thread is still pulsed. The second
        /// argument is the new count, so the first entry gets 1.
        /// </summary>
        public void Send2MessageOutList(object cmd)
        {
            lock (_LockObj)
            {
                if (StringReceiveConnected)
                    messageOutList.Add(MessageStatus.CreateMessage(cmd, messageOutList.Count + 1));
                Monitor.PulseAll(_LockObj);
            }
        }

        /// <summary>
        /// A confirmed slot that keeps an address but holds a null connection counts as
        /// disconnected.
        /// </summary>
        public bool StringReceiveConnected
        {
            get { return _StringClient != null && _StringClient.Item2 != null && _StringClient.Item2.IsConnected; }
        }

        public bool FileReceiveConnected
        {
            get { return _FileClient != null && _FileClient.Item2 != null && _FileClient.Item2.IsConnected; }
        }

        /// <summary>
        /// Resets the queues and stops both listeners. With hasLogin true the confirmed pair stays
        /// open; otherwise it is closed and forgotten, address included. Pending connections are
        /// closed and their reader threads aborted. The fixed threads from Init keep running.
        /// </summary>
        public void Dispose(bool hasLogin = false)
        {
            messageSendIndex = 0;
            messageOutList.Clear();
            _MsgFileList.Clear();
            _MsgStrList.Clear();
            try
            {
                StopStringListener();
                StopFileListener();
                if (!hasLogin)
                {
                    if (_StringClient != null && _StringClient.Item2 != null)
                    {
                        _StringClient.Item2.Close();
                        _StringClient = null;
                    }
                    if (_FileClient != null && _FileClient.Item2 != null)
                    {
                        _FileClient.Item2.Close();
                        _FileClient = null;
                    }
                }
                lock (_ThreadList)
                {
                    foreach (Thread thread in _ThreadList)
                    {
                        // Abort raises ThreadAbortException in each reader, which their loops
                        // catch in order to exit.
                        thread.Abort();
                    }
                    _ThreadList.Clear();
                }
                lock (_StringClientHash)
                {
                    foreach (KeyValuePair<string, BluetoothClientEx> stringClient in _StringClientHash)
                    {
                        stringClient.Value.Close();
                    }
                    _StringClientHash.Clear();
                }
                lock (_FileClientHash)
                {
                    foreach (KeyValuePair<string, BluetoothClientEx> fileClient in _FileClientHash)
                    {
                        fileClient.Value.Close();
                    }
                    _FileClientHash.Clear();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// 清除本地数据
        /// </summary>
        public void ClearData()
        {
            // Empties the outgoing queue and moves the send index back to the start, so the send
            // thread waits for new entries.
            messageSendIndex = 0;//发送消息的索引
            messageOutList.Clear(); //发送消息列表
        }
    }

}
