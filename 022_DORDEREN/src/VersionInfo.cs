/*
 * Holds a four-part version with an optional suffix, parsed by one regular expression, and checks
 * an update server for a newer one. Current is built from the DORDEREN assembly's informational
 * version the first time the type is used, and that throws if the string is absent or does not
 * match. An update check runs as a background task that fetches a small JSON document, stores the
 * result in Master, and shows a popup when that version compares newer than Current.
 * GetDeployedVersion fetches the same document but blocks its caller. GetServerVersionAsync logs
 * every network or JSON failure and returns null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ellatix.Logging;

namespace DORDEREN;

/// <summary>
/// Shape of the server's version JSON. System.Text.Json matches property names case-sensitively by
/// default, so the keys must read Version and Url.
/// </summary>
public class VersionMetaInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

public partial class VersionInfo : IComparable<VersionInfo>
{
    public static readonly VersionInfo Current = new();
    public static VersionInfo? Master = null;

    /// <summary>
    /// Minimum gap between update checks, in minutes, enforced by AllowUpdateCheck.
    /// </summary>
    private const int MAX_CHECK_INTERVAL_MINUTES = 1;

    private const string DEFAULT_URL = "https://dorderen.sellefen.com";
    private static readonly HttpClient httpClient = new();

    /// <summary>The update server the settings name (system.updateServer); this machine unless set.</summary>
    private static string MASTER_URL => GameSettings.Current.System.UpdateServer;
    private static string VERSION_URI => $"{MASTER_URL}/version";
    private static string LAUNCH_URI => $"{MASTER_URL}/launch";
    private static DateTime _lastUpdateCheck = DateTime.MinValue;

    public static implicit operator string(VersionInfo versionInfo) => versionInfo.VersionString;
    public int Major { get; }
    public int Minor { get; }
    public int Build { get; }
    public int Revision { get; }
    public string Suffix { get; }
    public string VersionString { get; }
    public string Url { get; }

    #region ctors

    private VersionInfo()
    {
        var assembly = Assembly.Load("DORDEREN");
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (infoVersion == null)
            throw new NullReferenceException("Assembly version is null");
        var match = MyRegex().Match(infoVersion);
        if (!match.Success)
            throw new FormatException("Version string is not in the correct format");
        (Major, Minor, Build, Revision, Suffix) = ParseVersion(infoVersion);
        VersionString = $"v{Major}.{Minor}.{Build}.{Revision}{Suffix}";
        Url = DEFAULT_URL;
    }

    private VersionInfo(string version, string url)
    {
        (Major, Minor, Build, Revision, Suffix) = ParseVersion(version);
        VersionString = $"v{Major}.{Minor}.{Build}.{Revision}{Suffix}";
        Url = url;
    }

    #endregion

    #region version parsing
    

    private static (int Major, int Minor, int Build, int Revision, string Suffix) ParseVersion(string version)
    {
        var match = MyRegex().Match(version);
        if (!match.Success)
            throw new FormatException("Version string is not in the correct format");

        int year = int.Parse(match.Groups["Year"].Value);
        int month = int.Parse(match.Groups["Month"].Value);
        int build = int.Parse(match.Groups["Build"].Value);
        int revision = int.Parse(match.Groups["Revision"].Value);

        var suffix = match.Groups["Suffix"].Success ? match.Groups["Suffix"].Value : "";
        if (!string.IsNullOrEmpty(suffix) && !suffix.StartsWith('-'))
            suffix = "-" + suffix;

        return (year, month, build, revision, suffix!);
    }

    /// <summary>
    /// Accepts an optional leading v, four dot-separated digit groups and an optional dash suffix
    /// containing no plus, and ignores any plus tail. It is anchored at both ends, so nothing else
    /// may surround the version.
    /// </summary>
    [GeneratedRegex(@"^v?(?<Year>\d+)\.(?<Month>\d+)\.(?<Build>\d+)\.(?<Revision>\d+)(?:-(?<Suffix>[^+]+))?(?:\+.*)?$")]
    private static partial Regex MyRegex();

    #endregion

    #region up2date checks
    
    /// <summary>
    /// True only when update checks are enabled in the settings and at least a minute has passed
    /// since the last check started.
    /// </summary>
    public static bool AllowUpdateCheck()
    {
        var settings = GameSettings.Current;
        return settings.System.CheckForUpdates &&
               (DateTime.UtcNow - _lastUpdateCheck).TotalMinutes >= MAX_CHECK_INTERVAL_MINUTES;
    }

    public static void CheckOnLaunch() => CheckForUpdate(VERSION_URI);

    public static void CheckForUpdate() => CheckForUpdate(VERSION_URI);

    private static void CheckForUpdate(string uri)
    {
        // The timestamp is taken before the request starts, so AllowUpdateCheck throttles by start
        // time even while a check is still in flight.
        _lastUpdateCheck = DateTime.UtcNow;
        // StartNew with an async delegate returns a task of a task, which Unwrap flattens. The
        // result is never awaited, so the caller returns at once and failures show up only in the
        // log.
        Task.Factory.StartNew(
                CheckForUpdateTask,
                uri,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default)
            .Unwrap();
    }

    public static VersionInfo GetDeployedVersion()
    {
        var _ = GetServerVersionAsync(VERSION_URI);
        // Polls every 200 ms until the request completes, blocking the calling thread. A failed
        // request's null result becomes an InvalidOperationException.
        while (!_.IsCompleted)
        {
            Thread.Sleep(200);
        }

        var info = _.Result;
        if (info == null)
            throw new InvalidOperationException("Failed to retrieve version information from the master server.");
        return new VersionInfo(info.Version, info.Url);
    }

    private static readonly Func<object?, Task> CheckForUpdateTask = async (state) =>
    {
        var uri = (string)state!;
        try
        {
            Log.Debug($"checking for updates from '{uri}'");
            var serverVersion = await GetServerVersionAsync(uri).ConfigureAwait(false);
            if (serverVersion == null)
            {
                Log.Debug("Failed to retrieve version information from the master server.");
                return;
            }

            Master = new VersionInfo(serverVersion.Version, serverVersion.Url);
            Log.Debug($"master server version: '{Master.VersionString}'");
            // Only a strictly newer server version triggers the popup; an equal or older one is
            // just logged.
            if (Master.CompareTo(Current) > 0)
            {
                Log.Info($"a new version of DORDEREN is available from {Master.Url}");
                UpdateAvailablePopup.Create();
            }
            else
            {
                Log.Info("you are running the latest version");
            }
        }
        catch (Exception ex)
        {
            Log.Error($"unexpected error in update task: {ex.Message}");
        }
    };

    private static async Task<VersionMetaInfo?> GetServerVersionAsync(string uri)
    {
        try
        {
            var json = await httpClient.GetStringAsync(uri);
            return JsonSerializer.Deserialize<VersionMetaInfo>(json);
        }
        catch (TaskCanceledException tc) when (!tc.CancellationToken.IsCancellationRequested)
        {
            // Reached only for a cancellation whose token was not requested, which the message
            // reports as a timeout.
            Log.Error("error reaching master server. Request timed out. Please check your internet connection or try again later.");
            return null;
        }
        catch (HttpRequestException ex)
        {
            Log.Error($"error reaching master server [HTTP]: {ex.Message}");
            return null;
        }
        catch (JsonException ex)
        {
            Log.Error($"error reaching master server [JSON]: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Log.Error($"unexpected error while checking version: {ex.Message}");
            return null;
        }
    }

    #endregion

    #region overrides

    public int CompareTo(VersionInfo? other)
    {
        // Compares Major, Minor, Build and Revision in that order, stopping at the first
        // difference; any instance sorts above null.
        if (ReferenceEquals(this, other))
            return 0;
        if (other == null)
            return 1;

        var cMajor = Major.CompareTo(other.Major);
        if (cMajor != 0)
            return cMajor;
        var cMinor = Minor.CompareTo(other.Minor);
        if (cMinor != 0)
            return cMinor;
        var cBuild = Build.CompareTo(other.Build);
        if (cBuild != 0)
            return cBuild;
        var cRevision = Revision.CompareTo(other.Revision);
        if (cRevision != 0)
            return cRevision;

        return string.Compare(Suffix, other.Suffix, StringComparison.Ordinal);
    }

    public override string ToString() => VersionString;

    private static readonly string INVALID_VERSION = "0.0.0.0";
    /// <summary>
    /// Safe TryParse for VersionInfo that won't raise exceptions when throwExceptions is false
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="FormatException"></exception>
    public static VersionInfo Parse(string version, bool throwExceptions = true)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            if (throwExceptions)
                throw new ArgumentException("Version string cannot be null or empty.", nameof(version));
            return new(INVALID_VERSION, DEFAULT_URL);
        }

        var match = MyRegex().Match(version);
        if (!match.Success)
        {
            if (throwExceptions)
                throw new FormatException("Version string is not in the correct format");
            return new(INVALID_VERSION, DEFAULT_URL);
        }

        var url = DEFAULT_URL;
        if (match.Groups["Url"].Success)
            url = match.Groups["Url"].Value;

        return new VersionInfo(version, url);
    }

    #endregion
}
