using System.Collections.Concurrent;
using System.Xml.Serialization;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Particles;
using Tomlet;
using Tomlet.Attributes;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

public class Mod : ILibraryData, IListable
{
    /// <summary>
    /// Bits are combined, so a mod can report several kinds loaded at once.
    /// </summary>
    [Flags]
    public enum LoadFlag : byte
    {
        LoadTextures = 1 << 0,
        LoadMeshes = 1 << 1,
        LoadShaders = 1 << 2
    }

    [TomlNonSerialized]
    public LoadFlag Loaded { get; private set; }

    [TomlNonSerialized]
    public KeyHash Hash { get; private set; }

    public string Id { get; set; } = string.Empty;

    [TomlField("name")]
    public string Name = string.Empty;

    [TomlNonSerialized]
    public string DirectoryPath { get; set; } = string.Empty;

    [TomlField("textureSizeCaps")]
    public ushort[] TextureSizeCaps = [];

    [TomlField("supportedShadowMaps")]
    public ushort[] SupportedShadowMaps = [];

    [TomlField("supportedThumbnailSizes")]
    public ushort[] SupportedThumbnailSizes = [];

    [TomlField("supportedCloudQuality")]
    public List<UshortOption> SupportedCloudQuality = [];

    [TomlField("supportedOceanSimQuality")]
    public List<UshortOption> SupportedOceanSimQuality = [];

    [TomlField("supportedExhaustQuality")]
    public List<UshortOption> SupportedExhaustQuality = [];

    [TomlField("supportedKittenFurQuality")]
    public List<UshortOption> SupportedKittenFurQuality = [];

    [TomlField("supportedShadowSlots")]
    public List<UshortOption> SupportedShadowSlots = [];

    [TomlField("simulationSpeeds")]
    public double[] SimulationSpeeds = [];

    [TomlField("planetMeshes")]
    string[] PlanetMeshCollections = [];

    [TomlField("planetRandomHeightmapCollections")]
    string[] PlanetRandomHeightmapCollections = [];

    [TomlField("systems")]
    public string[] SystemTemplates = [];

    [TomlField("assets")]
    string[] Assets = [];

    [TomlField("starBinaries")]
    string[] StarBinaries = [];

    [TomlField("fonts")]
    string[] Fonts = [];

    [TomlField("console"), TomlDoNotInlineObject]
    public ConsoleSettings Console = new();

    public bool Preload = false;

    public static readonly Mod Empty = new();

    public List<AssetBundle> AssetBundles = [];

    public bool IsReference() => false;

    public void OnDataLoad(Mod mod)
    {
        // Hash is computed once from Id. Changing Id afterwards leaves a stale hash.
        Hash = KeyHash.Make(Id.AsSpan());
    }

    /// <summary>
    /// Creates a mod from a manifest file with a user-specified mod id.
    /// </summary>
    /// <param name="id">Mod identifier, usually same as directory name</param>
    /// <param name="manifestPath">Path to manifest.toml</param>
    /// <returns>Mod</returns>
    public static Mod MakeUsing(string id, string manifestPath)
    {
        // Id is assigned before OnDataLoad because the hash is derived from it. DirectoryPath is
        // set last, from the manifest's own folder.
        var mod = TomletMain.To<Mod>(File.ReadAllText(manifestPath));
        mod.Id = id;
        mod.OnDataLoad(mod);
        // GetDirectoryName returns null for a root path. The empty fallback then makes every entry
        // resolve relative to the working directory.
        mod.DirectoryPath = Path.GetDirectoryName(manifestPath) ?? "";
        mod.DirectoryPath = Core.Files.Paths.Filepath.CorrectSeparators(mod.DirectoryPath);
        return mod;
    }

    public void Register(AssetBundle assetBundle) => AssetBundles.Add(assetBundle);

    public void RegisterTo<T>(SerializedCollection<T> collection) where T : Mod => collection.Register((T)this);

    /// <summary>
    /// An empty Id is invalid, which includes the shared Empty instance.
    /// </summary>
    public bool IsValid() => !string.IsNullOrEmpty(Id);

    public void LoadSystems()
    {
        foreach (var asset in SystemTemplates)
        {
            // When a default system is chosen, only the template whose manifest entry equals its
            // XmlName is loaded. Without a default, every template loads.
            if (SystemLibrary.Default != null && asset != SystemLibrary.Default.XmlName)
                continue;

            var location = Path.Combine(DirectoryPath, asset);
            if (XmlLoader.Load<SystemTemplate>(location, this) is not { } t)
                continue;

            Log.Debug($"loaded system '{t.Id}'");
            t.RegisterTo(SystemLibrary.Lookup);
        }
    }

