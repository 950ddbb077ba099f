/*
 * Describes assets loaded from mod data: shaders, meshes, PBR materials, cubemaps, and textures
 * that carry extra parameters. Each reference is first given its mod through OnDataLoad, which
 * also passes the mod down to any child references. An entry with no content of its own is a
 * reference: Get looks it up in ModLibrary by Id, and otherwise returns the instance itself.
 * DoLoad does the heavy work, such as compiling a shader or reading a GLTF file. Shader compiles
 * record every include through a shared ShaderCompilerResolve hook, so DependsOn can report which
 * shaders use a given file. A cubemap collects six face textures and copies each face's mip chain
 * into one layer of a cube image.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Hashing;
using System.Numerics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Ellatix;
using Ellatix.GltfApi;
using Ellatix.KtxApi;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.Strings.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using JetBrains.Annotations;
using DORDEREN.AssetReloader;
using DORDEREN.Rendering;
using RenderCore;
using RenderCore.Shaders;
using Tomlet.Attributes;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

public class ShaderReference : FileReference, IKeyed, IComboable
{
    /// <summary>
    /// Looks up filePath in IncludePaths, ignoring case, so the answer only covers includes
    /// recorded by the last compile that returned.
    /// </summary>
    public bool DependsOn(string filePath) => IncludePaths.Contains(filePath);
    
    [XmlIgnore]
    public VkShaderModule? Shader { get; private set; }

    [XmlIgnore]
    public VkShaderStageFlags Stage;

    public HashSet<string> IncludePaths = new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Filled by OnIncludeResolved while a compile runs. It is copied into IncludePaths only after
    /// FromFile returns, so a compile that throws leaves IncludePaths as it was.
    /// </summary>
    public HashSet<string> TempIncludePaths = new(StringComparer.OrdinalIgnoreCase);

    [ThreadStatic] private static CompileOptions? _options;
    
    /// <summary>
    /// While the thread-static field is null, each read builds new options from
    /// ShaderCompilerResolve with the include callback attached.
    /// </summary>
    private static CompileOptions Options
        => _options ?? ShaderCompilerResolve.GetCompileOptionsWithIncludeCallback();
    
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        // Preload mods stop after the base load, so Stage is not derived for them.
        if (mod.Preload)
        {
            return;
        }

        // A reference entry points at another shader by Id and has no file of its own, so there is
        // no extension to read a stage from.
        if (!IsReference())
        {
            Stage = ShaderModuleUtils.ShaderStageFromFileExtension(LocalPath);
        }
    }

    public override ShaderReference Get() => IsReference() ? ModLibrary.Get<ShaderReference>(Id) : this;

    /// <summary>
    /// Resolves a reference first. Throws if the target has no module yet, either because it was
    /// never compiled or because the compile returned null.
    /// </summary>
    public static implicit operator VkShaderModule(ShaderReference shader)
        => shader.Get<ShaderReference>().Shader ?? throw new NullReferenceException();

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(["shader", GetRealId(), ModPath,
            EnumCollections.ShaderStages.GetName(Stage), ((ByteSize)Size).AllocateNearestString()]);
    }

    /// <summary>
    /// Compiles with caller-supplied options and hands the module to the caller without storing it
    /// in Shader. It still overwrites Stage and IncludePaths, the same as a normal compile.
    /// </summary>
    public VkShaderModule? CompileVariantWithCustomOptions(CompileOptions options)
    {
        var device = ((IGlobalRenderSystem)Program.Instance).DeviceContext.Device;
        // Attaches the include resolver to the caller's options, so includes resolve the same way
        // as with the default Options.
        ShaderCompilerResolve.SetIncludeCallback(options);
        
        try
        {
            TempIncludePaths.Clear();
            // The hook is shared, so it is set just before the compile and cleared in finally.
            // That way it never keeps pointing at this instance after the call, even when FromFile
            // throws.
            ShaderCompilerResolve.OnIncludeResolved = OnIncludeResolved;
            var newShader = ShaderModuleUtils.FromFile(device, ModPath, out Stage, options);
            IncludePaths.Clear();
            IncludePaths.UnionWith(TempIncludePaths);
            return newShader;
        }
        finally
        {
            ShaderCompilerResolve.OnIncludeResolved = null;
        }
    }

    private VkShaderModule? Compile()
    {
        // Every failed precondition is reported as a NullReferenceException, including a missing
        // file.
        if (Mod == null)
            throw new NullReferenceException($"Mod is null for shader {ModPath}");

        if (string.IsNullOrEmpty(LocalPath))
            throw new NullReferenceException($"LocalPath is null or empty for shader in '{Mod}'");

        if (!File.Exists(ModPath))
            throw new NullReferenceException($"Shader file does not exist in '{ModPath}'");

        var renderer = Program.GetRenderer();
        if (renderer == null)
            throw new NullReferenceException($"Renderer is null compiling shader '{ModPath}'");

        try
        {
            TempIncludePaths.Clear();
            ShaderCompilerResolve.OnIncludeResolved = OnIncludeResolved;

            var module = ShaderModuleUtils.FromFile((Device)renderer.Device,
                ModPath, out Stage, Options);
            
            IncludePaths.Clear();
            IncludePaths.UnionWith(TempIncludePaths);

            return module;
        }
        finally
        {
            ShaderCompilerResolve.OnIncludeResolved = null;
        }
    }

    /// <summary>
    /// Turns each include, written relative to the file that includes it, into a full path, then
    /// into a mod path with corrected separators, so it matches the form DependsOn looks up. A path
    /// that fails to resolve is logged and left out, and the compile goes on.
    /// </summary>
    private void OnIncludeResolved(ReadOnlySpan<byte> sourcePath, ReadOnlySpan<byte> includePath)
    {
        // Clean up the include path
        var includePathString = includePath.ToString16();
        
        try
        {
            // For a source at mods/a/shaders/lit.frag and an include of ../common/light.glsl, the
            // directory mods/a/shaders is combined with the include and GetFullPath collapses the
            // "..". A source with no directory gives null here, so Path.Combine throws and the
            // catch below handles it.
            includePathString = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourcePath.ToString16())!, includePathString));
            includePathString = Core.Files.Paths.Filepath.CorrectSeparators(ShaderReloader.GetModPath(includePathString));
            TempIncludePaths.Add(includePathString);
        }
        catch (Exception exception)
        {
            // If the mod-path step failed, the logged path is the full path from the first step
            // rather than the raw include.
            Log.Error($"Error resolving include path '{includePathString}' for shader '{ModPath}' - {exception}");
        }
    }

    /// <summary>
    /// Registers before compiling. If Compile throws, the old module is neither replaced nor
    /// destroyed; after a compile that returns a module, the previous module is destroyed.
    /// </summary>
    internal override void DoLoad()
    {
        // For a reference entry this registers the resolved target, not the entry itself.
        ModLibrary.Register(Get());

        var backupShader = Shader;
        var newShader = Compile();
        
        if (newShader != null)
        {
            Shader = newShader;
        }
        
        // The old module is destroyed only once a new one has taken its place, so Shader never
        // points at a destroyed module.
        if (newShader != null && backupShader != null)
        {
            Program.GetRenderer().Device.DestroyShaderModule(backupShader.Value);
        }
    }
    
    /// <summary>
    /// Key and name are both the Id, and the shader always reports itself as enabled.
    /// </summary>
    public string GetKey() => Id;
    public string GetName() => Id;
    public bool IsEnabled => true;
}

/// <summary>
/// Loads a GLTF file into a MeshReference that shares this entry's Id, copying the Simple and
/// Interleaved settings onto it.
/// </summary>
public class MeshFileReference : FileReference, IKeyed
{
    [XmlAttribute("HostOnly")]
    public bool HostOnly = false;
    
    [XmlElement("Simple")]
    public bool Simple = true;

    [XmlElement("Interleaved")]
    public bool Interleaved = false;

    [XmlIgnore]
    public MeshReference? Mesh;

    public override MeshFileReference Get() => IsReference() ? ModLibrary.Get<MeshFileReference>(Id) : this;

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(["mesh", GetRealId(), ModPath,
            ((ByteSize)Size).AllocateNearestString()]);
    }

    internal override void DoLoad()
    {
        if (Mod == null)
            throw new NullReferenceException($"Mod is null for mesh {ModPath}");

        if (string.IsNullOrEmpty(LocalPath))
            throw new NullReferenceException($"LocalPath is null or empty for mesh in '{Mod}'");

        // The loader is disposed when DoLoad returns, after Load has read from it.
        using var gltf = new GltfLoader(ModPath);
        var mesh = new MeshReference();
        mesh.Id = Id;
        mesh.Interleaved = Interleaved;
        mesh.Simple = Simple;
        // OnDataLoad runs before Register because registration uses the mesh's Hash.
        mesh.OnDataLoad(Mod);

        // If registration fails and AllMeshes has no mesh with this hash, the method returns and
        // Mesh stays unset. If a mesh with that hash does exist, loading goes on.
        if (!ModLibrary.Register(mesh))
        {
            if (ModLibrary.AllMeshes.Find(mesh.Hash) == null)
            {
                return;
            }
        }
        
        // Loads mesh index 0 of the file; the third argument is the inverse of HostOnly.
        mesh.Load(gltf, 0, !HostOnly);
        Mesh = mesh;
    }
}

public class PbrMaterialReference : SerializedId, IKeyed
{
    [XmlElement("Diffuse")]
    public TextureReference? DiffuseReference;

    [XmlElement("Normal")]
    public TexturePowerReference? NormalReference;

    [XmlElement("AoRoughMetal")]
    public TextureReference? PBRMap;

    [XmlElement("Emissive")]
    public TextureReference? EmissiveMap;

    [XmlElement("ThinFilm")]
    public TextureReference? ThinFilmMap;

    [XmlElement("Alpha")]
    public TextureReference? AlphaMap;

    [XmlIgnore]
    public int LookupIndex { get; set; }

    protected bool _isReference;


    /// <summary>
    /// A reference returns the library entry with the same Id. Otherwise this instance is cast to
    /// T, which throws InvalidCastException if it is not a T.
    /// </summary>
    public T Get<T>() where T : PbrMaterialReference, IKeyed
    {
        if (_isReference)
        {
            return ModLibrary.Get<T>(Id);
        }
        
        return (T)this;
    }

    public virtual PbrMaterialReference Get() => Get<PbrMaterialReference>();

    public override TableString.Row ToRow()
        => TableString.Row.Create(["material", nameof(PbrMaterialReference), Id]);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        if (!IsReferenceable)
        {
            // An anonymous material gets an Id of "Anon_" plus its hash code, and SetHash runs
            // after the Id changes.
            Id = $"Anon_{GetHashCode()}";
            SetHash();
        }

        // Only the diffuse, normal and AO/rough/metal maps decide this. A material with only
        // emissive, thin-film or alpha maps counts as a reference. Child maps are loaded in every
        // case.
        _isReference = DiffuseReference == null && NormalReference == null && PBRMap == null;
        DiffuseReference?.OnDataLoad(mod);
        NormalReference?.OnDataLoad(mod);
        PBRMap?.OnDataLoad(mod);
        EmissiveMap?.OnDataLoad(mod);
        ThinFilmMap?.OnDataLoad(mod);
        AlphaMap?.OnDataLoad(mod);

        // If Register refuses this material, it falls back to being a reference, so Get returns
        // the registered entry with the same Id.
        if (!_isReference && !ModLibrary.Register(this))
        {
            _isReference = true;
        }
    }
    
    public virtual bool IsValid() => DiffuseReference != null || NormalReference != null || PBRMap != null;

    public override bool IsReference() => _isReference;
}

public class CubemapTextureReference : TextureReference
{
    public enum CubemapFace
    {
        PosX,
        NegX,
        PosY,
        NegY,
        PosZ,
        NegZ
    }

    [XmlElement("PosX")]
    public TextureReference? PosX;

    [XmlElement("NegX")]
    public TextureReference? NegX;

    [XmlElement("PosY")]
    public TextureReference? PosY;

    [XmlElement("NegY")]
    public TextureReference? NegY;

    [XmlElement("PosZ")]
    public TextureReference? PosZ;

    [XmlElement("NegZ")]
    public TextureReference? NegZ;

    /// <summary>
    /// Indexed by CubemapFace, from PosX at 0 to NegZ at 5. This matches Vulkan's cube layer order
    /// +X, -X, +Y, -Y, +Z, -Z, which Bind uses as the destination layer.
    /// </summary>
    TextureReference[] _textures = new TextureReference[6];

    TextureAsset[] _assets = new TextureAsset[6];

    TextureManifest[] _manifests = new TextureManifest[6];

    [XmlIgnore]
    int[] _bindlessHandles = new int[6];
    
    [XmlIgnore]
    bool _isBound = false;

    [XmlIgnore]
    bool _addToImgui = false;

    public TextureReference GetCubemapFace(CubemapFace face) => _textures[(int)face];

    public override void Bind(Core.Renderer renderer, StagingPool stagingPool)
    {
        // References bind through their target, and _isBound keeps the cube image from being
        // allocated and filled twice.
        if (IsReference() || _isBound)
        {
            return;
        }

        foreach (var asset in _textures)
        {
            // The array starts as six nulls and is filled in OnDataLoad, so calling Bind before
            // data load throws here.
            if (asset == null)
                throw new NullReferenceException($"Cubemap asset is null in cubemap '{Id}'");

            // Each face must be bound before copying, because the loop below reads its Texture
            // image.
            asset.Bind(renderer, stagingPool);
        }

        _isBound = true;
        // The cube takes its format and mip count from face 0 and its size from this reference.
        // Each copy uses its own face's dimensions and mip count.
        var baseTexAsset = _textures[0];// Using first texture as a base

        // Allocate texture and use flags to state it's a cubemap
        Texture = new RenderCore.SimpleVkTexture("ModLibrary - Cubemap base texture", renderer.Allocator,
            Width, Height, 1, baseTexAsset.Texture.Format, baseTexAsset.Texture.MipMapCount, arrayLayers: 1, cubeMap: true);

        ImageView = Texture.ImageViewEx.VkImageView;

        //Get command buffer
        var contextPair = stagingPool.NextCommandBuffer();

        // need to copy each mipmap from sourceImage to destinationImage's array position
        contextPair.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);

        // The new image starts undefined, and each face was left shader-readable by its upload;
        // the copies need transfer layouts, and all go back to shader-readable afterwards.
        contextPair.TransitionImages2([new(Texture.Image, ImageBarrierInfo.Presets.Undefined, ImageBarrierInfo.Presets.TransferDst, Texture.SubresourceRange)]);

        // Go over each cubemap image
        for(int i = 0; i < 6; i++)
        {
            var sourceTextureReference = this._textures[i];
            // Each face moves from shader-readable to transfer-source. Mip j is copied into mip j
            // of layer i with extent max(1, size >> j). A 512-wide face gives 64 at j = 3, and 1
            // at j = 10, since 512 >> 10 is 0.
            contextPair.TransitionImages2([new(sourceTextureReference.Texture.Image, ImageBarrierInfo.Presets.SampledReadF, ImageBarrierInfo.Presets.TransferSrc, sourceTextureReference.Texture.SubresourceRange)]);

            // Go over each mipmap
            for(int j = 0; j < sourceTextureReference.Texture.MipMapCount; j++)
            {
                // Set up copy
                VkImageCopy region = new VkImageCopy
                {
                    SrcSubresource = new VkImageSubresourceLayers
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        MipLevel = j,
                        BaseArrayLayer = 0,
                        LayerCount = 1,
                    },
                    SrcOffset = new VkOffset3D(0, 0, 0),
                    DstSubresource = new VkImageSubresourceLayers
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        MipLevel = j,
                        BaseArrayLayer = i,
                        LayerCount = 1,
                    },
                    DstOffset = new VkOffset3D(0, 0, 0),
                    Extent = new VkExtent3D(int.Max(1, sourceTextureReference.Texture.Width >> j), int.Max(1, sourceTextureReference.Texture.Height >> j), 1),
                };

                // Record.
                contextPair.CopyImage(
                    sourceTextureReference.Texture.Image, VkImageLayout.TransferSrcOptimal,
                    Texture.Image, VkImageLayout.TransferDstOptimal,
                    region);
            }
            // The face is returned to shader-readable so it can still be sampled on its own.
            contextPair.TransitionImages2([new(sourceTextureReference.Texture.Image, ImageBarrierInfo.Presets.TransferSrc, ImageBarrierInfo.Presets.SampledReadF, sourceTextureReference.Texture.SubresourceRange)]);
        }
        contextPair.TransitionImages2([new(Texture.Image, ImageBarrierInfo.Presets.TransferDst, ImageBarrierInfo.Presets.SampledReadF, Texture.SubresourceRange)]);
        // End command buffer
        contextPair.End();
    }

    internal override void DoLoad()
    {
        // Missing faces hold EmptyBlack, so DoLoad runs on it as well. Before OnDataLoad the array
        // holds nulls and this throws.
        foreach (var texture in _textures)
        {
            texture.DoLoad();
        }
    }

    public override bool IsLoaded()
    {
        // Checks the declared face fields, not the resolved _textures array. A face that is not
        // set makes this false, even though Bind would use EmptyBlack in its place.
        bool isLoaded = PosX?.IsLoaded() ?? false;
        isLoaded &= NegX?.IsLoaded() ?? false;
        isLoaded &= PosY?.IsLoaded() ?? false;
        isLoaded &= NegY?.IsLoaded() ?? false;
        isLoaded &= PosZ?.IsLoaded() ?? false;
        isLoaded &= NegZ?.IsLoaded() ?? false;

        return isLoaded;
    }

    public virtual CubemapTextureReference Get() => IsReference() ? ModLibrary.Get<CubemapTextureReference>(Id) : this;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        PosX?.OnDataLoad(mod);
        NegX?.OnDataLoad(mod);
        PosY?.OnDataLoad(mod);
        NegY?.OnDataLoad(mod);
        PosZ?.OnDataLoad(mod);
        NegZ?.OnDataLoad(mod);

        // Rebuilt on every data load. Each face is resolved through Get, and any face not set
        // falls back to EmptyBlack.
        _textures = new TextureReference[6];
        _textures[0] = PosX?.Get() ?? EmptyBlack;
        _textures[1] = NegX?.Get() ?? EmptyBlack;
        _textures[2] = PosY?.Get() ?? EmptyBlack;
        _textures[3] = NegY?.Get() ?? EmptyBlack;
        _textures[4] = PosZ?.Get() ?? EmptyBlack;
        _textures[5] = NegZ?.Get() ?? EmptyBlack;
    }

    /// <summary>
    /// Hides the base IsValid instead of overriding it, so it only applies when called through a
    /// CubemapTextureReference-typed variable. It requires all six faces.
    /// </summary>
    public new bool IsValid()
    {
        bool isValid = PosX != null && NegX != null && PosY != null && NegY != null && PosZ != null && NegZ != null;
        return isValid;
    }

    public override TableString.Row ToRow()
        => TableString.Row.Create(["cubemap", Id]);
}

[TomlDoNotInlineObject]
public class TextureManifest
{
    /// <summary>
    /// TOML-mapped texture settings. Each field's initializer is its value when the file omits that
    /// key.
    /// </summary>
    public const KtxTranscodeFmt DEFAULT_BLOCK_FORMAT_FAMILY = KtxTranscodeFmt.Rgba32;

    [TomlDoNotInlineObject]
    [TomlField("max")]
    public int MaxSize = 0;

    [TomlDoNotInlineObject]
    [TomlField("mipMaps")]
    public bool MipMaps = true;

    [TomlDoNotInlineObject]
    [TomlField("format")]
    public VkFormat Format = VkFormat.R8G8B8A8Unorm;

    [TomlDoNotInlineObject]
    [TomlField("scblockformatfamily")]
    public KtxTranscodeFmt SuperCompressionBlockFormatFamily = DEFAULT_BLOCK_FORMAT_FAMILY;
}

public class HeightReference : TextureReference
{
    [XmlElement("Minimum")]
    public DistanceReference Minimum = new(0, DistanceUnit.Kilometers);

    [XmlElement("Maximum")]
    public DistanceReference Maximum = new(1, DistanceUnit.Kilometers);

    /// <summary>
    /// Caps streaming at 512 when the celestial streamer says the source should stream, and
    /// otherwise returns 0.
    /// </summary>
    protected override int StreamingCoarseCap()
        => DORDEREN.Rendering.CelestialTextureStreamer.ShouldStreamSource(TextureAsset) ? 512 : 0;

    public override void OnDataLoad(Mod mod)
    {
        // The minimum and maximum default to 0 km and 1 km and are given the mod after the base
        // texture.
        base.OnDataLoad(mod);
        Minimum.OnDataLoad(mod);
        Maximum.OnDataLoad(mod);
    }
}

public class TexturePowerReference : TextureReference
{
    /// <summary>
    /// With DefaultValue, XmlSerializer omits Power when it equals 1, and the initializer restores
    /// 1 when the attribute is absent.
    /// </summary>
    [XmlAttribute("Power")]
    [DefaultValue(1f)]
    public float Power = 1.0f;
}

public class HapkeScatteringReference : TextureReference
{
    [XmlElement("MeanDiffuseLuminosity")]
    public FloatReference MeanDiffuseLuminosity = new(0.5f);

    [XmlElement("MeanAlbedo")]
    public FloatReference MeanAlbedo = new(0.32357f);

    [XmlIgnore]
    public static TextureReference Default;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        MeanDiffuseLuminosity.OnDataLoad(mod);
        MeanAlbedo.OnDataLoad(mod);
    }
}

public class HapkeSurgeReference : TextureReference
{
    [XmlElement("MeanSlopeRoughness")]
    public RadianReference MeanSlopeRoughness = new(0.017453299835324287);

    [XmlIgnore]
    public static TextureReference Default;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        MeanSlopeRoughness.OnDataLoad(mod);

        // Roughness below one degree is replaced with one degree, so 0.5 degrees becomes 1 degree.
        // The replacement is a new RadianReference that is not passed to OnDataLoad.
        if (MeanSlopeRoughness.Radians < 0.0174533 || MeanSlopeRoughness.Degrees < 1)
        {
            MeanSlopeRoughness = new RadianReference(0.017453299835324287);
        }
    }
}
