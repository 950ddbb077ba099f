using System;
using System.IO;
using Ellatix.Monitor.Common;

namespace Ellatix.Monitor.Logging
{
    /// <summary>
    /// This logger exists to provide simple file logging when the main Monitor subprocess does not exist.
    /// </summary>
    public class FallbackFileLogger
    {
        readonly StreamWriter _writer;

        public FallbackFileLogger(LoggerOptions options)
        {
            // The last session's log is archived and the file created anew, as the helper does.
            _writer = LogFile.Create(options);
        }

        public void WriteLogToFile(string message)
        {
            _writer.WriteLine(message);
            // Flushing after each line keeps the file current if the process dies.
            _writer.Flush();
        }
    }
}
