using System;

namespace ASLFileHandler
{
    /// <summary>
    /// A logger for the data handlers. A disabled logger writes nothing; a null file name writes to the global log.
    /// </summary>
    public class Logger
    {
        private readonly string _fileName;
        private readonly bool _enabled;

        /// <summary>
        /// An enabled logger on the global log.
        /// </summary>
        public Logger() : this(null, true) { }

        public Logger(string FileName, bool Enabled)
        {
            _fileName = FileName;
            _enabled = Enabled;
        }

        public void Log(string Source, string Message, Exception Error = null)
        {
            if (!_enabled)
                return;
            if (Error != null)
                Message += "\n" + Error;
            if (_fileName == null)
                GlobalLogger.Log(Source, Message);
            else
                GlobalLogger.Append(_fileName, Source, Message);
        }
    }
}
