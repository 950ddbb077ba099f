using System;
using System.IO;
using System.Linq;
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
            // The log path must have a directory part; the directory is required to exist and is
            // not created.
            string logDir = Path.GetDirectoryName(options.LogFilePath)!;
            if (!Directory.Exists(logDir))
            {
                throw new DirectoryNotFoundException("Logs directory not found");
            }

            if (File.Exists(options.LogFilePath))
            {
                FileInfo logFile = new FileInfo(options.LogFilePath);
                // The archive name takes the date from the file's last write time, not from today,
                // e.g. a log last written on 5 March 2024 is archived under 240305.
                string date = logFile.LastWriteTime.ToString("yyMMdd");
                string archiveDir = Path.Combine(logDir, "Archives");

                if (!Directory.Exists(archiveDir))
                {
                    Directory.CreateDirectory(archiveDir);
                }

                // archives need to be sorted by date first, then incremental count, so we can find the next index available
                var allArchives = Directory.GetFiles(archiveDir, "*.log").OrderBy((x) =>
                {
                    string[] parts = x.Split('.');
                    return int.Parse(parts[parts.Length - 3]);
                }).ThenBy((x) =>
                {
                    string[] parts = x.Split('.');
                    return int.Parse(parts[parts.Length - 2]);
                }).ToArray();

                int incrementalCount = 0;
                for (int i = 0; i < allArchives.Length; ++i)
                {
                    var archiveFile = Path.GetFileNameWithoutExtension(allArchives[i]);
                    var parts = archiveFile.Split('.');
                    var archiveDate = parts[1];
                    var archiveCount = parts[2];

                    if (archiveDate == date)
                    {
                        // Because the archives are sorted ascending, the last same-date match
                        // wins, giving the highest count plus one; e.g. counts 0 and 1 already
                        // present lead to 2.
                        incrementalCount = 1 + int.Parse(archiveCount);
                    }
                }

                var destFile = archiveDir + $"/Ellatix.{date}.{incrementalCount}.log";
                logFile.MoveTo(destFile);

                // remove archives exceeding the max
                if (options.MaxArchives > 0)
                {
                    // allArchives was listed before the move, so the new archive is not counted
                    // and up to MaxArchives older files remain, oldest deleted first; e.g. 7 old
                    // files with a maximum of 5 means 2 are deleted.
                    for (int i = 0; i < allArchives.Length - options.MaxArchives; ++i)
                    {
                        File.Delete(allArchives[i]);
                    }
                }
            }

            // Creates a fresh file, which replaces any existing content, for the current session.
            _writer = File.CreateText(options.LogFilePath);
        }

        public void WriteLogToFile(string message)
        {
            _writer.WriteLine(message);
            // Flushing after each line keeps the file current if the process dies.
            _writer.Flush();
        }
    }
}
