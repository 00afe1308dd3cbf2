using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;
using Rain.Data;
using Xunit;

namespace EvdeTix.Tests
{
    public class PhoneAndUploadTests
    {
        // The program's end of a Bluetooth channel (over a loopback socket) and the phone's socket.
        static (BluetoothClientEx pc, Socket phone) Channel(bool isFile)
        {
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                Socket phone = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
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

            BluetoothClientEx reader = new BluetoothClientEx(true);
            int msgType = -1, userId = -1;
            byte[] frame = null;
            byte[] buffer = new byte[4096];
            while (frame == null)
            {
                reader.FileBytes.AddRange(buffer.Take(phone.Receive(buffer)));
                frame = DataTransmission.GetFileData(reader, ref msgType, ref userId);
            }

            Assert.Equal((int)DataTransmissionType.FileCertificate, msgType);
            Assert.Equal(9, BitConverter.ToInt32(frame, 12));
            Assert.Equal(Encoding.UTF8.GetBytes("{\"msgid\":\"9\"}\n").Concat(new byte[] { 1, 2, 3 }), frame.Skip(16));
            pc.Close();
            pc.Close();
        }

        [Fact]
        public void LinesThatArriveTogetherAreReadOneByOneByFreshReaders()
        {
            var (pc, phone) = Channel(false);
            pc.BluetoothClient.Client.ReceiveTimeout = 5000;
            phone.Send(Encoding.UTF8.GetBytes("{\"op\":\"postjson\",\"msgid\":\"4\"}\n{\"op\":\"xintiao\"}\n"));

            // BluetoothManager makes a new reader for every line.
            Assert.Equal("{\"op\":\"postjson\",\"msgid\":\"4\"}", new StreamReader(pc.Stream, Encoding.UTF8).ReadLine());
            Assert.Equal("{\"op\":\"xintiao\"}", new StreamReader(pc.Stream, Encoding.UTF8).ReadLine());
            pc.Close();
        }

        // An upload host on this machine that answers one post with the given status and body,
        // and hands back the body it received.
        static Task<string> UploadHost(string status, string answer)
        {
            ServicePointManager.Expect100Continue = false;
            TcpListener host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            Qiniu.Conf.Config.UP_HOST = "http://127.0.0.1:" + ((IPEndPoint)host.LocalEndpoint).Port + "/";
            return Task.Run(() =>
            {
                using (TcpClient client = host.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string head = "";
                    while (!head.EndsWith("\r\n\r\n"))
                        head += (char)stream.ReadByte();
                    byte[] body = new byte[int.Parse(Regex.Match(head, @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                    for (int read = 0; read < body.Length; )
                        read += stream.Read(body, read, body.Length - read);
                    byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + answer.Length
                        + "\r\nConnection: close\r\n\r\n" + answer);
                    stream.Write(reply, 0, reply.Length);
                    host.Stop();
                    return Encoding.UTF8.GetString(body);
                }
            });
        }

        static Qiniu.IO.PutRet Upload(string content)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            try
            {
                return new Qiniu.IO.IOClient { Proxy = new WebProxy() }.PutFileWithoutKey("tok-1", file, new Qiniu.IO.PutExtra());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AnUploadPostsTokenAndFileAndReturnsTheKeyOfTheAnswer()
        {
            Task<string> host = UploadHost("200 OK", "{\"hash\":\"h\",\"key\":\"k-42\"}");

            Qiniu.IO.PutRet ret = Upload("picture bytes");

            Assert.Equal(HttpStatusCode.OK, ret.StatusCode);
            Assert.Equal("k-42", ret.key);
            Assert.True(host.Wait(5000));
            Assert.Contains("name=\"token\"\r\n\r\ntok-1\r\n", host.Result);
            Assert.Contains("\r\n\r\npicture bytes\r\n", host.Result);
        }

        [Fact]
        public void ARefusedUploadGivesItsStatusAndNoKey()
        {
            Task<string> host = UploadHost("401 Unauthorized", "{\"error\":\"bad token\"}");

            Qiniu.IO.PutRet ret = Upload("x");

            Assert.Equal(HttpStatusCode.Unauthorized, ret.StatusCode);
            Assert.Null(ret.key);
            Assert.True(host.Wait(5000));
        }

        [Fact]
        public void WithoutAReceiverPluggedInNoUSBReceiverIsFound()
        {
            // USBDeviceUtils is internal to the program.
            var hasUSBReceiver = typeof(CallRet).Assembly.GetType("Rain.USBDeviceUtils").GetMethod("HasUSBReceiver");
            object[] args = { null, null };

            Assert.False((bool)hasUSBReceiver.Invoke(null, args));
            Assert.Null(args[0]);
        }
    }
}