    public void LoadAssetBundles()
    {
        foreach (var scene in Assets)
        {
            var location = Path.Combine(DirectoryPath, scene);
            if (XmlLoader.Load<AssetBundle>(location, this) is not { } t)
                continue;
            
            Register(t);
        }
    }

    /// <summary>
    /// This parses the same files as LoadAssetBundles but registers no bundle. It only prepares the
    /// editor tag definitions they contain.
    /// </summary>
    public void LoadEditorTagDefinitions()
    {
        foreach (var scene in Assets)
        {
            var location = Path.Combine(DirectoryPath, scene);
            if (XmlLoader.Load<AssetBundle>(location, this) is not { } t)
                continue;

            foreach (var asset in t.Assets)
            {
                if (asset is EditorTagDefinition tags)
                    tags.OnDataLoad(this);
            }
        }
    }

    public int GetStarCount()
    {
        var count = 0;

        foreach (var binary in StarBinaries)
        {
            Log.Info($"loading star binary '{binary}'");
            var location = Path.Combine(DirectoryPath, binary);
            if (!File.Exists(location))
            {
                Log.Error($"error star binary '{location}' not found");
                continue;
            }

            using var fs = File.OpenRead(location);
            using var reader = new BinaryReader(fs);
            // Only the leading Int32 count is read here. A missing file adds nothing to the total.
            var starCount = reader.ReadInt32();
            count += starCount;
        }

        return count;
    }

    public void LoadStarBinaries(InstancedStarTechnique starTechnique)
    {
        foreach (var binary in StarBinaries)
        {
            Log.Info($"loading star binary '{binary}'");
            var location = Path.Combine(DirectoryPath, binary);
            if (!File.Exists(location))
            {
                Log.Error($"error star binary '{location}' not found");
                continue;
            }

            using var fs = File.OpenRead(location);
            using var reader = new BinaryReader(fs);
            // File layout is an Int32 count, then 16 bytes per star: three floats of direction, a
            // magnitude byte and three RGB bytes. For example, 1000 stars take 4 + 16000 bytes.
            var starCount = reader.ReadInt32();
            Log.Debug($"loading {starCount} star binaries from '{location}'");
            for (var i = 0; i < starCount; i++)
            {
                var direction = new float3(reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle());
                // Only the direction matters, so a stored vector of any length gives the same
                // position.
                direction = float3.Normalize(direction);
                var magnitude = reader.ReadByte();
                // The file holds no alpha, so every star is fully opaque.
                var color = new byte4(reader.ReadByte(),
                    reader.ReadByte(), reader.ReadByte(), 255);
                // The file holds no size, so every star is drawn at the same size.
                var starSize = 19.5f;
                starTechnique.AddInstance(Program.MainViewport, direction, magnitude,
                    color, starSize);
            }
        }
    }

    public void LoadFonts()
    {
        foreach (var font in Fonts)
        {
            var filepath = Path.Combine(DirectoryPath, font);
            if (!File.Exists(filepath))
            {
                Log.Error($"error font '{filepath}' not found");
                continue;
            }

            FontManager.RegisterFont(filepath);
        }
    }

    public void LoadSettings()
    {
        foreach (var shadowMapSetting in SupportedShadowMaps)
            GameSettings.RegisterShadowMapSetting(shadowMapSetting);

        foreach (var textureCap in TextureSizeCaps)
            GameSettings.RegisterTextureCapSetting(textureCap);

        foreach (var thumbnailSize in SupportedThumbnailSizes)
            GameSettings.RegisterThumbnailSizeSetting(thumbnailSize);

        foreach (var speed in SimulationSpeeds)
            Universe.RegisterSimulationSpeed(speed);
    }

    public void LoadPlanetMeshes()
    {
        foreach (var c in PlanetMeshCollections)
        {
            var location = Path.Combine(DirectoryPath, c);
            if (XmlLoader.Load<PlanetMeshCollection>(location, this) is not { } collection)
            {
                continue;
            }

            Log.Debug($"loaded planet mesh collection '{collection.Id}'");
            collection.OnDataLoad(this);
            collection.RegisterTo(PlanetMeshLibrary.Lookup);
        }
    }

