using System;
using System.IO;
using System.Linq;

namespace Ellatix.Monitor.Common;

/// <summary>
/// The session's log file as the fallback file logger and the helper both keep it: the last
/// session's log is archived beside it first.
/// </summary>
internal static class LogFile
{
    /// <summary>The name of the archives: <c>Archives/Ellatix.{yyMMdd}.{count}.log</c>.</summary>
    internal const string ArchiveName = "Ellatix";

    /// <summary>
    /// Archives the log at <see cref="LoggerOptions.LogFilePath"/> if there is one, and creates it
    /// anew for this session.
    /// </summary>
    public static StreamWriter Create(LoggerOptions options)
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
            // (files of other names are no archives and stay)
            var allArchives = Directory.GetFiles(archiveDir, "*.log")
                .Select(x => (Path: x, Parsed: MonitorFileNames.TryParseArchive(x, ArchiveName, out int archiveDate, out int archiveCount), Date: archiveDate, Count: archiveCount))
                .Where(x => x.Parsed)
                .OrderBy(x => x.Date).ThenBy(x => x.Count).ToArray();

            int incrementalCount = 0;
            for (int i = 0; i < allArchives.Length; ++i)
            {
                if (allArchives[i].Date == int.Parse(date))
                {
                    // Because the archives are sorted ascending, the last same-date match
                    // wins, giving the highest count plus one; e.g. counts 0 and 1 already
                    // present lead to 2.
                    incrementalCount = 1 + allArchives[i].Count;
                }
            }

            var destFile = archiveDir + $"/{ArchiveName}.{date}.{incrementalCount}.log";
            logFile.MoveTo(destFile);

            // remove archives exceeding the max
            if (options.MaxArchives > 0)
            {
                // allArchives was listed before the move, so the new archive is not counted
                // and up to MaxArchives older files remain, oldest deleted first; e.g. 7 old
                // files with a maximum of 5 means 2 are deleted.
                for (int i = 0; i < allArchives.Length - options.MaxArchives; ++i)
                {
                    File.Delete(allArchives[i].Path);
                }
            }
        }

        // Creates a fresh file, which replaces any existing content, for the current session.
        return File.CreateText(options.LogFilePath);
    }
}
