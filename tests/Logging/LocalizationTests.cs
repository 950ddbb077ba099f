/*
 * Checks that LStrings.Create registers each string by id in LStrings.LStringInstances and formats
 * to its template. It then writes every registered string to a .resx file with ResXWriter and
 * reads the keys and values back with ResXReader.
 */
using Ellatix.Localization;
using Ellatix.Localization.ResX;
using Xunit;

namespace Tests.Logging;

public class LocalizationTests
{
    [Fact]
    public void EveryStringMadeGoesIntoALanguageFileThatReadsBackByName()
    {
        var greeting = LStrings.Create("TestGreeting", "Hello {NAME}");
        Assert.Equal("Hello {NAME}", greeting.Format());
        Assert.Same(greeting, LStrings.LStringInstances[LStringId.From("TestGreeting")]);

        // As the game writes a language template: a font entry, then each string with its
        // template as value and comment.
        var path = Path.Combine(Directory.CreateTempSubdirectory("resx").FullName, "fr-FR.resx");
        using (var writer = new ResXWriter(path))
        {
            writer.AddString("Font", string.Empty, null);
            foreach (var (_, data) in LStrings.LStringInstances)
                writer.AddString(data.Id.ToString(), data.Template, data.Template);
        }

        using var reader = new ResXReader(path);
        // Order sorts the keys, so the assertion holds whatever order the registry or the file
        // gave them in.
        Assert.Equal(["Font", "TestGreeting"], reader.Data.Keys.Order());
        Assert.Equal("Hello {NAME}", reader.Data["TestGreeting"].Value);
        Assert.Equal(string.Empty, reader.Data["Font"].Value);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
