/*
 * Drives Rain.Remote.WebSocket against a minimal server written here on a loopback TcpListener.
 * Handshake answers the HTTP upgrade. Serve then reads one short masked text frame, replies with a
 * text frame and a close frame, and reads two bytes of the client's answer before closing. One
 * test checks both directions of text and that the client reports the close. The other connects to
 * a port that was just freed and expects the socket error to surface.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvdeTix.Tests
{
    public class WebSocketTests
    {
        // Accepts one client and answers its WebSocket handshake.
        internal static TcpClient Handshake(TcpListener listener)
        {
            // Blocks until exactly one client connects.
            TcpClient client = listener.AcceptTcpClient();
            NetworkStream stream = client.GetStream();
            string request = "";
            // The request is read one byte at a time up to the blank line, so no bytes past the
            // headers are consumed. Each byte is taken as one ASCII character.
            while (!request.EndsWith("\r\n\r\n"))
            {
                request += (char)stream.ReadByte();
            }
            string key = Regex.Match(request, "Sec-WebSocket-Key: *(\\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // Per the WebSocket standard, the accept value is the base64 SHA-1 of the client's key
            // plus the fixed GUID. The client rejects the upgrade if it does not match.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return client;
        }

        // Answers one client's handshake, reads its text frame, replies with a text frame, then
        // closes. Returns the text the client sent.
        private static string Serve(TcpListener listener)
        {
            using (TcpClient client = Handshake(listener))
            {
                NetworkStream stream = client.GetStream();
                // A short masked client frame: opcode, length, mask, payload.
                byte[] head = Read(stream, 6);
                // The low seven bits of the second byte are the length; the top bit is the mask
                // flag and is dropped.
                byte[] payload = Read(stream, head[1] & 0x7F);
                for (int i = 0; i < payload.Length; i++)
                {
                    // Unmasks each payload byte by XOR with mask byte i mod 4.
                    payload[i] ^= head[2 + i % 4];
                }
                byte[] reply = Encoding.UTF8.GetBytes("{\"op\":\"hello\"}");
                // 0x81 marks a final text frame. Server frames are unmasked, and the 14-byte reply
                // fits in the seven-bit length.
                Write(stream, new byte[] { 0x81, (byte)reply.Length });
                Write(stream, reply);
                // A close frame with the two-byte status 1000 (0x03E8), normal closure.
                Write(stream, new byte[] { 0x88, 0x02, 0x03, 0xE8 });
                // Reading the start of the client's answer keeps the connection open until the
                // client has reacted to the close.
                Read(stream, 2);
                return Encoding.UTF8.GetString(payload);
            }
        }

        private static void Write(NetworkStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] bytes = new byte[count];
            // NetworkStream.Read may return fewer bytes than asked, so reading continues until
            // count bytes are in.
            for (int read = 0; read < count; read += stream.Read(bytes, read, count - read)) { }
            return bytes;
        }

        [Fact]
        public async Task SendsAndReceivesTextAndReportsTheServersClose()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> server = Task.Run(() => Serve(listener));
            var ws = new Rain.Remote.WebSocket("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            ws.SetProxy(null, null, null);
            object received = null;
            var closed = new ManualResetEventSlim();
            // Handlers are attached before Connect so that nothing the server sends is missed.
            ws.OnMessage += (s, e) => received = e.Data;
            ws.OnClose += (s, e) => closed.Set();

            ws.Connect();
            Assert.True(ws.IsConnected);
            Assert.True(ws.Send("{\"action\":\"hello\"}"));

            // The close follows the text frame, so once closed is set the message has already been
            // handled.
            Assert.True(closed.Wait(5000));
            Assert.Equal("{\"op\":\"hello\"}", received);
            Assert.Equal("{\"action\":\"hello\"}", await server);
            Assert.False(ws.IsConnected);
            // After the close, Send reports false.
            Assert.False(ws.Send("late"));
            listener.Stop();
        }

        [Fact]
        public void ConnectToAClosedPortThrowsAndStaysDisconnected()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees the port, so the connect attempt is refused.
            listener.Stop();
            var ws = new Rain.Remote.WebSocket("ws://127.0.0.1:" + port + "/");

            // Record.Exception catches the throw so its type can be checked.
            Exception e = Record.Exception(() => ws.Connect());
            // The socket error beneath the handshake is thrown as it is (RainProtocol reads its ErrorCode).
            Assert.IsType<SocketException>(e);
            Assert.False(ws.IsConnected);
        }
    }
}
