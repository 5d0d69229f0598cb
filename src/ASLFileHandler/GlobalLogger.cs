using System;
using System.IO;

namespace ASLFileHandler
{
    /// <summary>
    /// The connector's one log file, ASLConnector.log in the system's temp folder, shared by all threads.
    /// </summary>
    public static class GlobalLogger
    {
        private static readonly string _fileName = Path.Combine(Path.GetTempPath(), "ASLConnector.log");
        private static readonly object _lock = new object();

        /// <summary>
        /// Starts the log file afresh.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                File.WriteAllText(_fileName, "");
            }
        }

        /// <summary>
        /// Appends one timestamped line with its source.
        /// </summary>
        public static void Log(string Source, string Message)
        {
            Append(_fileName, Source, Message);
        }

        internal static void Append(string FileName, string Source, string Message)
        {
            lock (_lock)
            {
                // shared for reading and writing: under Mono, File.AppendAllText fails while a reader has the log open
                using (StreamWriter writer = new StreamWriter(new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    writer.Write(String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, Source, Message, Environment.NewLine));
            }
        }
    }
}
