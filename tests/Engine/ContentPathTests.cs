/*
 * Checks that content paths resolve against the repository root and the program folder, always
 * with forward slashes, and that asking for a project folder absent from disk throws
 * DirectoryNotFoundException.
 */
using System.IO;
using Core.Files;
using Core.Files.Paths;
using Xunit;

namespace Tests.Engine;

using Content = Core.Files.Paths.Content;

public class ContentPathTests
{
    [Fact]
    public void RootIsTheFolderAboveTheOneHoldingBin()
    {
        // The tests run from tests/bin/...; the root is the repository that holds tests/.
        Assert.True(File.Exists(Filepath.RootDir.Value + "/tests/Tests.csproj"));
        Assert.DoesNotContain('\\', Filepath.RootDir.Value);
    }

    [Fact]
    public void ProjectFolderThatIsAbsentThrows()
    {
        // ToCustomString turns the enum name's underscores into dots; the next line expects that
        // project's folder to be absent from the checkout.
        Assert.Equal("Planet.Render.Core", Project.Planet_Render_Core.ToCustomString());
        Assert.Throws<DirectoryNotFoundException>(() => Content.GetProjectDir(Project.Planet_Render_Core));
        Assert.Throws<DirectoryNotFoundException>(() => Content.GetFileInProject(Project.Planet_Sandbox, "Content/a.xml"));
    }

    [Fact]
    public void RuntimePathsLieUnderTheProgramFolderWhateverTheSeparators()
    {
        string runtime = Content.GetPathInRuntime("Content\\Core\\Shaders\\a.vert");

        Assert.EndsWith("/Content/Core/Shaders/a.vert", runtime);
        Assert.DoesNotContain('\\', runtime);
        Assert.True(runtime.IsRuntimePath());
        // The backslashed form is recognised too, so IsRuntimePath does not depend on the
        // separator used.
        Assert.True(runtime.Replace('/', '\\').IsRuntimePath());
        Assert.False(Filepath.RootDir.Value.IsRuntimePath());
    }
}
