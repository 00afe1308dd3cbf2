/*
 * Runs the program's Bluetooth channel over a loopback TCP connection. Channel pairs a
 * BluetoothClientEx with a raw phone-side socket. One test sends a file through the wrapper and
 * rebuilds the frame from the received bytes with GetFileData. The other writes two lines from the
 * phone in a single send and reads them back one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net.Sockets;
using Rain.Data;
using Xunit;

namespace EvdeTix.Tests
{
    public class PhoneAndUSBTests
    {
        // The program's end of a Bluetooth channel (over a loopback socket) and the phone's socket.
        static (BluetoothClientEx pc, Socket phone) Channel(bool isFile)
        {
            // Port 0 lets the system pick a free port. The listener is disposed on return, so only
            // the accepted socket and the phone socket stay open.
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                Socket phone = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Connect completes against the listen backlog before Accept is called, so this
                // single-threaded order does not block.
                phone.Connect(listener.LocalEndPoint);
                BluetoothClient client = new BluetoothClient { Client = listener.Accept() };
                return (new BluetoothClientEx(client, isFile, Guid.Empty), phone);
            }
        }

        [Fact]
        public void AFileSentThroughThePhoneIsOneFrameThatGetFileDataReadsBack()
        {
            var (pc, phone) = Channel(true);
            Assert.True(pc.Send("{\"msgid\":\"9\"}", "9", "a.png", new byte[] { 1, 2, 3 }, true));

            // This reader is only used for its FileBytes buffer, which collects whatever the phone
            // socket has received so far.
            BluetoothClientEx reader = new BluetoothClientEx(true);
            int msgType = -1, userId = -1;
            byte[] frame = null;
            byte[] buffer = new byte[4096];
            // TCP may hand the frame over in pieces, and GetFileData returns null until a whole
            // frame is buffered, so the loop keeps receiving until it gets one.
            while (frame == null)
            {
                reader.FileBytes.AddRange(buffer.Take(phone.Receive(buffer)));
                frame = DataTransmission.GetFileData(reader, ref msgType, ref userId);
            }

            Assert.Equal((int)DataTransmissionType.FileCertificate, msgType);
            // The returned frame has a 16-byte header whose bytes 12 to 15 carry the message id 9.
            // After the header come the JSON text plus a newline, then the file bytes.
            Assert.Equal(9, BitConverter.ToInt32(frame, 12));
            Assert.Equal(Encoding.UTF8.GetBytes("{\"msgid\":\"9\"}\n").Concat(new byte[] { 1, 2, 3 }), frame.Skip(16));
            pc.Close();
        }

        [Fact]
        public void LinesThatArriveTogetherAreReadOneByOneByFreshReaders()
        {
            var (pc, phone) = Channel(false);
            // With a receive timeout, a missing line ends the read instead of hanging the test.
            pc.BluetoothClient.Client.ReceiveTimeout = 5000;
            phone.Send(Encoding.UTF8.GetBytes("{\"op\":\"postjson\",\"msgid\":\"4\"}\n{\"op\":\"xintiao\"}\n"));

            // BluetoothManager makes a new reader for every line.
            Assert.Equal("{\"op\":\"postjson\",\"msgid\":\"4\"}", new StreamReader(pc.Stream, Encoding.UTF8).ReadLine());
            Assert.Equal("{\"op\":\"xintiao\"}", new StreamReader(pc.Stream, Encoding.UTF8).ReadLine());
            pc.Close();
        }
    }
}
