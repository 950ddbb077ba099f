using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace DORDEREN;

/// <summary>
/// The build server's step that writes the build's change log: the commits of the working
/// folder's git repository after a revision, up to HEAD, as the Versions file of this build, which
/// VersionHistory reads. A commit's revision is its count on the first-parent line.
/// </summary>
public static class BuildInfo
{
    public static void GenerateBuildInfo(string inVersionsFolder, string inFromRevision)
    {
        var fromRevision = int.Parse(Git("rev-list", "--count", "--first-parent", inFromRevision));
        var commits = Git("log", "--first-parent", "--reverse", "--date=short", "--format=%ad%x1f%an%x1f%B%x1e", $"{inFromRevision}..HEAD")
            .Split('\x1e', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split('\x1f'))
            .Select((fields, index) => new CommitEntry
            {
                Revision = fromRevision + index + 1,
                Date = fields[0],
                Author = fields[1],
                Lines = [.. fields[2].Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)],
            }).ToList();

        var build = VersionInfo.Current.VersionString.TrimStart('v');
        var changeLog = new ChangeLog
        {
            Build = build,
            Date = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            FromRevision = fromRevision,
            ToRevision = fromRevision + commits.Count,
            Commits = commits,
        };
        Directory.CreateDirectory(inVersionsFolder);
        var path = Path.Combine(inVersionsFolder, build + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(changeLog, new JsonSerializerOptions { WriteIndented = true }));
        DefaultCategory.Log.Info($"wrote {path}: revisions {changeLog.FromRevision} to {changeLog.ToRevision}");
    }

    private static string Git(params string[] inArguments)
    {
        using var git = Process.Start(new ProcessStartInfo("git", inArguments) { RedirectStandardOutput = true })!;
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        if (git.ExitCode != 0)
            throw new InvalidOperationException($"git {string.Join(' ', inArguments)} failed with {git.ExitCode}");
        return output.Trim();
    }
}
