/*
 * Loads a texture file from a mod into a TextureAsset, then uploads it to the GPU as a
 * SimpleVkTexture under a size cap. The image view is added to the bindless table and can
 * optionally be registered with ImGui. Next to the image, a TOML manifest with the same base name
 * may give format, mip and size settings. DoLoad must run before Bind, because Bind needs the
 * asset and Dispose needs both the asset and the GPU texture. A reference instance resolves to the
 * registered loaded instance through Get and never binds itself.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Ellatix.VulkanApi;
using Ellatix.ImGuiApi;
using Ellatix.TextureApi;
using Ellatix.TextureApi.Abstractions;
using Ellatix.KtxApi;
using RenderCore;
using Tomlet;
using Tomlet.Attributes;
using Tomlet.Exceptions;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN;


public class TextureReference : FileReference, IKeyed, IBinder
{
    public static TextureReference EmptyWhite;
    public static TextureReference EmptyBlack;
    public static TextureReference EmptyNormal;
    public static TextureReference CubemapTemplate;
    public static TextureReference EmptyCubemap;
    public static TextureReference EmptyNormalCubemap;

    #region API
    [DefaultValue(false)] public bool IsVirtual;
    [XmlAttribute("Category")] public TextureCategory Category = TextureCategory.Default;
    public TextureManifest Manifest = new();
    [XmlIgnore] public VkImageView ImageView { get; protected set; } 
    [XmlIgnore] public int Width;
    [XmlIgnore] public int Height;
    [XmlIgnore] public RenderCore.TextureAsset? TextureAsset { get; private set; } = null;
    [XmlIgnore] public SimpleVkTexture? Texture { get; protected set; } = null;
    [XmlIgnore] public int BindlessHandle { get; private set; } = 0;
    [XmlIgnore] public BucketType BucketType;

    /// <summary>
    /// True for any non-reference instance, whether or not DoLoad has run yet.
    /// </summary>
    public override bool IsLoaded() => !IsReference();

    /// <summary>
    /// The device argument is not used. Texture and TextureAsset are dereferenced without checks,
    /// so this expects both DoLoad and Bind to have run.
    /// </summary>
    public void Dispose(Device device)
    {
        Program.Instance.BindlessTextures.FreeTexture(BindlessHandle);
        Texture!.Dispose();
        TextureAsset!.Dispose();
    }
    #endregion


    #region IO

    internal override void DoLoad()
    {
        if (Mod == null) throw new NullReferenceException($"Mod is null for texture {ModPath}");
        if (string.IsNullOrEmpty(LocalPath)) throw new NullReferenceException($"LocalPath is null or empty for Texture in '{Mod}'");
        if (!File.Exists(ModPath)) throw new NullReferenceException($"Texture file does not exist in '{ModPath}'");

        // For example "tex/rock.png" looks for "tex/rock.toml". If that file is absent, the
        // default manifest created with the field stays in place.
        var manifestPath = Path.ChangeExtension(ModPath, ".toml");
        if (File.Exists(manifestPath))
            Manifest = TomletMain.To<TextureManifest>(File.ReadAllText(manifestPath));
        
        // The fallback format and transcode target apply only when Manifest is null, which can
        // happen if deserialization yields null.
        TextureAsset = new TextureAsset(ModPath, TextureAsset.LoadOptions(Manifest?.Format ?? VkFormat.R8G8B8A8Srgb, Manifest?.SuperCompressionBlockFormatFamily ?? KtxTranscodeFmt.Rgba32));
        Width = TextureAsset.Texture.Width;
        Height = TextureAsset.Texture.Height;
        BucketType = new(Width, Height);

        // Registering as a binder comes last, so the object is registered only once its asset and
        // size fields are filled.
        ModLibrary.RegisterBinder(this);
    }

    #endregion

    #region Rendering
    [XmlIgnore] private bool _isBound;
    [XmlIgnore] private bool _addToImgui;
    [XmlIgnore] public ImTextureRef? ImguiTextureRef;

    public void AddToImgui() => _addToImgui = true;

    /// <summary>
    /// Celestial diffuse or normal textures that the streamer chooses to stream get a coarse cap of
    /// 512 pixels. Every other texture gets 0, meaning no extra cap.
    /// </summary>
    protected virtual int StreamingCoarseCap() => (Rendering.CelestialTextureStreamer.IsCelestialDiffuse(this) || Rendering.CelestialTextureStreamer.IsCelestialNormal(this))
        && Rendering.CelestialTextureStreamer.ShouldStreamSource(TextureAsset!) ? 512 : 0;

    public virtual void Bind(Core.Renderer renderer, StagingPool stagingPool)
    {
        // Makes repeated calls no-ops. Reference instances are skipped because the resolved
        // instance is the one that binds.
        if (IsReference() || _isBound) return;
        if (TextureAsset == null)
            throw new NullReferenceException($"TextureData is null for '{ModPath}'");

        var generateMips = Manifest?.MipMaps ?? true;
        var configMaxSizeV = GameSettings.GetMaxTextureSize(Category);
        var maxSizeV = Manifest?.MaxSize ?? 0;
        // GameSettings decides quality. The per-texture manifest MaxSize is only an additional cap.
        if (maxSizeV != 0 && (configMaxSizeV == 0 || maxSizeV < configMaxSizeV))
            configMaxSizeV = maxSizeV;
        var streamingCoarseCap = StreamingCoarseCap();
        if (streamingCoarseCap > 0 && (configMaxSizeV == 0 || streamingCoarseCap < configMaxSizeV))
            configMaxSizeV = streamingCoarseCap;

        var desc = RenderCore.TextureDescriptor.FromTexture(TextureAsset.Texture);
        // Block-compressed data or data that already has several mip levels goes through
        // ClosestMipLevel. Only plain single-level images are reduced with Downsample.
        var loadOpts = new SimpleVkTexture.CreateOptions(
            configMaxSizeV,
            Ellatix.TextureApi.Abstractions.TextureFormatExtensions.Descriptor(TextureAsset.Texture.Format).IsBlockCompressed || desc.MipLevels > 1 ? SimpleVkTexture.CreateOptions.ReductionMethod.ClosestMipLevel : SimpleVkTexture.CreateOptions.ReductionMethod.Downsample,
            generateMips
        );

        Texture = new SimpleVkTexture(renderer.Allocator, stagingPool, TextureAsset, loadOpts);
        ImageView = Texture.ImageViewEx.VkImageView;
        BindlessHandle = Program.Instance.BindlessTextures.AddTexture(ImageView);
        // Stays false if the texture constructor throws, so a later call retries the upload.
        _isBound = true;

        // AddToImgui only takes effect if it is called before Bind. After binding, the early
        // return means the flag is never read again, and BindToImgui must be called directly.
        if (_addToImgui)
            BindToImgui(renderer.LinearSampler);
    }

    public void BindToImgui(VkSampler sampler)
    {
        // Uses ImageView, so the texture must already be bound.
        ImguiTextureRef = ImGuiBackend.Vulkan.AddTexture(sampler, ImageView, VkImageLayout.ShaderReadOnlyOptimal);
    }
    #endregion


    #region Misc
    public override TextureReference Get(){
        // Reference instances look up the loaded texture by Id. Loaded instances return
        // themselves.
        return IsReference() ? ModLibrary.Get<TextureReference>(Id) : this;
    }

    public static implicit operator SimpleVkTexture(TextureReference texture) => texture.Texture ?? throw new NullReferenceException();
    public static implicit operator VkImageView(TextureReference texture) => texture.ImageView;
    /// <summary>
    /// Only this conversion resolves references first. The other two read this instance's own
    /// fields and throw or return a default view if it is unbound.
    /// </summary>
    public static implicit operator TextureAsset(TextureReference texture) => (texture.Get<TextureReference>().TextureAsset ?? throw new NullReferenceException());

    public override TableString.Row ToRow()
    {
        // Requires a bound Texture. The last column shows the CPU-side size next to the GPU
        // allocation size.
        return TableString.Row.Create(
            "texture",
            GetRealId(),
            ModPath,
            $"{Width}x{Height}",
            EnumCollections.TextureFormats.GetName(Texture!.Format),
            EnumCollections.TextureCategories.GetName(Category),
            Texture!.MipMapCount > 1 ? $"{Texture!.MipMapCount} Mipmaps" : $"No Mipmaps",
            $"{ByteReference.AllocateNearestString((Ellatix.ByteSize)Size, 128)}(GpuMem {ByteReference.AllocateNearestString(Texture!.ImageEx.AllocationInfo.MemAllocationInfo.AllocSize, 128)}"
        );
    }

    public override long GetSize()
    {
        if (TextureAsset == null)
            throw new NullReferenceException($"TextureAsset is null for '{ModPath}'");
        // Reports the byte length of the CPU-side texture data, not the GPU memory used.
        return TextureAsset.Texture.Data.Length;
    }
    #endregion
}
