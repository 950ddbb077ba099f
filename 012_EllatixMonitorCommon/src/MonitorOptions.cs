namespace Ellatix.Monitor.Common;

/// <summary>The log file the monitor writes, sent to the helper or used by the fallback file logger.</summary>
public struct LoggerOptions
{
    /// <summary>The current session's log; an earlier one at this path is archived beside it.</summary>
    public string LogFilePath { get; init; }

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

    public int KeepCount { get; init; }

    public int Timeout { get; init; }
}

public enum DumpType
{
    None = 0,
}

/// <summary>
/// The first int of each packet on the pipe to the helper. A log message packet has header 3.
/// </summary>
public enum PacketHeader
{
    Logger = 1,
    Collector = 2,
}