    public void LoadPlanetRandomHeightmaps()
    {
        foreach (var c in PlanetRandomHeightmapCollections)
        {
            var location = Path.Combine(DirectoryPath, c);
            if (XmlLoader.Load<RandomHeightmapCollection>(location, this) is not { } collection)
            {
                continue;
            }

            Log.Debug($"loaded planet heightmap collection '{collection.Id}'");
            collection.RegisterTo(PlanetRandomHeightmapLibrary.Lookup);
        }
    }

    public string GetPath(string localPath) =>
        Core.Files.Paths.Filepath.CorrectSeparators(Path.Combine(DirectoryPath, localPath));

    public void ToConsole() => Log.Debug($"mod '{Id}'");
    public TableString.Row ToRow() => TableString.Row.Create(Id, Name);
    public void PrepareSystems()
    {
        foreach (var asset in SystemTemplates)
        {
            var location = Path.Combine(DirectoryPath, asset);
            if (XmlLoader.Load<SystemInfo>(location, this) is not { } t)
            {
                continue;
            }

            // The raw manifest entry is kept, not the combined path, so LoadSystems can match it
            // against the entry string.
            t.XmlName = asset;
            Log.Debug($"found system '{t.Id}'");
            SelectSystem.Register(t);
        }
    }
}

/// <summary>
/// Represents any file. Subclasses represent different kinds, such
/// as images and asset bundles. Depending on kind, the computed size
/// and last-modified dates may differ. E.g.: image size is uncompressed
/// bitmap size with mipmaps, and asset bundle is as-is size.
/// </summary>
public class FileReference : SerializedId, ILoader, IKeyed
{
    public FileReference()
    {
    }

    /// <summary>
    ///     The path to the file referenced, relative to its <see cref="Mod" /> AssetDirectory. 
    /// </summary>
    [XmlAttribute("Path")]
    public string LocalPath = string.Empty;

    [XmlIgnore] public int LookupIndex { get; set; } = 0;
    [XmlIgnore] private bool _isReference = false;

    [XmlIgnore] public long Size = 0;

    public virtual long GetSize()
    {
        var fileInfo = new FileInfo(ModPath);
        if (fileInfo.Exists)
        {
            // Size is refreshed only when the file exists. A missing file returns 0 and leaves the
            // previous Size untouched.
            Size = fileInfo.Length;
            return Size;
        }
        return 0;
    }

    /// <summary>
    /// This throws when the reference has no owning mod, so it must not be read before the mod is
    /// assigned.
    /// </summary>
    public string ModPath => Mod?.GetPath(LocalPath) ??
        throw new NullReferenceException($"Mod is null for '{LocalPath}'");

    /// <summary>
    /// Path.Combine discards the prefix when ModPath is rooted.
    /// </summary>
    public string ContentPath => Path.Combine("Content", ModPath);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // Files that cannot be referenced take their resolved path as Id, so the same file in the
        // same mod always gets the same key.
        if (!IsReferenceable)
        {
            Id = ModPath;
            SetHash();
        }

        // A preloading mod returns before reference detection and lazy-loader registration, so
        // _isReference stays false.
        if (mod.Preload)
            return;

        // An empty path marks an entry that names a file defined elsewhere. Get later resolves it
        // by Id.
        _isReference = string.IsNullOrEmpty(LocalPath);
        if (_isReference)
        {
            // since we don't have a path, we're a reference
            return;
        }

