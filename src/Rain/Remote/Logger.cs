using System;

namespace Rain.Remote
{
    public enum LogLevel
    {
        TRACE,
        INFO,
        ERROR
    }

    /// <summary>
    /// The trace log of a WebSocket: lines at Level or above are appended to File once it is set.
    /// </summary>
    public class Logger
    {
        private readonly object _locker = new object();

        public string File { get; set; }

        public LogLevel Level { get; set; } = LogLevel.ERROR;

        internal void Write(LogLevel level, string text)
        {
            if (File == null || level < Level)
            {
                return;
            }
            try
            {
                lock (_locker)
                {
                    System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text + Environment.NewLine);
                }
            }
            catch
            {
                // A log that cannot be written must not break the connection.
            }
        }
    }
}
