/*
 * Checks that RainProtocol.WSSend queues an outgoing message only while it holds a connected
 * socket. With no socket, nothing is queued. After a live WebSocket to a loopback listener is put
 * into protocol's private field, the sent object becomes the single queued entry.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace EvdeTix.Tests
{
    public class CloudConnectionTests
    {
        [Fact]
        public async Task SendQueueKeepsMessagesOnlyWhileConnected()
        {
            var protocol = new RainProtocol();
            protocol.WSSend(new { action = "closedmask" });
            Assert.Empty(protocol.messageOutList);

            // Port 0 lets the system pick a free port; the one it chose is read back for the URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server handshake runs on its own task so that Connect can complete.
            Task<TcpClient> server = Task.Run(() => WebSocketTests.Handshake(listener));
            var ws = new Rain.Remote.WebSocket("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            ws.Connect();
            // Reflection is needed because the ws field is private.
            typeof(RainProtocol).GetField("ws", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(protocol, ws);

            var msg = new { action = "closedmask" };
            protocol.WSSend(msg);

            Assert.Same(msg, Assert.Single(protocol.messageOutList).Msg);
            (await server).Close();
            listener.Stop();
        }
    }
}