        // lazy load
        ModLibrary.RegisterLoader(this);
    }

    public override bool IsReference() => _isReference;

    public override SerializedId Populate()
    {
        throw new NotImplementedException();
    }

    public void Load()
    {
        // make sure only we do this
        // note that files may also come from unpack files...
        if (!ModLibrary.Register(this))
        {
            // Another instance already holds this key. This one becomes a reference, so Get
            // returns the registered instance instead.
            _isReference = true;
            return;
        }

        // The pop sits in finally, so the loading task stack stays balanced even when DoLoad
        // fails.
        Loading.Task(LocalPath);
        try
        {
            DoLoad();
        }
        catch (FileNotFoundException)
        {
            Log.Error($"mod file '{Id}' [mod: {Mod?.Id ?? "??"}] not found at '{ModPath}'");
        }
        catch (DirectoryNotFoundException)
        {
            Log.Error($"directory '{Id}' [mod: {Mod?.Id ?? "??"}] not found at '{ModPath}'");
        }
        catch (UnauthorizedAccessException)
        {
            Log.Error($"access denied to file '{Id}' [mod: {Mod?.Id ?? "??"}] at '{ModPath}'");
        }
        catch (Exception x)
        {
            Log.Error(x);
        }
        finally
        {
            Loading.PopTask(LocalPath);
        }
    }

    public T Get<T>() where T : FileReference, IKeyed => _isReference ? ModLibrary.Get<T>(Id) : (T)this;
    public virtual FileReference Get() => IsReference() ? ModLibrary.Get<ShaderReference>(Id) : this;

    /// <summary>
    ///     This is where stuff happens. Must be sub-classed.
    /// </summary>
    internal virtual void DoLoad() { }

    public virtual bool IsLoaded()
    {
        return false;
    }

    public override TableString.Row ToRow() =>
        TableString.Row.Create("file", GetRealId(), ModPath);
}

/// <summary>
/// The element name chooses the concrete type added to Rects. Each type must be assignable to
/// GaugeRectReference, and child order is kept.
/// </summary>
public class GaugeShaderReference : ShaderReference
{
    // support (child) element kind here...
    [XmlElement(ElementName = "Digit", Type = typeof(GaugeDigitReference))]
    [XmlElement(ElementName = "Label", Type = typeof(GaugeLabelReference))]
    [XmlElement(ElementName = "Button", Type = typeof(GaugeButtonReference))]
    [XmlElement(ElementName = "Box", Type = typeof(GaugeBoxReference))]
    [XmlElement(ElementName = "Rect", Type = typeof(GaugeRectReference))]
    public List<GaugeRectReference> Rects = [];
}

/// <summary>
/// Everything the loaded mods define, by Id. An asset goes to the collection of the type it
/// registers as, so a shader file is both in <see cref="AllFiles"/> and <see cref="AllShaders"/>.
/// </summary>
public static class ModLibrary
{
    public static readonly SerializedCollection<Mod> Lookup = new("mods");

    public static ModManifest Manifest { get; set; } = new();

    /// <summary>
    /// Console commands of the loaded mods, run once a game is loaded.
    /// </summary>
    public static readonly List<string> OnLoad = [];

    public static string LocalManifestPath => Path.Combine(Constants.DocumentsFolderPath, "manifest.toml");
    public static string LocalModsFolderPath => Path.Combine(Constants.DocumentsFolderPath, "mods");

    public static string GetAppPath(string path) => Path.Combine(AppContext.BaseDirectory, path);

    public static SerializedCollection<FileReference> AllFiles => Registry<FileReference>.Items;
    public static SerializedCollection<ShaderReference> AllShaders => Registry<ShaderReference>.Items;
    public static SerializedCollection<MeshReference> AllMeshes => Registry<MeshReference>.Items;
    public static SerializedCollection<ParticleMeshReference> AllParticleMeshes => Registry<ParticleMeshReference>.Items;
    public static SerializedCollection<Gltf2Reference> AllGltfs => Registry<Gltf2Reference>.Items;
    public static SerializedCollection<PartTemplate> AllParts => Registry<PartTemplate>.Items;
    public static SerializedCollection<PartGameDataReference> AllPartGameDataReferences => Registry<PartGameDataReference>.Items;
    public static SerializedCollection<StaticObjectTemplate> AllStaticObjects => Registry<StaticObjectTemplate>.Items;
    public static SerializedCollection<StaticObjectGameDataReference> AllStaticObjectGameData => Registry<StaticObjectGameDataReference>.Items;
    public static SerializedCollection<ClutterObjectGameDataReference> AllClutterObjectGameData => Registry<ClutterObjectGameDataReference>.Items;
    public static SerializedCollection<AstronomicalTemplate> TemplateLookup => Registry<AstronomicalTemplate>.Items;
    public static SerializedCollection<SituationTemplate> AllSituations => Registry<SituationTemplate>.Items;
    public static SerializedCollection<SubstanceTemplate> AllSubstances => Registry<SubstanceTemplate>.Items;
    public static SerializedCollection<ReactionTemplate> AllReactions => Registry<ReactionTemplate>.Items;
    public static SerializedCollection<GrainGeometryTemplate> AllGrainGeometries => Registry<GrainGeometryTemplate>.Items;
    public static SerializedCollection<ExplosionReference> AllExplosions => Registry<ExplosionReference>.Items;
    public static SerializedCollection<ParticleEmitterReference> AllParticleEmitters => Registry<ParticleEmitterReference>.Items;
    public static SerializedCollection<DistantGlintReference> AllDistantGlints => Registry<DistantGlintReference>.Items;
    public static SerializedCollection<EditorTagDefinition> AllEditorTagDefinitions => Registry<EditorTagDefinition>.Items;
    public static SerializedCollection<MusicPlayList> AllMusicPlaylists => Registry<MusicPlayList>.Items;
    public static SerializedCollection<CharacterReference> AllCharacters => Registry<CharacterReference>.Items;
    public static SerializedCollection<CharacterCoreReference> AllCharacterCores => Registry<CharacterCoreReference>.Items;
    public static SerializedCollection<CharacterFurReference> AllCharacterFurs => Registry<CharacterFurReference>.Items;
    public static SerializedCollection<CharacterExpressionsReference> AllCharacterExpressions => Registry<CharacterExpressionsReference>.Items;
    public static SerializedCollection<CharacterMMUAnimationsReference> AllCharacterMMUAnimations => Registry<CharacterMMUAnimationsReference>.Items;
    public static SerializedCollection<CharacterGroundAnimationsReference> AllCharacterGroundAnimations => Registry<CharacterGroundAnimationsReference>.Items;
    public static SerializedCollection<CharacterAnimationMasksReference> AllCharacterAnimationMasks => Registry<CharacterAnimationMasksReference>.Items;
    public static SerializedCollection<CharacterTexturesReference> AllCharacterTextures => Registry<CharacterTexturesReference>.Items;
    public static SerializedCollection<CharacterAttachmentReference> AllCharacterAttachments => Registry<CharacterAttachmentReference>.Items;

