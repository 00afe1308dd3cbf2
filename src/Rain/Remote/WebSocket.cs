using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace Rain.Remote
{
    /// <summary>
    /// A WebSocket client on top of ClientWebSocket, with a synchronous Connect and events raised
    /// from its own receive thread.
    /// </summary>
    public class WebSocket
    {
        private readonly Uri _uri;
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly object _sendLocker = new object();
        private Thread _receiveThread;

        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        public Logger Log { get; } = new Logger();

        /// <summary>
        /// ClientWebSocket answers ping frames itself and hands none over, so with it no ping
        /// reaches OnMessage whatever this is set to.
        /// </summary>
        public bool EmitOnPing { get; set; }

        public bool IsConnected
        {
            get { return _ws.State == WebSocketState.Open; }
        }

        /// <summary>
        /// True while the receive loop runs, that is until the close handshake ends or receiving fails.
        /// </summary>
        public bool IsAlive
        {
            get { return _receiveThread != null && _receiveThread.IsAlive; }
        }

        public WebSocket(string url)
        {
            _uri = new Uri(url);
        }

        /// <summary>
        /// Null url means a direct connection, without the system proxy.
        /// </summary>
        public void SetProxy(string url, string username, string password)
        {
            WebProxy proxy = null;
            if (url != null)
            {
                proxy = new WebProxy(url);
                if (username != null)
                {
                    proxy.Credentials = new NetworkCredential(username, password);
                }
            }
            _ws.Options.Proxy = proxy;
        }

        /// <summary>
        /// Connects and starts the receive thread. A failure throws the SocketException beneath it
        /// when there is one, else a WebSocketException.
        /// </summary>
        public void Connect()
        {
            Log.Write(LogLevel.INFO, "Connect " + _uri);
            try
            {
                _ws.ConnectAsync(_uri, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (System.Net.WebSockets.WebSocketException e)
            {
                Log.Write(LogLevel.ERROR, "Connect failed: " + e);
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    if (inner is SocketException)
                    {
                        throw inner;
                    }
                }
                throw new WebSocketException(e.WebSocketErrorCode, e.Message, e);
            }
            _receiveThread = new Thread(Receive);
            _receiveThread.IsBackground = true;
            _receiveThread.Start();
        }

        /// <summary>
        /// Sends a text frame. ClientWebSocket allows one send at a time, so sends queue on a lock.
        /// </summary>
        public bool Send(string data)
        {
            try
            {
                lock (_sendLocker)
                {
                    Log.Write(LogLevel.TRACE, "Send " + data);
                    _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(data)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Send failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Sends the close frame; the receive loop ends when the server answers it. A socket that
        /// the server closed meanwhile is left as it is.
        /// </summary>
        public void Close()
        {
            Log.Write(LogLevel.INFO, "Close");
            try
            {
                _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Close failed: " + e);
            }
        }

        private void Receive()
        {
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Log.Write(LogLevel.INFO, "Closed by the server: " + result.CloseStatus + " " + result.CloseStatusDescription);
                        if (_ws.State == WebSocketState.CloseReceived)
                        {
                            _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                        }
                        OnClose?.Invoke(this, new CloseEventArgs());
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    byte[] bytes = message.ToArray();
                    message.SetLength(0);
                    object data = result.MessageType == WebSocketMessageType.Text ? (object)Encoding.UTF8.GetString(bytes) : bytes;
                    Log.Write(LogLevel.TRACE, "Receive " + data);
                    OnMessage?.Invoke(this, new MessageEventArgs(data));
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Receive failed: " + e);
                OnError?.Invoke(this, new ErrorEventArgs());
            }
        }
    }
}
