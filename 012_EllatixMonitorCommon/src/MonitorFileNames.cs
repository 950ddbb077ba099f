using System.Diagnostics;
using System.Globalization;

namespace Ellatix.Monitor.Common;

/// <summary>
/// The shared naming scheme of the monitor's diagnostic files:
/// <c>{name}.{yyMMdd-HHmmss}.{processId}</c>.
/// </summary>
internal static class MonitorFileNames
{
    /// <summary>The qualifier: filename-safe, sortable, second resolution.</summary>
    internal const string StampFormat = "yyMMdd-HHmmss";

    /// <summary>The file stem: <c>{name}.{stamp}.{pid}</c>.</summary>
    public static string Stem(string name, string stamp, int processId)
        => $"{name}.{stamp}.{processId}";

    /// <summary>The qualifier for <paramref name="startTime"/>.</summary>
    public static string Stamp(DateTime startTime)
        => startTime.ToString(StampFormat, CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="part"/> is a timestamp of this scheme.</summary>
    public static bool IsStamp(string part)
        => DateTime.TryParseExact(part, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// The dot-separated parts after <paramref name="name"/> in the stem of
    /// <paramref name="fileName"/>, or <c>null</c> if that stem doesn't start
    /// with <paramref name="name"/> followed by a dot.
    /// </summary>
    public static string[]? OwnedSuffix(string fileName, string name)
    {
        // The extension is dropped first, so "X.250101-120000.42.log" yields the stem
        // "X.250101-120000.42".
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // Requiring the dot keeps "X" from matching a file stem such as "XY.1".
        if (!stem.StartsWith(name + ".", StringComparison.Ordinal))
            return null;

        // For name "X" and stem "X.1.2" this returns ["1", "2"]; a trailing dot yields an empty
        // last part.
        return stem[(name.Length + 1)..].Split('.');
    }

    /// <summary>
    /// Parses a <paramref name="fileName"/> whose suffix after <paramref name="name"/>
    /// is exactly two integers into those two numbers, or returns <c>false</c>.
    /// </summary>
    public static bool TryParseArchive(string fileName, string name, out int timeStamp, out int index)
    {
        timeStamp = 0;
        index = 0;

        string[]? parts = OwnedSuffix(fileName, name);
        // Exactly two parts are needed; "X.1.2.3" or "X.1" returns false.
        return parts is [var stamp, var generation]
            && int.TryParse(stamp, out timeStamp)
            && int.TryParse(generation, out index);
    }

    /// <summary>
    /// The crash-tail ring of the log at <paramref name="logFilePath"/>, beside it: <c>DORDEREN.log</c>
    /// has <c>DORDEREN.tail</c>, whose tail names <c>DORDEREN</c> as its full history.
    /// </summary>
    public static string CrashTailRing(string logFilePath)
        => Path.ChangeExtension(logFilePath, ".tail");

    /// <summary>
    /// Where the helper writes the crash tail of the process <paramref name="processId"/> started
    /// at <paramref name="stamp"/>: beside its log, <c>DORDEREN.{stamp}.{processId}.log</c>.
    /// </summary>
    public static string CrashTail(string logFilePath, string stamp, int processId)
        => Path.Combine(Path.GetDirectoryName(logFilePath) ?? "", Stem(Path.GetFileNameWithoutExtension(logFilePath), stamp, processId) + ".log");

    /// <summary>
    /// Falls back to the current time when the start time cannot be read, so the stamp is always
    /// produced.
    /// </summary>
    private static DateTime CurrentProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime;
        }
        catch (Exception)
        {
            return DateTime.Now;
        }
    }

    /// <summary>This process's qualifier, from its start time.</summary>
    public static string ProcessStamp { get; } = Stamp(CurrentProcessStart());
}