    /// <summary>
    /// Finders of every collection made so far, by the type they hold.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Func<KeyHash, object?>> Finders = new();

    /// <summary>
    /// Files waiting to be read, and textures waiting for the GPU, in the order they were met.
    /// </summary>
    private static readonly ConcurrentQueue<ILoader> Loaders = new();
    private static readonly ConcurrentQueue<IBinder> Binders = new();

    private static class Registry<T> where T : ILibraryData
    {
        public static readonly SerializedCollection<T> Items = new(typeof(T).Name);

        static Registry() => Finders[typeof(T)] = hash => Items.Find(hash);
    }

    /// <summary>
    /// Returns false when the Id is empty or another asset of the same type holds it already.
    /// </summary>
    public static bool Register<T>(T item) where T : ILibraryData => Registry<T>.Items.Register(item);

    public static void RegisterLoader(ILoader loader) => Loaders.Enqueue(loader);

    public static void RegisterBinder(IBinder binder) => Binders.Enqueue(binder);

    /// <summary>
    /// Looks in the collection of T first, then in the others for an asset that is a T (a texture
    /// is registered as a file). Returns null for an unknown id.
    /// </summary>
    public static T? Get<T>(string id) where T : class
    {
        TryGet<T>(id, out var item);
        return item;
    }

    /// <summary>
    /// Reads the local manifest, drops the mods no longer found and adds the ones found in Content
    /// and in the mods folder: Core enabled, any other disabled and new until it is confirmed.
    /// </summary>
    public static void ReadManifest()
    {
        if (File.Exists(LocalManifestPath))
            Manifest = TomletMain.To<ModManifest>(File.ReadAllText(LocalManifestPath));

        Manifest.Mods.RemoveAll(entry => !entry.Exists());
        foreach (var folder in new[] { "Content", LocalModsFolderPath }.Where(Directory.Exists))
        {
            foreach (var directory in Directory.GetDirectories(folder))
            {
                var id = Path.GetFileName(directory);
                if (File.Exists(Path.Combine(directory, "mod.toml")) && !Manifest.Mods.Exists(entry => entry.Id == id))
                    Manifest.Mods.Add(id == "Core" ? new ModEntry { Id = id } : new ModEntry(id, Manifest.Mods.Count));
            }
        }

        for (var i = 0; i < Manifest.Mods.Count; i++)
        {
            Manifest.Mods[i].Core = Manifest.Mods[i].Id == "Core";
            Manifest.Mods[i].State = Manifest.Mods[i].Enabled;
            Manifest.Mods[i].Index = i;
        }
    }

