/*
 * Covers both wire formats between the add-in and the program. Over a loopback pair,
 * StartReceiveData starts reading on the program's socket. Each ReceiveData call then returns one
 * whole JSON object, however the bytes were split or joined, and an empty result once the peer has
 * closed. GetFileData cuts whole frames built by ToStreamFrame out of a BluetoothClientEx's
 * FileBytes buffer, and CallRet's JSON shape is pinned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rain.Data;
using Xunit;

namespace EvdeTix.Tests
{
    public class TransportTests
    {
        // A connected loopback pair: the add-in's end and the program's end with its reader.
        static (Socket addin, Socket exe) Pair()
        {
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                Socket addin = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                addin.Connect(listener.LocalEndPoint);
                Socket exe = listener.Accept();
                // Reading is started here once per socket, before any test calls ReceiveData on
                // it.
                Rain.Data.Utils.StartReceiveData(exe);
                return (addin, exe);
            }
        }

        static string Receive(Socket exe)
        {
            // ReceiveData runs on a worker with a five-second limit, so a missing object fails the
            // test instead of blocking it forever.
            Task<string> read = Task.Run(() => Rain.Data.Utils.ReceiveData(exe));
            Assert.True(read.Wait(5000), "no object received");
            return read.Result;
        }

        [Fact]
        public void SeveralObjectsInOneWriteComeOneByOne()
        {
            var (addin, exe) = Pair();
            // The first two objects are joined with no separator, and a CRLF comes before the
            // third. The CRLF does not show up in any result.
            addin.Send(Encoding.UTF8.GetBytes("{\"op\":\"tryhello\"}{\"op\":\"xintiao\",\"messageid\":3}\r\n{\"a\":{\"b\":[1]}}"));

            Assert.Equal("{\"op\":\"tryhello\"}", Receive(exe));
            Assert.Equal("{\"op\":\"xintiao\",\"messageid\":3}", Receive(exe));
            Assert.Equal("{\"a\":{\"b\":[1]}}", Receive(exe));
            addin.Close();
        }

        [Fact]
        public void AnObjectSplitOverTwoWritesComesWhole()
        {
            var (addin, exe) = Pair();
            byte[] bytes = Encoding.UTF8.GetBytes("{\"op\":\"updatelang\",\"lang\":\"café\"}");
            // 0xC3 is the first byte of the UTF-8 "é", so the cut splits that character across two
            // writes. The pause makes it likely the two halves arrive as separate reads.
            int cut = Array.IndexOf(bytes, (byte)0xC3) + 1;   // inside the two bytes of "é"
            addin.Send(bytes.Take(cut).ToArray());
            Thread.Sleep(200);
            addin.Send(bytes.Skip(cut).ToArray());

            Assert.Equal("{\"op\":\"updatelang\",\"lang\":\"café\"}", Receive(exe));
            addin.Close();
        }

        [Fact]
        public void BracesAndQuotesInsideStringsDoNotEndAnObject()
        {
            var (addin, exe) = Pair();
            // The string value holds an unbalanced "}", an extra "{" and escaped quotes. None of
            // these may be counted as object structure.
            string text = "{\"content\":\"} {\\\"x\\\": {\",\"n\":1}";
            addin.Send(Encoding.UTF8.GetBytes(text + "{\"op\":\"activate\"}"));

            Assert.Equal(text, Receive(exe));
            Assert.Equal("{\"op\":\"activate\"}", Receive(exe));
            addin.Close();
        }

        [Fact]
        public void AfterThePeerClosesReceiveDataIsEmpty()
        {
            var (addin, exe) = Pair();
            // The trailing fragment is never completed. After the close it is dropped, and both
            // later reads return empty.
            addin.Send(Encoding.UTF8.GetBytes("{\"op\":\"closeconnection\"}{\"op\":"));
            addin.Close();

            Assert.Equal("{\"op\":\"closeconnection\"}", Receive(exe));
            Assert.True(string.IsNullOrEmpty(Receive(exe)));
            Assert.True(string.IsNullOrEmpty(Receive(exe)));
        }

        [Fact]
        public void GetFileDataTakesOneFrameAndKeepsTheHalfOfTheNext()
        {
            BluetoothClientEx client = new BluetoothClientEx(true);
            // GetFileData returns a frame without its first four bytes, so first.Skip(4) is what
            // comes back. FileCertificate frames report msgType 1, UserCertificate frames 2.
            byte[] first = DataTransmission.ToStreamFrame(DataTransmissionType.FileCertificate, 7, Encoding.UTF8.GetBytes("abc"));
            byte[] second = DataTransmission.ToStreamFrame(DataTransmissionType.FileCertificate, 8, new byte[] { 1, 2, 3, 4 });
            client.FileBytes.AddRange(first);
            // Only the first 10 bytes of the second frame are buffered, to leave it incomplete.
            client.FileBytes.AddRange(second.Take(10));
            int msgType = -1, userId = -1;

            byte[] frame = DataTransmission.GetFileData(client, ref msgType, ref userId);

            Assert.Equal(first.Skip(4), frame);
            Assert.Equal(1, msgType);
            Assert.Equal(7, BitConverter.ToInt32(frame, 12));
            // A file frame leaves userId untouched at -1.
            Assert.Equal(-1, userId);
            // The partial second frame stays in FileBytes, and the next call returns null without
            // consuming it.
            Assert.Equal(second.Take(10), client.FileBytes);
            Assert.Null(DataTransmission.GetFileData(client, ref msgType, ref userId));

            client.FileBytes.AddRange(second.Skip(10));
            // Once the rest arrives, the whole second frame comes out and the buffer is left
            // empty.
            Assert.Equal(second.Skip(4), DataTransmission.GetFileData(client, ref msgType, ref userId));
            Assert.Empty(client.FileBytes);
        }

        [Fact]
        public void GetFileDataReadsTheUserOfAUserFrame()
        {
            BluetoothClientEx client = new BluetoothClientEx(true);
            client.FileBytes.AddRange(DataTransmission.ToStreamFrame(DataTransmissionType.UserCertificate, 42, new byte[0]));
            int msgType = -1, userId = -1;

            byte[] frame = DataTransmission.GetFileData(client, ref msgType, ref userId);

            // An empty payload leaves only the 16-byte header. For a user frame, the id field (42)
            // is also copied into userId.
            Assert.Equal(16, frame.Length);
            Assert.Equal(2, msgType);
            Assert.Equal(42, userId);
        }

        [Fact]
        public void CallRetTravelsAsStatuscodeExceptionAndData()
        {
            string json = JsonConvert.SerializeObject(new CallRet(HttpStatusCode.BadRequest, new Exception("offline")));
            // The exception is written as its message string, and data is null when none is given.
            Assert.Equal("{\"statuscode\":400,\"exception\":\"offline\",\"data\":null}", json);

            CallRet relayed = new CallRet();
            // The relayed reply also carries op and msgid. Only statuscode, exception and data are
            // checked, with data read back as Response.
            JsonConvert.PopulateObject("{\"op\":\"postjson\",\"msgid\":\"5\",\"statuscode\":200,\"exception\":\"\",\"data\":\"{}\"}", relayed);
            Assert.True(relayed.OK);
            Assert.Equal("{}", relayed.Response);
            // Status 200 with an exception is not OK: OK needs both a success status and no error.
            Assert.False(new CallRet(HttpStatusCode.OK, new Exception("x")).OK);
        }
    }
}
