using System;

namespace Rain.Remote
{
    /// <summary>
    /// A received message: a string for text, a byte[] for binary data.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(object data)
        {
            Data = data;
        }

        public object Data { get; private set; }

        public bool IsPing { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
    }

    public class CloseEventArgs : EventArgs
    {
    }
}
