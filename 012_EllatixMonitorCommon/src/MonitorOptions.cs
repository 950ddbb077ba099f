namespace Ellatix.Monitor.Common;

/// <summary>The log file the monitor writes, sent to the helper or used by the fallback file logger.</summary>
public struct LoggerOptions
{
    /// <summary>The current session's log; an earlier one at this path is archived beside it.</summary>
    public string LogFilePath { get; init; }

    /// <summary>How many lines the helper holds before writing them to the file; 0 writes each line at once.</summary>
    public int CacheCount { get; init; }

    /// <summary>How many archived logs are kept; 0 keeps all.</summary>
    public int MaxArchives { get; init; }
}

/// <summary>Which exceptions get a dump, where dumps go and how many are kept.</summary>
public struct CollectorOptions
{
    public string DumpPath { get; init; }

    public DumpType FirstChance { get; init; }

    public DumpType LastChance { get; init; }

    /// <summary>How many dumps are kept in <see cref="DumpPath"/>, the oldest deleted first; 0 keeps all.</summary>
    public int KeepCount { get; init; }

    /// <summary>Milliseconds the helper waits for a dump to be written; 0 waits 30 s.</summary>
    public int Timeout { get; init; }
}

/// <summary>
/// A dump's kind; the helper passes the name to dotnet-dump's <c>--type</c>. None takes no dump.
/// </summary>
public enum DumpType
{
    None = 0,
    /// <summary>Modules, threads and their stacks.</summary>
    Mini = 1,
    /// <summary>Mini with the managed heap.</summary>
    Heap = 2,
    /// <summary>Mini without personal data.</summary>
    Triage = 3,
    /// <summary>All of the process's memory.</summary>
    Full = 4,
}

/// <summary>
/// The first int of each packet on the pipe to the helper. A log message packet has header 3.
/// </summary>
public enum PacketHeader
{
    Logger = 1,
    Collector = 2,
}
