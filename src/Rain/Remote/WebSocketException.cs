using System;
using System.Net.WebSockets;

namespace Rain.Remote
{
    /// <summary>
    /// Thrown by WebSocket.Connect when the handshake or the protocol fails.
    /// </summary>
    public class WebSocketException : Exception
    {
        public WebSocketException(WebSocketError code, string message, Exception inner) : base(message, inner)
        {
            Code = code;
        }

        public WebSocketError Code { get; private set; }
    }
}
