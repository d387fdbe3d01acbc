/*
 * A process-wide log file, appended to line by line. A call below WriteOnLevel, or with no
 * LogFullName set, is dropped. Otherwise the line is formatted outside the lock and written under
 * it, opening the writer lazily in append mode. Setting LogFullName disposes the current writer so
 * the next write opens the new file, and the writer is flushed at process exit.
 */
using System;
using System.IO;
using System.Threading;

namespace Welrovan.Quatrix.Diagnostics
{
    /// <summary>
    /// Declaration order matters: Write compares levels with &lt;.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    /// <summary>
    /// One logger for the process. Writes a line per call, at or above WriteOnLevel, to
    /// LogFullName: time, level, thread id when UseThreadId, source and the message parts.
    /// </summary>
    public sealed class Logger
    {
        static readonly Logger instance = new Logger();
        readonly object sync = new object();
        StreamWriter writer;
        string logFullName;

        public string LogFullName
        {
            get { return logFullName; }
            set
            {
                lock (sync)
                {
                    writer?.Dispose();
                    writer = null;
                    logFullName = value;
                }
            }
        }

        public bool UseThreadId { get; set; } = true;
        public bool AutoFlush { get; set; }
        /// <summary>
        /// The default Info drops Debug calls.
        /// </summary>
        public LogLevel WriteOnLevel { get; set; } = LogLevel.Info;

        Logger()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { lock (sync) writer?.Flush(); };
        }

        public static Logger GetInstance()
        {
            return instance;
        }

        public void Debug(string source, params object[] message)
        {
            Write(LogLevel.Debug, source, message);
        }

        public void Info(string source, params object[] message)
        {
            Write(LogLevel.Info, source, message);
        }

        public void Error(string source, Exception exception, params object[] message)
        {
            // The message parts are joined first, and the exception is appended after them as one
            // more part using its ToString text.
            Write(LogLevel.Error, source, string.Join(" ", message), exception);
        }

        void Write(LogLevel level, string source, params object[] message)
        {
            if (level < WriteOnLevel || string.IsNullOrEmpty(LogFullName))
                return;
            var thread = UseThreadId ? string.Format(" [{0}]", Thread.CurrentThread.ManagedThreadId) : string.Empty;
            // Produces lines such as "<time> ERROR [7] qx-outlook: text"; the bracketed thread id
            // is omitted when UseThreadId is false.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2} {3}: {4}", DateTime.Now, level.ToString().ToUpper(), thread, source, string.Join(" ", message));
            lock (sync)
            {
                if (writer == null)
                    writer = new StreamWriter(LogFullName, true);
                // TrimEnd drops the trailing space left when the message is empty.
                writer.WriteLine(line.TrimEnd());
                // Without AutoFlush, lines can sit in the buffer until a flush at exit or a change
                // of file.
                if (AutoFlush)
                    writer.Flush();
            }
        }
    }
}
