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
            Stream = client.GetStream();
        }

        public bool IsFile { get; }

        /// <summary>The phone's device address, the same on both channels.</summary>
        public string Address { get; }

        public BluetoothClient BluetoothClient { get; }

        public Stream Stream { get; }

        /// <summary>Bytes received on the file channel and not yet taken out as frames.</summary>
        public List<byte> FileBytes { get; } = new List<byte>();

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
    }
}
