using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace EvdeTix.Tests
{
    public class CloudConnectionTests
    {
        // Accepts one client and answers its WebSocket handshake, then keeps the connection open.
        private static TcpClient Handshake(TcpListener listener)
        {
            TcpClient client = listener.AcceptTcpClient();
            NetworkStream stream = client.GetStream();
            string request = "";
            while (!request.EndsWith("\r\n\r\n"))
                request += (char)stream.ReadByte();
            string key = Regex.Match(request, "Sec-WebSocket-Key: *(\\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
            return client;
        }

        [Fact]
        public async Task SendQueueKeepsMessagesOnlyWhileConnected()
        {
            var protocol = new RainProtocol();
            protocol.WSSend(new { action = "closedmask" });
            Assert.Empty(protocol.messageOutList);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<TcpClient> server = Task.Run(() => Handshake(listener));
            var ws = new Rain.Remote.WebSocket("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            ws.Connect();
            typeof(RainProtocol).GetField("ws", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(protocol, ws);

            var msg = new { action = "closedmask" };
            protocol.WSSend(msg);

            Assert.Same(msg, Assert.Single(protocol.messageOutList).Msg);
            (await server).Close();
            listener.Stop();
        }
    }
}
