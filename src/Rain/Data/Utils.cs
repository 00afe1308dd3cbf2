using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Rain.Data
{
    /// <summary>
    /// Reads the add-in sockets. An add-in sends bare UTF-8 JSON objects with no delimiter and no
    /// length, so a reader thread per socket splits the byte stream into whole objects by counting
    /// braces outside of JSON strings.
    /// </summary>
    public static class Utils
    {
        public const int BUFFERLENGTH = 4096;

        class Reader
        {
            public Thread Thread;
            public readonly Queue<string> Objects = new Queue<string>();
            public bool Ended;
        }

        static readonly ConditionalWeakTable<Socket, Reader> _readers = new ConditionalWeakTable<Socket, Reader>();

        static Reader GetReader(Socket socket)
        {
            return _readers.GetValue(socket, s => new Reader());
        }

        /// <summary>
        /// Starts the reader thread of the socket.
        /// </summary>
        public static void StartReceiveData(Socket socket)
        {
            Reader reader = GetReader(socket);
            reader.Thread = new Thread(() => Read(socket, reader)) { IsBackground = true };
            reader.Thread.Start();
        }

        /// <summary>
        /// Returns the next whole JSON object received on the socket, waiting for it, or an empty
        /// string once the socket is closed or its reader stopped.
        /// </summary>
        public static string ReceiveData(Socket socket)
        {
            Reader reader = GetReader(socket);
            lock (reader)
            {
                while (reader.Objects.Count == 0 && !reader.Ended)
                    Monitor.Wait(reader);

                return reader.Objects.Count > 0 ? reader.Objects.Dequeue() : string.Empty;
            }
        }

        /// <summary>
        /// Stops the reader thread of the socket; a waiting ReceiveData returns an empty string.
        /// </summary>
        public static void AbortThread(Socket socket)
        {
            Reader reader = GetReader(socket);
            lock (reader)
            {
                reader.Ended = true;
                Monitor.PulseAll(reader);
            }
            if (reader.Thread != null)
                reader.Thread.Abort();
        }

        static void Read(Socket socket, Reader reader)
        {
            byte[] buffer = new byte[BUFFERLENGTH];
            char[] chars = new char[BUFFERLENGTH];
            Decoder decoder = Encoding.UTF8.GetDecoder();   // keeps a character split between reads
            StringBuilder obj = new StringBuilder();
            int depth = 0;
            bool inString = false, escaped = false;

            try
            {
                int n;
                while ((n = socket.Receive(buffer)) > 0)
                {
                    int count = decoder.GetChars(buffer, 0, n, chars, 0);
                    for (int k = 0; k < count; k++)
                    {
                        char c = chars[k];
                        if (depth == 0 && c != '{')
                            continue;   // nothing but white space lies between two objects

                        obj.Append(c);
                        if (inString)
                        {
                            if (escaped) escaped = false;
                            else if (c == '\\') escaped = true;
                            else if (c == '"') inString = false;
                        }
                        else if (c == '"') inString = true;
                        else if (c == '{') depth++;
                        else if (c == '}' && --depth == 0)
                        {
                            lock (reader)
                            {
                                reader.Objects.Enqueue(obj.ToString());
                                Monitor.PulseAll(reader);
                            }
                            obj.Clear();
                        }
                    }
                }
                // The peer closed the connection: close this end too, so that it no longer
                // counts as connected.
                socket.Close();
            }
            catch (SocketException) { }
            catch (System.ObjectDisposedException) { }

            lock (reader)
            {
                reader.Ended = true;
                Monitor.PulseAll(reader);
            }
        }
    }
}
