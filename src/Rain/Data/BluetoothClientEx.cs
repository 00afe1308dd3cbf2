using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using InTheHand.Net.Sockets;

namespace Rain.Data
{
    /// <summary>
    /// One Bluetooth connection of the phone: the string channel (JSON lines) or the file channel
    /// (binary frames, see DataTransmission).
    /// </summary>
    public class BluetoothClientEx
    {
        readonly object _sendLock = new object();

        /// <summary>
        /// Only marks the channel a message came from.
        /// </summary>
        public BluetoothClientEx(bool isFile)
        {
            IsFile = isFile;
        }

        public BluetoothClientEx(BluetoothClient client, bool isFile, Guid service)
            : this(isFile)
        {
            BluetoothClient = client;
            Address = client.RemoteEndPoint.Address.ToString();
            Stream = new OneByteReadStream(client.GetStream());
        }

        public bool IsFile { get; }

        /// <summary>The phone's device address, the same on both channels.</summary>
        public string Address { get; }

        public BluetoothClient BluetoothClient { get; }

        /// <summary>
        /// The string channel's reader makes a new StreamReader for each line, so a read hands out
        /// one byte: no reader takes the bytes of the next line into a buffer it then drops.
        /// </summary>
        public Stream Stream { get; }

        /// <summary>
        /// Bytes received on the file channel and not yet taken out as frames. One thread appends
        /// while another takes frames out (DataTransmission.GetFileData): both lock the list.
        /// </summary>
        public FileByteList FileBytes { get; } = new FileByteList();

        /// <summary>DateTime.MinValue until something was received.</summary>
        public DateTime LastReceiveTime { get; set; } = DateTime.MinValue;

        /// <summary>The phone user's id, -1 until a user frame told it.</summary>
        public int UserID { get; set; } = -1;

        public bool IsConnected
        {
            get { return BluetoothClient != null && BluetoothClient.Connected; }
        }

        public void Close()
        {
            if (BluetoothClient != null)
                BluetoothClient.Close();
        }

        /// <summary>
        /// The string channel writes data as one UTF-8 line. The file channel writes one frame of
        /// type FileCertificate with msgId, whose payload is the data line followed by msgBytes.
        /// Returns false when the connection failed.
        /// </summary>
        public bool Send(string data, string msgId = null, string fileName = null, byte[] msgBytes = null, bool isQiniu = false)
        {
            byte[] line = Encoding.UTF8.GetBytes(data + "\n");
            byte[] bytes = IsFile
                ? DataTransmission.ToStreamFrame(DataTransmissionType.FileCertificate, Convert.ToInt32(msgId),
                    msgBytes == null ? line : line.Concat(msgBytes).ToArray())
                : line;
            try
            {
                lock (_sendLock)
                {
                    Stream.Write(bytes, 0, bytes.Length);
                    Stream.Flush();
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public class FileByteList : List<byte>
        {
            public new void AddRange(IEnumerable<byte> bytes)
            {
                lock (this)
                    base.AddRange(bytes);
            }
        }

        class OneByteReadStream : Stream
        {
            readonly Stream _inner;

            public OneByteReadStream(Stream inner)
            {
                _inner = inner;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return _inner.Read(buffer, offset, Math.Min(count, 1));
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                _inner.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }
    }
}
