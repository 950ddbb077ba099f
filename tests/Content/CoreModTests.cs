using System.Reflection;
using DORDEREN;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using RenderCore;
using Vortice.Vulkan;
using Xunit;

namespace Tests.Content;

using Glfw = Ellatix.GlfwApi.Glfw;

/// <summary>
/// The Core mod as the start loads it, behind its loading screen, from the Content folder copied next
/// to the tests; with no renderer, shaders are registered but not compiled and meshes read but not
/// uploaded. The mod library is process-wide, as tests/Terminal's loaded system is: the class runs
/// in the Start collection, alone.
/// </summary>
[Collection("Start")]
public class CoreModTests
{
    internal static readonly Lazy<bool> Loaded = new(() =>
    {
        // On a thread of its own: tests/Terminal makes a Program on a test thread, which is then the
        // main one, where loading would draw frames with no window.
        var load = new Thread(() =>
        {
            GameAudio.Initialize();
            ModLibrary.ReadManifest();
            ModLibrary.LoadMods();
            _ = new Loading();
            ModLibrary.LoadAssets();
        });
        load.Start();
        load.Join();
        return true;
    });

    [Fact]
    public void CoreModResolvesItsAssetsById()
    {
        _ = Loaded.Value;

        var shader = ModLibrary.Get<ShaderReference>("PlanetVert");
        Assert.Equal(VkShaderStageFlags.Vertex, shader!.Stage);
        Assert.True(File.Exists(shader.ModPath));

        var texture = ModLibrary.Get<TextureReference>("Navball");
        Assert.Equal((512, 256), (texture!.Width, texture.Height));
        Assert.Same(ModLibrary.Get<TextureReference>("EmptyWhite"), TextureReference.EmptyWhite);

        var mesh = ModLibrary.Get<MeshReference>("Sphere");
        Assert.Equal(1.0, mesh!.BoundingSphereRadius, 3);

        Assert.Null(ModLibrary.Get<ShaderReference>("NoSuchShader"));
    }

    /// <summary>
    /// A character named only by Id, as a vehicle's default save names its kitten, resolves to the
    /// character the mod registered.
    /// </summary>
    [Fact]
    public void CharacterNamedByIdResolvesToTheRegisteredOne()
    {
        _ = Loaded.Value;

        Assert.Same(ModLibrary.Get<CharacterReference>("HunterKitten"), new CharacterReference("HunterKitten").Get());
    }

    /// <summary>
    /// A shader compiled on the start's renderer lists each file it includes, however deep, by its
    /// mod path, resolved beside the file that includes it, as hot reload looks them up.
    /// </summary>
    [Fact]
    public void CompiledShaderListsItsIncludesByModPath() => WithRenderer(vulkan =>
    {
        var shader = ModLibrary.Get<ShaderReference>("DistantSphereFrag")!;
        DoLoad.Invoke(shader, null);

        Assert.NotNull(shader.Shader);
        Assert.Contains("Content/Core/Shaders/Common/Bindless.glsl", shader.IncludePaths);
        Assert.Contains("Content/Core/Shaders/Celestial/DistantSphere.glsl", shader.IncludePaths);
        Assert.True(shader.DependsOn("Content/Core/Shaders/Common/Lighting.glsl"));
        ((Device)vulkan.Device).DestroyShaderModule(shader.Shader!.Value);
    });

    /// <summary>
    /// The game's shader reloader over the runtime Content beside the tests: while [graphics]
    /// HotShaders is off a shader written on disk keeps its module; once it is on, the shader
    /// written again, then a file it includes saved as an editor does (a temporary file renamed
    /// over it), is compiled again within the next frames, and the renderer's rebuild that hands
    /// the new module to the pipelines is scheduled.
    /// </summary>
    [Fact]
    public void ChangedShaderIsRecompiledWhileHotShadersIsOn() => WithRenderer(vulkan =>
    {
        // Neither this shader nor its include is compiled by the test above, whose module is gone.
        var shader = ModLibrary.Get<ShaderReference>("DistantSphereVert")!;
        const string include = "Content/Core/Shaders/Common/Global.glsl";
        var source = File.ReadAllText(shader.ModPath);
        var included = File.ReadAllText(include);
        var rebuild = typeof(Program).GetField("_rendererRebuildScheduled", BindingFlags.NonPublic | BindingFlags.Static)!;
        var graphics = GameSettings.Current.Graphics;
        DoLoad.Invoke(shader, null);
        var reloader = new DORDEREN.AssetReloader.ShaderReloader();
        bool RecompiledWithin(object? before, int seconds)
        {
            rebuild.SetValue(null, false);
            return SpinWait.SpinUntil(() => { reloader.OnFrame(); return !Equals(shader.Shader, before); }, TimeSpan.FromSeconds(seconds));
        }

        try
        {
            graphics.HotShaders = false;
            reloader.OnFrame();
            var module = shader.Shader;
            File.AppendAllText(shader.ModPath, "\n// written while hot shaders is off\n");
            Assert.False(RecompiledWithin(module, 2));
            Assert.False((bool)rebuild.GetValue(null)!);

            graphics.HotShaders = true;
            reloader.OnFrame();
            File.AppendAllText(shader.ModPath, "\n// written while hot shaders is on\n");
            Assert.True(RecompiledWithin(module, 10));
            Assert.True((bool)rebuild.GetValue(null)!);

            module = shader.Shader;
            File.WriteAllText(include + ".tmp", included + "\n// saved through a temporary file\n");
            File.Move(include + ".tmp", include, overwrite: true);
            Assert.True(RecompiledWithin(module, 10));
        }
        finally
        {
            graphics.HotShaders = false;
            reloader.OnFrame();
            rebuild.SetValue(null, false);
            File.WriteAllText(shader.ModPath, source);
            File.WriteAllText(include, included);
            ((Device)vulkan.Device).DestroyShaderModule(shader.Shader!.Value);
        }
    });

    private static readonly MethodInfo DoLoad = typeof(ShaderReference).GetMethod("DoLoad", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Runs the body with the Core mod loaded and a renderer on a small window set as the game's, as
    /// the start makes them, so shaders compile as they do in the game.
    /// </summary>
    private static void WithRenderer(Action<Core.Renderer> body)
    {
        _ = Loaded.Value;
        var renderer = typeof(Program).GetField("_renderer", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True(Glfw.Init());
        Glfw.DefaultWindowHints();
        Glfw.WindowHint(GlfwWindowHint.ClientApi, GlfwConstants.NoApi);
        using var window = Glfw.CreateWindow(new GlfwWindow.CreateInfo { Title = "shaders", Size = new int2(64, 64) });
        var vulkan = new Core.Renderer(window, VkFormat.D32Sfloat, VkPresentModeKHR.Fifo, VkUtils.ApiVersion);
        ShaderModuleUtils.Init(VkUtils.ApiVersion, vulkan.RayQueriesSupported);
        renderer.SetValue(null, vulkan);
        try
        {
            body(vulkan);
        }
        finally
        {
            renderer.SetValue(null, null);
            vulkan.Dispose();
            Glfw.Terminate();
        }
    }

    /// <summary>
    /// A body's heightmap collection that names no loaded collection keeps no heightmaps; picking
    /// from it leaves the body without one instead of failing the system's load.
    /// </summary>
    [Fact]
    public void UnresolvedHeightmapCollectionPicksNoHeightmap()
    {
        var collection = new RandomHeightmapCollection("NoSuchHeightmaps").Populate();
        Assert.Null(collection.GetRandom("Moon"));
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