    /// <summary>
    /// Asks about each new mod until every popup is answered, then saves the manifest.
    /// </summary>
    public static void ConfirmNewMods()
    {
        var confirm = new ConfirmMods();
        while (confirm.Show)
            confirm.OnFrame();

        Manifest.Save();
    }

    /// <summary>
    /// Makes every enabled mod in manifest order, from Content first, then from the mods folder,
    /// and gathers the console commands each runs once a game is loaded.
    /// </summary>
    public static void LoadMods()
    {
        foreach (var entry in Manifest.Mods)
        {
            if (!entry.Enabled)
                continue;

            var manifestPath = Path.Combine("Content", entry.Id, "mod.toml");
            if (!File.Exists(manifestPath))
                manifestPath = Path.Combine(LocalModsFolderPath, entry.Id, "mod.toml");

            var mod = Mod.MakeUsing(entry.Id, manifestPath);
            mod.RegisterTo(Lookup);
            OnLoad.AddRange(mod.Console.OnLoad);
        }
    }

    /// <summary>
    /// What the start screens need of each mod: its settings, fonts, the systems it offers, its
    /// planet meshes and heightmaps.
    /// </summary>
    public static void PrepareMods()
    {
        foreach (var mod in Lookup.GetList())
        {
            mod.LoadSettings();
            mod.LoadFonts();
            mod.PrepareSystems();
            mod.LoadPlanetMeshes();
            mod.LoadPlanetRandomHeightmaps();
        }

        Universe.OnDataLoaded();
    }

    /// <summary>
    /// Reads the editor tag definitions of every mod, then every mod's asset bundles and prepares
    /// their assets, reads the files in the order they were met, resolves the parts' consumer
    /// feeds, then takes the blank textures from the mods.
    /// </summary>
    public static void LoadAssets()
    {
        // The editor's tags first, so the parts' tags below find their definitions.
        foreach (var mod in Lookup.GetList())
            mod.LoadEditorTagDefinitions();
        VehicleEditor.MarkEditorTagDefinitionsLoaded();

        foreach (var mod in Lookup.GetList())
        {
            mod.LoadAssetBundles();
            foreach (var asset in mod.AssetBundles.SelectMany(bundle => bundle.Assets))
            {
                asset.OnDataLoad(mod);
                if (asset is AstronomicalTemplate template)
                    Register(template);
            }
        }

        while (Loaders.TryDequeue(out var loader))
            loader.Load();

        // Every part and sub-part template is registered now, so the rocket cores' feeds resolve.
        foreach (var part in AllParts.GetList())
            part.ResolveConsumerFeedPoints();

        TextureReference.EmptyWhite = Get<TextureReference>("EmptyWhite")!;
        TextureReference.EmptyBlack = Get<TextureReference>("EmptyBlack")!;
        TextureReference.EmptyNormal = Get<TextureReference>("EmptyNormal")!;
        TextureReference.EmptyCubemap = Get<TextureReference>("EmptyCubemap")!;
        TextureReference.EmptyNormalCubemap = Get<TextureReference>("EmptyNormalCubemap")!;
    }

    /// <summary>
    /// Uploads the textures read, then fills the shared buffers of the interleaved meshes.
    /// </summary>
    public static void BindAssets(Core.Renderer renderer)
    {
        using (var stagingPool = renderer.Allocator.CreateStagingPool(renderer.Graphics, 1))
        {
            while (Binders.TryDequeue(out var binder))
                binder.Bind(renderer, stagingPool);
        }

        foreach (var mesh in AllMeshes.GetList())
            mesh.DeviceMeshInterleaved?.Bind();
    }

    /// <summary>
    /// The chosen system (every system when none is chosen) and the stars of every mod.
    /// </summary>
    public static void LoadSystems(InstancedStarTechnique starTechnique)
    {
        foreach (var mod in Lookup.GetList())
        {
            mod.LoadSystems();
            mod.LoadStarBinaries(starTechnique);
        }
    }

    public static bool TryGet<T>(string id, out T? item) where T : class
    {
        var hash = KeyHash.Make(id);
        if (Finders.TryGetValue(typeof(T), out var own) && own(hash) is T found)
        {
            item = found;
            return true;
        }

        foreach (var (type, find) in Finders)
        {
            if (type != typeof(T) && find(hash) is T other)
            {
                item = other;
                return true;
            }
        }

        item = null;
        return false;
    }
}
