using System;
using System.Collections.Generic;
using System.Text;

namespace Rain.Data
{
    public enum DataTransmissionType
    {
        /// <summary>A file answering a request; the Int32 at offset 12 is that request's msgid.</summary>
        FileCertificate = 1,
        /// <summary>The phone's user; the Int32 at offset 12 is its user id.</summary>
        UserCertificate = 2
    }

    /// <summary>
    /// Binary frames: HeadBytes (8 bytes), Int32 type, Int32 msgid or user id, then the payload.
    /// On a byte stream (the Bluetooth file channel) each frame is preceded by its length in bytes
    /// as an Int32; that is how a reader finds the end of a frame.
    /// </summary>
    public static class DataTransmission
    {
        public static readonly byte[] HeadBytes = Encoding.ASCII.GetBytes("FILEHEAD");

        /// <summary>
        /// Takes the first complete frame out of client.FileBytes and returns it with its 16-byte
        /// header, or null while no frame is complete. Sets msgType, and userId for a user frame.
        /// </summary>
        public static byte[] GetFileData(BluetoothClientEx client, ref int msgType, ref int userId)
        {
            List<byte> bytes = client.FileBytes;
            byte[] frame;
            lock (bytes)
            {
                if (bytes.Count < 4)
                    return null;

                int length = BitConverter.ToInt32(bytes.GetRange(0, 4).ToArray(), 0);
                if (bytes.Count < 4 + length)
                    return null;

                frame = bytes.GetRange(4, length).ToArray();
                bytes.RemoveRange(0, 4 + length);
            }

            msgType = BitConverter.ToInt32(frame, HeadBytes.Length);
            if (msgType == (int)DataTransmissionType.UserCertificate)
                userId = BitConverter.ToInt32(frame, HeadBytes.Length + 4);

            return frame;
        }

        /// <summary>
        /// A frame as it goes on a byte stream: its length, then HeadBytes, type, id and payload.
        /// </summary>
        internal static byte[] ToStreamFrame(DataTransmissionType type, int id, byte[] payload)
        {
            List<byte> frame = new List<byte>(HeadBytes);
            frame.AddRange(BitConverter.GetBytes((Int32)type));
            frame.AddRange(BitConverter.GetBytes(id));
            frame.AddRange(payload);
            frame.InsertRange(0, BitConverter.GetBytes(frame.Count));
            return frame.ToArray();
        }
    }
}
