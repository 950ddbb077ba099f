using DORDEREN;
using Vortice.Vulkan;
using Xunit;

namespace Tests.Content;

/// <summary>
/// The Core mod as the start loads it, behind its loading screen, from the Content folder copied next
/// to the tests; with no renderer, shaders are registered but not compiled and meshes read but not
/// uploaded. The mod library is process-wide, as tests/Terminal's loaded system is: the class runs
/// in the Start collection, alone.
/// </summary>
[Collection("Start")]
public class CoreModTests
{
    [Fact]
    public void CoreModResolvesItsAssetsById()
    {
        GameAudio.Initialize();
        ModLibrary.ReadManifest();
        ModLibrary.LoadMods();
        _ = new Loading();
        ModLibrary.LoadAssets();

        var shader = ModLibrary.Get<ShaderReference>("PlanetVert");
        Assert.Equal(VkShaderStageFlags.Vertex, shader!.Stage);
        Assert.True(File.Exists(shader.ModPath));

        var texture = ModLibrary.Get<TextureReference>("Navball");
        Assert.Equal((4, 4), (texture!.Width, texture.Height));
        Assert.Same(ModLibrary.Get<TextureReference>("EmptyWhite"), TextureReference.EmptyWhite);

        var mesh = ModLibrary.Get<MeshReference>("Sphere");
        Assert.Equal(1.0, mesh!.BoundingSphereRadius, 3);

        Assert.Null(ModLibrary.Get<ShaderReference>("NoSuchShader"));
    }

    [Fact]
    public void ManifestEnablesCoreAndAsksAboutNewMods()
    {
        var extra = Path.Combine("Content", "Extra");
        Directory.CreateDirectory(extra);
        File.WriteAllText(Path.Combine(extra, "mod.toml"), "name = \"Extra\"\n");
        try
        {
            ModLibrary.ReadManifest();
            var core = ModLibrary.Manifest.Mods.Single(entry => entry.Id == "Core");
            var added = ModLibrary.Manifest.Mods.Single(entry => entry.Id == "Extra");
            Assert.True(core is { Enabled: true, Core: true, New: false });
            Assert.True(added is { Enabled: false, Core: false, New: true });
        }
        finally
        {
            Directory.Delete(extra, true);
        }

        ModLibrary.ReadManifest();
        Assert.DoesNotContain(ModLibrary.Manifest.Mods, entry => entry.Id == "Extra");
    }
}
