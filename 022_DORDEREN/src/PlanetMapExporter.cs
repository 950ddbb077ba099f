/*
 * Generates planet surface maps on the GPU with compute shaders, shows them in an ImGui window and
 * writes them to disk as PGM or BMP files. Enabling the tool runs CreateGenerationPass, which
 * builds five storage textures, a shared mapped uniform buffer, two reduction buffers, descriptor
 * sets and compute pipelines; Dispose tears all of it down again. Each frame the host calls
 * OnFrame first, which applies finished exports and pending rebuilds and rewrites the uniform
 * buffer. It then calls Render, which records the height, gradient, color, normal and surface
 * passes, a min/max reduction and a height normalization, and leaves the images readable for
 * OnDrawUI. When the Export button sets _pendingExport, Render calls ExportMap instead, which
 * rebuilds at the export resolution, reads each face back into files, rebuilds at the preview size
 * and queues a completion task for the next OnFrame.
 */
using System.IO;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ImGuiApi;
using Core;
using DORDEREN.Rendering;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// An instance holds no GPU objects until CreateGenerationPass runs. Every method that records
/// commands or reads the ImGui id arrays assumes it has run and that Dispose has not been called
/// since.
/// </summary>
public class PlanetMapExporter
{
    /// <summary>
    /// Uniform block written through _phase0UboMap and bound at binding 0 of the exporter set. Pack
    /// = 1 keeps the fields back to back (8 + 8 + 8 + 4 + 4 + 4 = 36 bytes), and Size = 256 pads
    /// the struct to 256 bytes. CreateGenerationPass rounds that up to the device's minimum uniform
    /// offset alignment for ExporterUboStride, while the descriptor range stays at the struct size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 256)]
    public struct ExporterUbo
    {
        /// <summary>
        /// Width and height of the generated textures in texels. OnFrame fills it from _mapWidth
        /// and _mapHeight, ExportMap from the export resolution.
        /// </summary>
        public int2  TextureSize;
        /// <summary>
        /// Lower corner of the visible region in UV space, taken from the draggable, zoomable
        /// viewport; (0,0) with a maximum of (1,1) covers the whole map.
        /// </summary>
        public float2 ViewportMinUv;
        public float2 ViewportMaxUv;
        /// <summary>
        /// An int rather than a bool so the field has a fixed 4-byte size; 1 turns lighting on and
        /// 0 turns it off, copied from _mapLightingEnabled.
        /// </summary>
        public int  LightingEnabled;
        /// <summary>
        /// 1 while the cubemap layout is active, 0 for equirectangular.
        /// </summary>
        public int IsCubemap;
        /// <summary>
        /// Face to render, 0 to 5 in the same order as CubemapFace; ExportMap steps it through
        /// every face in turn.
        /// </summary>
        public int CubemapFaceId;
    }

    /// <summary>
    /// Binding numbers of descriptor set 2, the exporter's own set. Num equals the binding count
    /// (10) and sizes the write array in CreateAndWriteDescriptorSet, whose image-info array
    /// indexes by these values minus an offset. Adding or reordering a binding therefore means
    /// updating the layout, the pool sizes and those offsets together.
    /// </summary>
    private enum ExporterBindingsLayout
    {
        Ubo = 0,
        HeightTexture = 1,
        NormalTexture = 2,
        GradientTexture = 3,
        ColorTexture = 4,
        PlanetColorTexture = 5,
        MapTexture = 6,
        ParallelReductionBufferA = 7,
        ParallelReductionBufferB = 8,
        LinearRepeatSampler = 9,
        Num
    }

    /// <summary>
    /// Resolutions offered for file export; ExportResolutionToSize turns each into a 2:1 size, or a
    /// square one for cubemaps. The declaration order must match ExportResolutions, because the
    /// menu casts the list index straight back to this enum.
    /// </summary>
    private enum ExportResolution
    {
        Res256,
        Res512,
        Res1024,
        Res2048,
        Res4096,
        Res8192,
        Res16384
    }

    /// <summary>
    /// Resolutions for the live preview. ResNative sizes the textures from the last recorded window
    /// size in _imGuiArea instead of a fixed value. The order must match ViewportResolutions for
    /// the same index cast.
    /// </summary>
    public enum ViewportResolution
    {
        Res256,
        Res512,
        Res1024,
        Res2048,
        ResNative
    }

    /// <summary>
    /// Work that ExportMap defers to the next OnFrame; ExportCompleted clears _pendingExport so the
    /// preview passes and the window come back.
    /// </summary>
    private enum FinalizeTask
    {
        ExportCompleted,
    }

    /// <summary>
    /// How the map is projected. Changing it from the menu forces a rebuild, because the textures
    /// are created with or without the cube flag.
    /// </summary>
    public enum PlanetMapLayout
    {
        Equirectangular,
        Cubemap
    }

    /// <summary>
    /// Per-layout image shape used by CreateTexture and by the layer count of every barrier. Both
    /// entries hold one layer; cubemap faces are produced one per pass through CubemapFaceId rather
    /// than as separate layers.
    /// </summary>
    private struct PlanetMapLayoutInfo
    {
        public int LayerCount;
        public VkImageViewType ViewType;
    }

    /// <summary>
    /// Which texture the window shows and which one export writes. The order must match
    /// PlanetMapTypes, because the menu casts the index back to this enum.
    /// </summary>
    public enum PlanetMapType
    {
        Height,
        Normal,
        Gradient,
        Color,
        SurfaceMap
    }

    /// <summary>
    /// Face order used by the menu and by CubemapFaceId; GetFaceFromIndex produces the matching
    /// names for export file names.
    /// </summary>
    private enum CubemapFace
    {
        PosX,
        NegX,
        PosY,
        NegY,
        PosZ,
        NegZ
    }

    /// <summary>
    /// Files end up in &lt;Documents&gt;/exports/planets/&lt;celestial id&gt;/, combined by
    /// ExportsFolderPath and ExportMap.
    /// </summary>
    private const string EXPORTS_FOLDER = "exports";
    private const string EXPORTS_PLANET_FOLDER = "planets";
    /// <summary>
    /// Number of procedural modifier pipelines. The NoiseType of every terrain modifier must map to
    /// an index from 0 to 11, because it indexes _proceduralModifierPipelines directly.
    /// </summary>
    private const int NumModifierTypes = 12;

    /// <summary>
    /// Generated images. ExportHeightColorGradient fills height, gradient and color together,
    /// ExportNormal fills the normal image and RenderMap the surface map.
    /// </summary>
    private RenderCore.SimpleVkTexture _heightTexture;
    private RenderCore.SimpleVkTexture _normalTexture;
    private RenderCore.SimpleVkTexture _gradientTexture;
    private RenderCore.SimpleVkTexture _colorTexture;
    private RenderCore.SimpleVkTexture _planetMapTexture;

    /// <summary>
    /// 2D-array views over every layer, used as storage images by the compute shaders while the
    /// images are in the General layout.
    /// </summary>
    private VkImageView _heightComputeImageView;
    private VkImageView _normalImageView;
    private VkImageView _gradientImageView;
    private VkImageView _colorImageView;
    private VkImageView _planetMapImageView;

    /// <summary>
    /// Single-layer 2D views, one per layer, sampled by ImGui; the height view swizzles its one
    /// channel to gray.
    /// </summary>
    private VkImageView[] _heightImGuiViews;
    private VkImageView[] _normalImGuiViews;
    private VkImageView[] _gradientImGuiViews;
    private VkImageView[] _colorImGuiViews;
    private VkImageView[] _planetMapImGuiViews;

    /// <summary>
    /// Texture ids registered with the ImGui Vulkan backend, one per layer, which DrawMap passes to
    /// ImGui. Dispose removes them and CreateGenerationPass replaces them, so they must not be held
    /// across a rebuild.
    /// </summary>
    public ImTextureRef[] HeightImGuiIds { get; private set; }
    public ImTextureRef[] NormalImGuiIds { get; private set; }
    public ImTextureRef[] GradientImGuiIds { get; private set; }
    public ImTextureRef[] ColorImGuiIds { get; private set; }
    public ImTextureRef[] PlanetMapImGuiIds { get; private set; }


    /// <summary>
    /// Drag-and-zoom helper that produces the visible UV rectangle each UI frame.
    /// </summary>
    public readonly GenericImGuiViewport Viewport = new GenericImGuiViewport();

    /// <summary>
    /// Resolves to the Documents folder combined with exports/planets; recomputed on each access.
    /// </summary>
    private static string ExportsFolderPath => Path.Combine(Constants.DocumentsFolderPath, Path.Combine(EXPORTS_FOLDER, EXPORTS_PLANET_FOLDER));

    /// <summary>
    /// Supplies the mesh descriptor set layout, per-celestial mesh slots and strides, and the
    /// optional texture streamer.
    /// </summary>
    private readonly PlanetRenderer _parentRenderer;

    private readonly Renderer _renderer;

    /// <summary>
    /// Visible UV rectangle sent to the shaders. DragAndZoomViewport overwrites both every UI
    /// frame, and the public setters let outside code set them in between.
    /// </summary>
    private float2 _viewportMin = new float2(0f, 0f);
    private float2 _viewportMax = new float2(1f, 1f);
    /// <summary>
    /// Planet diffuse cubemap bound at binding 5. It starts as a plain white texture so the first
    /// descriptor write has a valid view; Render replaces it with the celestial's cubemap, and
    /// later rebuilds reuse the last value.
    /// </summary>
    private TextureReference _planetColorTexture = TextureReference.EmptyWhite;

    private DescriptorPoolEx _phase0DescriptorPool;
    private DescriptorSetLayoutEx _phase0DescriptorSetLayout;
    /// <summary>
    /// One exporter set per frame in flight, all pointing at the same textures, uniform buffer and
    /// reduction buffers (A at binding 7, B at binding 8). Only binding 5 differs between them,
    /// because Render rewrites it per frame.
    /// </summary>
    private VkDescriptorSet[] _phase0DescriptorSets;
    private VkPipelineLayout _phase0PipelineLayout;
    private VkPipeline _phase0Pipeline;
    /// <summary>
    /// One compiled variant of the ProceduralModifiers shader per modifier type, indexed by the
    /// integer value of a modifier's NoiseType.
    /// </summary>
    private readonly VkPipeline[] _proceduralModifierPipelines = new VkPipeline[NumModifierTypes];
    /// <summary>
    /// Copy of the parent renderer's push constants for the current frame, stored by OnFrame and
    /// pushed by each generation pass.
    /// </summary>
    private PlanetRenderer.PushConstData _pushConstData;
    private VkPushConstantRange _phase0PushConstantRange;
    private BufferEx _phase0Ubo;
    /// <summary>
    /// Persistent mapping of _phase0Ubo in host-coherent memory, so writes through it need no
    /// flush. There is one uniform buffer, shared by every frame in flight and by export.
    /// </summary>
    private MappedMemory _phase0UboMap;
    /// <summary>
    /// Size of one ExporterUbo rounded up to the device's minimum uniform buffer offset alignment;
    /// it is also the byte size of _phase0Ubo.
    /// </summary>
    public ByteSize ExporterUboStride;

    private VkSampler _linearRepeatSampler;
    /// <summary>
    /// Scratch buffers of the min/max reduction: phase 1 fills A, then each phase 2 pass writes the
    /// buffer the previous pass did not.
    /// </summary>
    private BufferEx _reductionBufferA;
    private BufferEx _reductionBufferB;

    /// <summary>
    /// Texel format of each map type. ExportMap's per-texel byte sizes (4, 4, 8, 4, 4) and the
    /// formats SaveBmp accepts must stay in step with this table.
    /// </summary>
    private readonly Dictionary<PlanetMapType, VkFormat> _planetMapFormats = new Dictionary<PlanetMapType, VkFormat>()
    {
        { PlanetMapType.Height, VkFormat.R32Sfloat },
        { PlanetMapType.Normal, VkFormat.R8G8B8A8Unorm },
        { PlanetMapType.Gradient, VkFormat.R16G16B16A16Sfloat },
        { PlanetMapType.Color, VkFormat.R8G8B8A8Unorm },
        { PlanetMapType.SurfaceMap, VkFormat.R8G8B8A8Unorm }
    };

    /// <summary>
    /// Both layouts use one array layer; only the view type differs, and CreateTexture turns
    /// ImageCube into the cube-compatible image flag.
    /// </summary>
    private readonly Dictionary<PlanetMapLayout, PlanetMapLayoutInfo> _planetMapLayoutInfos = new Dictionary<PlanetMapLayout, PlanetMapLayoutInfo>()
    {
        {
            PlanetMapLayout.Equirectangular, new PlanetMapLayoutInfo()
            {
                LayerCount = 1,
                ViewType = VkImageViewType.Image2D,
            }
        },
        {
            PlanetMapLayout.Cubemap, new PlanetMapLayoutInfo()
            {
                LayerCount = 1,
                ViewType = VkImageViewType.ImageCube
            }
        }
    };




    /// <summary>
    /// Compute pipelines that all share _phase0PipelineLayout, built in CreateGenerationPass and
    /// destroyed in Dispose.
    /// </summary>
    private VkPipeline _generateNormalPipeline;
    private VkPipeline _generateGradientPipeline;
    private VkPipeline _finalizeGradientPipeline;
    private VkPipeline _generateColorPipeline;
    private VkPipeline _reductionPhase1Pipeline;
    private VkPipeline _reductionPhase2Pipeline;
    private VkPipeline _normalizePipeline;
    private VkPipeline _renderMapPipeline;

    /// <summary>
    /// Sets for the reduction ping-pong: PingAb binds A at binding 7 and B at binding 8, PingBa
    /// swaps them. The barriers after each phase 2 pass guard the buffer at binding 8, so that is
    /// where a pass's output goes.
    /// </summary>
    private VkDescriptorSet _descriptorSetPingBa;
    private VkDescriptorSet _descriptorSetPingAb;

    /// <summary>
    /// Current texture size. The 4096 x 2048 defaults survive only when the constructor receives
    /// ResNative; Rebuild overwrites both.
    /// </summary>
    private int _mapWidth = 4096;
    private int _mapHeight = 2048;
    /// <summary>
    /// Last recorded ImGui window size, used as the texture size under ResNative; it stays 400 x
    /// 200 until the window has been drawn.
    /// </summary>
    private float2 _imGuiArea = new float2(400, 200);
    /// <summary>
    /// Kept as an int so it can be copied straight into ExporterUbo.LightingEnabled.
    /// </summary>
    private int _mapLightingEnabled = 1;

    private PlanetMapType _mapType = PlanetMapType.Height;
    private PlanetMapLayout _mapLayout = PlanetMapLayout.Equirectangular;
    /// <summary>
    /// Applied only while exporting; the preview keeps its own _viewportResolution.
    /// </summary>
    private ExportResolution _exportResolution = ExportResolution.Res4096;
    /// <summary>
    /// Cubemap face index from 0 to 5; DrawRibbon resets it to 0 while the layout is
    /// equirectangular.
    /// </summary>
    private int _selectedCubemapFace = 0;

    /// <summary>
    /// Stores the flag as 1 or 0; OnFrame copies it into the uniform buffer on the next frame.
    /// </summary>
    public void SetMapLightingEnabled(bool enabled)
    {
        _mapLightingEnabled = enabled ? 1 : 0;
    }

    /// <summary>
    /// Display names for the menus. Each entry must sit at the index equal to its enum value, since
    /// DrawRibbon casts the loop index back to the enum.
    /// </summary>
    public static readonly StringEnumCollection<PlanetMapType> PlanetMapTypes = new StringEnumCollection<PlanetMapType>(
        new EnumMapping<PlanetMapType>(PlanetMapType.Height, "Height Map"),
        new EnumMapping<PlanetMapType>(PlanetMapType.Normal, "Normal Map"),
        new EnumMapping<PlanetMapType>(PlanetMapType.Gradient, "Gradient Map"),
        new EnumMapping<PlanetMapType>(PlanetMapType.Color, "Color Map"),
        new EnumMapping<PlanetMapType>(PlanetMapType.SurfaceMap, "Surface Map")
    );

    public static readonly StringEnumCollection<PlanetMapLayout> MapLayouts = new StringEnumCollection<PlanetMapLayout>(
        new EnumMapping<PlanetMapLayout>(PlanetMapLayout.Equirectangular, "Equirectangular (Cylindrical)"),
        new EnumMapping<PlanetMapLayout>(PlanetMapLayout.Cubemap, "Cubemap")
    );

    /// <summary>
    /// Labels show the equirectangular size; for cubemaps ExportResolutionToSize makes the height
    /// equal the width.
    /// </summary>
    private static readonly StringEnumCollection<ExportResolution> ExportResolutions = new StringEnumCollection<ExportResolution>(
        new EnumMapping<ExportResolution>(ExportResolution.Res256, "256 x 128"),
        new EnumMapping<ExportResolution>(ExportResolution.Res512, "512 x 256"),
        new EnumMapping<ExportResolution>(ExportResolution.Res1024, "1024 x 512"),
        new EnumMapping<ExportResolution>(ExportResolution.Res2048, "2048 x 1024"),
        new EnumMapping<ExportResolution>(ExportResolution.Res4096, "4096 x 2048"),
        new EnumMapping<ExportResolution>(ExportResolution.Res8192, "8192 x 4096"),
        new EnumMapping<ExportResolution>(ExportResolution.Res16384, "16384 x 8192")
    );

    /// <summary>
    /// Same index-equals-value rule as the other collections; ResNative has no fixed size to show.
    /// </summary>
    public static readonly StringEnumCollection<ViewportResolution> ViewportResolutions = new StringEnumCollection<ViewportResolution>(
        new EnumMapping<ViewportResolution>(ViewportResolution.Res256, "256 x 128"),
        new EnumMapping<ViewportResolution>(ViewportResolution.Res512, "512 x 256"),
        new EnumMapping<ViewportResolution>(ViewportResolution.Res1024, "1024 x 512"),
        new EnumMapping<ViewportResolution>(ViewportResolution.Res2048, "2048 x 1024"),
        new EnumMapping<ViewportResolution>(ViewportResolution.ResNative, "Native")
    );

    /// <summary>
    /// Private because only DrawRibbon lists faces; the order matches CubemapFace and
    /// GetFaceFromIndex.
    /// </summary>
    private static readonly StringEnumCollection<CubemapFace> _cubemapFaces = new StringEnumCollection<CubemapFace>(
        new EnumMapping<CubemapFace>(CubemapFace.PosX, "Positive X"),
        new EnumMapping<CubemapFace>(CubemapFace.NegX, "Negative X"),
        new EnumMapping<CubemapFace>(CubemapFace.PosY, "Positive Y"),
        new EnumMapping<CubemapFace>(CubemapFace.NegY, "Negative Y"),
        new EnumMapping<CubemapFace>(CubemapFace.PosZ, "Positive Z"),
        new EnumMapping<CubemapFace>(CubemapFace.NegZ, "Negative Z")
    );

    /// <summary>
    /// Outside overrides of the visible UV rectangle; DragAndZoomViewport replaces both on the next
    /// UI frame in which the window is drawn.
    /// </summary>
    public void SetViewportMin(float2 min) => _viewportMin = min;
    public void SetViewportMax(float2 max) => _viewportMax = max;

    /// <summary>
    /// Used as the ImGui window title, and so also as the window's ImGui id.
    /// </summary>
    private const string Name = nameof(PlanetMapExporter);
    private readonly DeviceEx _device;

    private ViewportResolution _viewportResolution = ViewportResolution.Res1024;

    /// <summary>
    /// Set by UI changes that alter the texture size or layout. OnFrame performs the rebuild, and
    /// Render, UpdateBuffersForImGui and DrawMap skip their work while it is set.
    /// </summary>
    private bool _rebuildRequired;
    /// <summary>
    /// True from the Export click until the OnFrame after ExportMap finishes; while set, Render
    /// exports instead of previewing and OnDrawUI draws nothing.
    /// </summary>
    private bool _pendingExport;
    /// <summary>
    /// Guards Dispose, so a second call, or a call before the first CreateGenerationPass, does
    /// nothing.
    /// </summary>
    private bool _resourcesCreated;

    /// <summary>
    /// Filled by ExportMap and drained at the start of OnFrame.
    /// </summary>
    private readonly Queue<FinalizeTask> _finalizeTasks = new Queue<FinalizeTask>();

    /// <summary>
    /// Only records dependencies and the starting size; no GPU objects exist until
    /// CreateGenerationPass runs.
    /// </summary>
    public PlanetMapExporter(Renderer renderer, PlanetRenderer parentRenderer, ViewportResolution initialResolution = ViewportResolution.Res1024)
    {
        var device = renderer.Device;
        _parentRenderer = parentRenderer;
        _renderer = renderer;
        _device = device;

        _viewportResolution = initialResolution;
        // With ResNative the size stays at the 4096 x 2048 field defaults, because _imGuiArea
        // holds no real window size yet.
        if (initialResolution != ViewportResolution.ResNative)
            ViewportResolutionToSize(_viewportResolution, out _mapWidth, out _mapHeight);


        // Creates the export root folder up front; ExportMap adds the per-celestial folder below
        // it.
        CheckDirectories();
    }

    /// <summary>
    /// Passed by ref to ImGui.Begin, so the window's close button clears it, after which OnDrawUI
    /// releases the GPU resources.
    /// </summary>
    public bool Enabled;

    /// <summary>
    /// Turning on builds every GPU resource at the current size; turning off releases them. Each
    /// call flips the state, so it is not a way to re-assert the current one.
    /// </summary>
    public void ToggleEnabled()
    {
        Enabled = !Enabled;
        if (Enabled)
        {
            CreateGenerationPass();
        }
        else
        {
            Dispose();
        }
    }

    /// <summary>
    /// Creates Documents/exports/planets when it is missing; Directory.CreateDirectory also creates
    /// any missing parent folders.
    /// </summary>
    private static void CheckDirectories()
    {
        if (!Directory.Exists(ExportsFolderPath))
            Directory.CreateDirectory(ExportsFolderPath);
    }

    /// <summary>
    /// Builds all GPU state at the current _mapWidth x _mapHeight and _mapLayout: sampler, five
    /// textures and their views, ImGui ids, compute pipelines, the mapped uniform buffer, the
    /// reduction buffers and the descriptor sets. Callers pair it with Dispose: ToggleEnabled on
    /// enable, Rebuild right after disposing.
    /// </summary>
    public void CreateGenerationPass()
    {
        // Example: with an alignment of 256 the 256-byte struct stays 256 bytes; with an alignment
        // of 512 the stride would grow to 512.
        ExporterUboStride = ByteSize.Of<ExporterUbo>().AlignTo(Rendering.Utils.MinUniformBufferOffsetAlignment);
        _phase0DescriptorSets = new VkDescriptorSet[_renderer.MaxFramesInFlight];
        _linearRepeatSampler = _device.CreateSampler(ref RenderingPresets.Sampler.LinearRepeat.Value);

        // All five textures share this layer count and view type.
        var layoutInfo = _planetMapLayoutInfos[_mapLayout];

        // Each call hands back the texture, its storage view for the compute shaders and its
        // per-layer ImGui views through out parameters.
        CreateTexture(_renderer, "ExporterHeightTexture", _mapWidth, _mapHeight, _planetMapFormats[PlanetMapType.Height], layoutInfo, out _heightTexture, out _heightComputeImageView, out _heightImGuiViews);
        CreateTexture(_renderer, "ExporterNormalTexture", _mapWidth, _mapHeight, _planetMapFormats[PlanetMapType.Normal], layoutInfo, out _normalTexture, out _normalImageView, out _normalImGuiViews);
        CreateTexture(_renderer, "ExporterGradientTexture", _mapWidth, _mapHeight, _planetMapFormats[PlanetMapType.Gradient], layoutInfo, out _gradientTexture, out _gradientImageView, out _gradientImGuiViews);
        CreateTexture(_renderer, "ExporterColorTexture", _mapWidth, _mapHeight, _planetMapFormats[PlanetMapType.Color], layoutInfo, out _colorTexture, out _colorImageView, out _colorImGuiViews);
        CreateTexture(_renderer, "ExporterMapTexture", _mapWidth, _mapHeight, _planetMapFormats[PlanetMapType.SurfaceMap], layoutInfo, out _planetMapTexture, out _planetMapImageView, out _planetMapImGuiViews);

        // One ImGui id per layer, so with the one-layer layouts each array has a single entry,
        // which DrawMap reads at index 0.
        HeightImGuiIds = new ImTextureRef[layoutInfo.LayerCount];
        NormalImGuiIds = new ImTextureRef[layoutInfo.LayerCount];
        GradientImGuiIds = new ImTextureRef[layoutInfo.LayerCount];
        ColorImGuiIds = new ImTextureRef[layoutInfo.LayerCount];
        PlanetMapImGuiIds = new ImTextureRef[layoutInfo.LayerCount];

        for (var i = 0; i < layoutInfo.LayerCount; i++)
        {
            // Registered as read-only-optimal, so each image must be in ShaderReadOnlyOptimal when
            // ImGui samples it; UpdateBuffersForImGui and Render perform that transition after the
            // compute passes.
            HeightImGuiIds[i] = ImGuiBackend.Vulkan.AddTexture(_linearRepeatSampler, _heightImGuiViews[i], VkImageLayout.ShaderReadOnlyOptimal);
            NormalImGuiIds[i] = ImGuiBackend.Vulkan.AddTexture(_linearRepeatSampler, _normalImGuiViews[i], VkImageLayout.ShaderReadOnlyOptimal);
            GradientImGuiIds[i] = ImGuiBackend.Vulkan.AddTexture(_linearRepeatSampler, _gradientImGuiViews[i], VkImageLayout.ShaderReadOnlyOptimal);
            ColorImGuiIds[i] = ImGuiBackend.Vulkan.AddTexture(_linearRepeatSampler, _colorImGuiViews[i], VkImageLayout.ShaderReadOnlyOptimal);
            PlanetMapImGuiIds[i] = ImGuiBackend.Vulkan.AddTexture(_linearRepeatSampler, _planetMapImGuiViews[i], VkImageLayout.ShaderReadOnlyOptimal);
        }

        // Shader assets looked up by name in the mod library; the first one is the height
        // generator bound as _phase0Pipeline.
        var shaderReferenceAsset = ModLibrary.Get<ShaderReference>("GeneratePlanetHeightComp");
        var normalShaderReference = ModLibrary.Get<ShaderReference>("GeneratePlanetNormalComp");
        var gradientShaderReference = ModLibrary.Get<ShaderReference>("GeneratePlanetGradientComp");
        var finalizeGradientShaderReference = ModLibrary.Get<ShaderReference>("FinalizePlanetGradientComp");
        var colorShaderReference = ModLibrary.Get<ShaderReference>("GeneratePlanetColorComp");
        var reductionPhase1ShaderReference = ModLibrary.Get<ShaderReference>("ReductionPhase1Comp");
        var reductionPhase2ShaderReference = ModLibrary.Get<ShaderReference>("ReductionPhase2Comp");
        var normalizeShaderReference = ModLibrary.Get<ShaderReference>("ExporterNormalizeHeight");
        var renderMapShaderReference = ModLibrary.Get<ShaderReference>("GeneratePlanetMapComp");


        var numFramesInFlight = _renderer.MaxFramesInFlight;
        var numDescSets = numFramesInFlight + 2; // Two extra sets for the ping-pong buffers
        var numUbos = numDescSets;
        // Five storage images per set: height, normal, gradient, color and map (bindings 1 to 4
        // and 6). With two frames in flight this gives 4 sets, 20 storage images, 8 storage
        // buffers and 4 each of uniform buffers, sampled images and samplers.
        var numStorageImages = numDescSets * 5;
        var numSampledImages = numDescSets;
        var numSsbos = numDescSets * 2;
        var numSamplers = numDescSets;

        // Sized exactly for the per-frame sets plus the two ping-pong sets, matching the
        // allocations made at the end of CreateGenerationPass.
        _phase0DescriptorPool = _device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo()
        {
            MaxSets = numDescSets,
            PoolSizes =
            [
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.UniformBuffer,
                    DescriptorCount = numUbos
                },
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.StorageImage,
                    DescriptorCount = numStorageImages
                },
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.SampledImage,
                    DescriptorCount = numSampledImages
                },
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = numSsbos
                },
                new VkDescriptorPoolSize()
                {
                    Type = VkDescriptorType.Sampler,
                    DescriptorCount = numSamplers
                }
            ]
        });

        // Exporter set layout, which becomes set 2 of the pipeline layout; every binding is
        // compute-only and holds one descriptor.
        _phase0DescriptorSetLayout = _device.CreateDescriptorSetLayout(
            new DescriptorSetLayoutEx.CreateInfo()
            {
                Bindings =
                [
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.Ubo,
                            DescriptorType = VkDescriptorType.UniformBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.HeightTexture,
                            DescriptorType = VkDescriptorType.StorageImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.NormalTexture,
                            DescriptorType = VkDescriptorType.StorageImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.GradientTexture,
                            DescriptorType = VkDescriptorType.StorageImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.ColorTexture,
                            DescriptorType = VkDescriptorType.StorageImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.PlanetColorTexture,
                            DescriptorType = VkDescriptorType.SampledImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.MapTexture,
                            DescriptorType = VkDescriptorType.StorageImage,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.ParallelReductionBufferA,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.ParallelReductionBufferB,
                            DescriptorType = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        },
                        new VkDescriptorSetLayoutBinding()
                        {
                            Binding = (int)ExporterBindingsLayout.LinearRepeatSampler,
                            DescriptorType = VkDescriptorType.Sampler,
                            DescriptorCount = 1,
                            StageFlags = VkShaderStageFlags.Compute
                        }
                ]
            });

        // Push constants cover the parent renderer's PushConstData from offset 0; the reduction
        // passes reuse the start of this range for an element count.
        _phase0PushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Compute,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<PlanetRenderer.PushConstData>()
        };
        // Set 0 is the global shader bindings, set 1 the parent renderer's mesh set, set 2 the
        // exporter set. Every BindDescriptorSets call passes them in that order with two dynamic
        // offsets, which belong to sets 0 and 1 since the exporter set has no dynamic binding.
        _phase0PipelineLayout = _device.CreatePipelineLayout(
            [(VkDescriptorSetLayout)GlobalShaderBindings.DescriptorSetLayout, (VkDescriptorSetLayout)_parentRenderer.MeshDescriptorSetLayout, (VkDescriptorSetLayout)_phase0DescriptorSetLayout],
            [_phase0PushConstantRange]
            );

        // All pipelines share one layout, so a pass can switch pipelines without binding its
        // descriptor sets again.
        _phase0Pipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, shaderReferenceAsset, _renderer);
        _generateNormalPipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, normalShaderReference, _renderer);
        _generateGradientPipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, gradientShaderReference, _renderer);
        _finalizeGradientPipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, finalizeGradientShaderReference, _renderer);
        _generateColorPipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, colorShaderReference, _renderer);
        _reductionPhase1Pipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, reductionPhase1ShaderReference, _renderer);
        _reductionPhase2Pipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, reductionPhase2ShaderReference, _renderer);
        _normalizePipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, normalizeShaderReference, _renderer);
        _renderMapPipeline = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, renderMapShaderReference, _renderer);


        // The shared modifier shader is compiled once per modifier type with different macros.
        var proceduralModifiersShaderRef = ModLibrary.Get<ShaderReference>("ProceduralModifiers");

        for (var modifierType = 0; modifierType < NumModifierTypes; modifierType++)
        {
            var options = RenderCore.ShaderModuleUtils.CloneDefaultCompileOptions();
            // The macro is MODIFIER_ followed by the enum member's name in upper case; MAP is also
            // defined, with no value, for every variant.
            var macro = "MODIFIER_" + ((ProceduralModifiersRenderData.ModifierType)modifierType).ToString().ToUpper();
            var macroBytes = System.Text.Encoding.UTF8.GetBytes(macro);
            options.AddMacroDefinition("MAP"u8, ReadOnlySpan<byte>.Empty);
            options.AddMacroDefinition(macroBytes, ReadOnlySpan<byte>.Empty);
            _proceduralModifierPipelines[modifierType] = ComputePipelineWrapper.BuildPipeline(_phase0PipelineLayout, proceduralModifiersShaderRef, _renderer, null, options);
        }

        // Uniform buffer of ExporterUboStride bytes in host-visible, coherent memory, mapped once
        // and kept mapped until Dispose.
        _phase0Ubo = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "ExporterUbo",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            BufferSize = ExporterUboStride,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });
        _phase0UboMap = _phase0Ubo.Map();

        // Initial contents so the first dispatch reads a valid size; OnFrame overwrites it every
        // frame.
        _phase0UboMap.As<ExporterUbo>() = new ExporterUbo()
        {
            TextureSize = new int2(_mapWidth, _mapHeight),
            ViewportMinUv = new float2(0.0f, 0.0f),
            ViewportMaxUv = new float2(1.0f, 1.0f),
            LightingEnabled = 1,
            IsCubemap = _mapLayout == PlanetMapLayout.Cubemap ? 1 : 0,
            CubemapFaceId = _selectedCubemapFace,
        };

        // Tile count of reduction phase 1, which uses 16 x 16 workgroups. Example: 1024 x 512
        // gives 64 x 32 = 2048 tiles, and at two floats each a buffer of 16384 bytes.
        var numGroupsX = (_mapWidth + 15) / 16;
        var numGroupsY = (_mapHeight + 15) / 16;
        var totalGroups = numGroupsX * numGroupsY;
        var ssboSize = totalGroups * ByteSize.Of<float>(2); // Double float for min and max

        // Both buffers get the phase 1 size, because either one can hold a pass's output and no
        // later pass writes more values than phase 1.
        _reductionBufferA = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "ExporterReductionBufferA",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ssboSize,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        _reductionBufferB = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "ExporterReductionBufferB",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            BufferSize = ssboSize,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
        });

        for (var i = 0; i < _renderer.MaxFramesInFlight; i++)
        {
            // Per-frame sets put A at binding 7 and B at binding 8, the layout phase 1 of the
            // reduction runs with.
            CreateAndWriteDescriptorSet(ref _phase0DescriptorSets[i], false, ssboSize);
        }

        // The two ping-pong sets cover both directions of the phase 2 passes.
        CreateAndWriteDescriptorSet(ref _descriptorSetPingAb, false, ssboSize);
        CreateAndWriteDescriptorSet(ref _descriptorSetPingBa, true, ssboSize);
    }

    /// <summary>
    /// Allocates one exporter set from the pool and writes all ten bindings. swapSsbo false puts
    /// buffer A at binding 7 and B at binding 8, true reverses them. It also marks the resources as
    /// created, which allows Dispose to run.
    /// </summary>
    private unsafe void CreateAndWriteDescriptorSet(ref VkDescriptorSet dstSet, bool swapSsbo, ByteSize ssboSize)
    {
        dstSet = _device.AllocateDescriptorSet(_phase0DescriptorPool, _phase0DescriptorSetLayout);

        // Seven entries for the seven image and sampler bindings: bindings 1 to 6 sit at index
        // binding - 1 (0 to 5), and the sampler at binding 9 sits at 9 - 3 = 6, because bindings
        // 0, 7 and 8 are buffers with no entry here.
        var imageInfos = stackalloc VkDescriptorImageInfo[(int)ExporterBindingsLayout.Num - 3]; // -3 for UBO and the reduction ssbos
        // Storage images are declared in the General layout, which every generation pass
        // transitions into before it dispatches.
        imageInfos[(int)ExporterBindingsLayout.HeightTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _heightComputeImageView,
            ImageLayout = VkImageLayout.General
        };
        imageInfos[(int)ExporterBindingsLayout.NormalTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _normalImageView,
            ImageLayout = VkImageLayout.General
        };
        imageInfos[(int)ExporterBindingsLayout.GradientTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _gradientImageView,
            ImageLayout = VkImageLayout.General
        };
        imageInfos[(int)ExporterBindingsLayout.ColorTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _colorImageView,
            ImageLayout = VkImageLayout.General
        };
        // Sampled rather than storage, and declared read-only-optimal; Render rewrites this
        // binding each frame with the celestial's cubemap or streamed diffuse view.
        imageInfos[(int)ExporterBindingsLayout.PlanetColorTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _planetColorTexture.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
        };
        imageInfos[(int)ExporterBindingsLayout.MapTexture - 1] = new VkDescriptorImageInfo()
        {
            ImageView = _planetMapImageView,
            ImageLayout = VkImageLayout.General
        };
        // A Sampler descriptor uses only the Sampler field of the image info.
        imageInfos[(int)ExporterBindingsLayout.LinearRepeatSampler - 3] = new VkDescriptorImageInfo()
        {
            Sampler = _linearRepeatSampler
        };

        // Range is the unpadded struct size, even though the buffer itself is ExporterUboStride
        // bytes long.
        var bufferInfo = new VkDescriptorBufferInfo()
        {
            Buffer = _phase0Ubo.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ByteSize.Of<ExporterUbo>()
        };
        // swapSsbo decides which buffer lands at binding 7; ssboB below always takes the other
        // one.
        var ssboA = new VkDescriptorBufferInfo()
        {
            Buffer = swapSsbo ? _reductionBufferB.VkBuffer : _reductionBufferA.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ssboSize
        };
        var ssboB = new VkDescriptorBufferInfo()
        {
            Buffer = swapSsbo ? _reductionBufferA.VkBuffer : _reductionBufferB.VkBuffer,
            Offset = ByteSize.Zero,
            Range = ssboSize
        };
        // The pointers stored in these writes lead to imageInfos and to the local buffer infos,
        // all on this method's stack, which stay valid until UpdateDescriptorSets has consumed
        // them.
        Span<VkWriteDescriptorSet> writeDescriptorSets = stackalloc VkWriteDescriptorSet[(int)ExporterBindingsLayout.Num];
        writeDescriptorSets[(int)ExporterBindingsLayout.Ubo] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.UniformBuffer,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.Ubo,
            BufferInfo = &bufferInfo
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.HeightTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.HeightTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.HeightTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.NormalTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.NormalTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.NormalTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.GradientTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.GradientTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.GradientTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.ColorTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.ColorTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.ColorTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.PlanetColorTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.SampledImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.PlanetColorTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.PlanetColorTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.MapTexture] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageImage,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.MapTexture,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.MapTexture - 1)
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.ParallelReductionBufferA] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.ParallelReductionBufferA,
            BufferInfo = &ssboA
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.ParallelReductionBufferB] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.StorageBuffer,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.ParallelReductionBufferB,
            BufferInfo = &ssboB
        };
        writeDescriptorSets[(int)ExporterBindingsLayout.LinearRepeatSampler] = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.Sampler,
            DescriptorCount = 1,
            DstSet = dstSet,
            DstBinding = (int)ExporterBindingsLayout.LinearRepeatSampler,
            ImageInfo = imageInfos + ((int)ExporterBindingsLayout.LinearRepeatSampler - 3)
        };
        _device.UpdateDescriptorSets(writeDescriptorSets);
        _resourcesCreated = true;
    }
    /// <summary>
    /// Records the first generation stage into commandBuffer: the height, gradient and color base
    /// passes, one pass per terrain modifier, then gradient finalization. It binds the exporter set
    /// of frameIndex, so the uniform buffer and binding 5 must already hold this frame's values.
    /// The three images end in General with their writes made visible.
    /// </summary>
    public void ExportHeightColorGradient(CommandBuffer commandBuffer, Celestial celestial, Viewport inViewport, int frameIndex, ByteSize meshDynamicOffset)
    {
        // 8 x 8 workgroups, with the count rounded up to cover partial tiles; for example 1000 x
        // 500 gives 125 x 63 groups.
        const int localSizeX = 8;
        const int localSizeY = 8;
        var numGroupsX = (_mapWidth + localSizeX - 1) / localSizeX;
        var numGroupsY = (_mapHeight + localSizeY - 1) / localSizeY;

        // Covers every layer of the image, which is one for both layouts.
        VkImageSubresourceRange exportSubresourceRange = new()
        {
            AspectMask = VkImageAspectFlags.Color,
            BaseMipLevel = 0,
            LevelCount = 1,
            BaseArrayLayer = 0,
            LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
        };

        // Moves the three images from Undefined to General; Undefined allows the previous contents
        // to be discarded, so each run regenerates them fully.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.TopOfPipe,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    Image = _heightTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    Image = _gradientTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    Image = _colorTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                }
            ]
        );

        // The two dynamic offsets select the viewport's slice of the global bindings and this
        // celestial's slot in the mesh uniform buffer.
        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Compute,
            layout: _phase0PipelineLayout,
            firstSet: 0,
            descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _phase0DescriptorSets[frameIndex]],
            dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
        );
        // Local copy, because the modifier loop edits TextureMatrix.M44 and must leave
        // _pushConstData untouched for the other passes.
        var pushConstants = _pushConstData;
        commandBuffer.PushConstants(_phase0PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, pushConstants);
        // Base height pass; the gradient and color passes follow with the same bindings and push
        // constants.
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _phase0Pipeline);
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _generateGradientPipeline);
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _generateColorPipeline);
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        // Makes the base passes' writes visible to the modifier passes, which both read and write
        // these images.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _heightTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _gradientTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _colorTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.ShaderWrite
                }
            ]
        );

        // A celestial without modifier data records no modifier passes.
        var numModifiers = celestial.TerrainModifiersRenderData?.NumModifiers ?? 0;
        for (var i = 0; i < numModifiers; i++)
        {
            var noiseType = (int)celestial.TerrainModifiersRenderData!.ModifierRenderData[i].NoiseType;
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _proceduralModifierPipelines[noiseType]);
            // The modifier's index travels in the last element of the texture matrix; the third
            // modifier, for example, pushes 2.
            pushConstants.TextureMatrix.M44 = i;
            commandBuffer.PushConstants(_phase0PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, pushConstants);
            commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);
            // A barrier after every modifier, so each one sees the result of the one before it and
            // the modifiers take effect in list order.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader,
                VkPipelineStageFlags.ComputeShader,
                0,
                [],
                [],
                [
                    new VkImageMemoryBarrier()
                    {
                        OldLayout = VkImageLayout.General,
                        NewLayout = VkImageLayout.General,
                        Image = _heightTexture.Image,
                        SubresourceRange = exportSubresourceRange,
                        SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                        DstAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead
                    },
                    new VkImageMemoryBarrier()
                    {
                        OldLayout = VkImageLayout.General,
                        NewLayout = VkImageLayout.General,
                        Image = _gradientTexture.Image,
                        SubresourceRange = exportSubresourceRange,
                        SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                        DstAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead
                    },
                    new VkImageMemoryBarrier()
                    {
                        OldLayout = VkImageLayout.General,
                        NewLayout = VkImageLayout.General,
                        Image = _colorTexture.Image,
                        SubresourceRange = exportSubresourceRange,
                        SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                        DstAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead
                    }
                ]
            );
        }

        // Runs once, after all modifiers have been applied.
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _finalizeGradientPipeline);
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _gradientTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                    DstAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead
                }
            ]
        );

        // Leaves the three images in General for the passes recorded after this stage.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _heightTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _gradientTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                },
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _colorTexture.Image,
                    SubresourceRange = exportSubresourceRange,
                    SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                }
            ]
        );
    }

    /// <summary>
    /// Records the normal pass: transitions the normal image from Undefined to General, binds the
    /// frame's sets and dispatches 8 x 8 groups over the map. The closing barrier exposes the
    /// result to fragment sampling, later compute passes and transfer reads such as the copy in
    /// ExportMap.
    /// </summary>
    public void ExportNormal(CommandBuffer commandBuffer, Celestial celestial, Viewport inViewport, int frameIndex, ByteSize meshDynamicOffset)
    {
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.TopOfPipe,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    Image = _normalTexture.Image,
                    SubresourceRange = new VkImageSubresourceRange()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                    },
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                }
            ]
        );

        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Compute,
            layout: _phase0PipelineLayout,
            firstSet: 0,
            descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _phase0DescriptorSets[frameIndex]],
            dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
        );

        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _generateNormalPipeline);
        var pushConstants = _pushConstData;
        commandBuffer.PushConstants(_phase0PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, pushConstants);
        const int localSizeX = 8;
        const int localSizeY = 8;
        int numGroupsX = (_mapWidth + localSizeX - 1) / localSizeX;
        int numGroupsY = (_mapHeight + localSizeY - 1) / localSizeY;
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _normalTexture.Image,
                    SubresourceRange = new VkImageSubresourceRange()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                    },
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.TransferRead
                }
            ]
        );
    }

    /// <summary>
    /// Records the surface map pass into _planetMapTexture the same way. The closing barrier covers
    /// fragment and transfer reads while the layout stays General; Render or ExportMap then
    /// transitions it onward.
    /// </summary>
    public void RenderMap(CommandBuffer commandBuffer, Celestial celestial, Viewport inViewport, int frameIndex, ByteSize meshDynamicOffset)
    {
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.TopOfPipe,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.Undefined,
                    NewLayout = VkImageLayout.General,
                    Image = _planetMapTexture.Image,
                    SubresourceRange = new VkImageSubresourceRange()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                    },
                    SrcAccessMask = VkAccessFlags.None,
                    DstAccessMask = VkAccessFlags.ShaderWrite
                }
            ]
        );

        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Compute,
            layout: _phase0PipelineLayout,
            firstSet: 0,
            descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _phase0DescriptorSets[frameIndex]],
            dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
        );
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _renderMapPipeline);
        var pushConstants = _pushConstData;
        commandBuffer.PushConstants(_phase0PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, pushConstants);
        const int localSizeX = 8;
        const int localSizeY = 8;
        var numGroupsX = (_mapWidth + localSizeX - 1) / localSizeX;
        var numGroupsY = (_mapHeight + localSizeY - 1) / localSizeY;
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.Transfer,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _planetMapTexture.Image,
                    SubresourceRange = new VkImageSubresourceRange()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                    },
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.TransferRead
                }
            ]
        );
    }

    /// <summary>
    /// Finds the min and max of the height map in two phases. Phase 1 reduces each 16 x 16 tile
    /// into buffer A; each phase 2 pass then reduces groups of 256 values into the other buffer
    /// until one value is left. ping comes back true when the final value is in A and false when it
    /// is in B, which NormalizeHeightTexture needs to pick the right set.
    /// </summary>
    public void ParallelReduceMinMax(CommandBuffer commandBuffer, Viewport inViewport, Celestial celestial, int frameIndex, ByteSize meshDynamicOffset, out bool ping)
    {
        commandBuffer.BindDescriptorSets(
            pipelineBindPoint: VkPipelineBindPoint.Compute,
            layout: _phase0PipelineLayout,
            firstSet: 0,
            descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _phase0DescriptorSets[frameIndex]],
            dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
        );

        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _reductionPhase1Pipeline);

        // Must match the 16 x 16 tile size used to size the reduction buffers in
        // CreateGenerationPass.
        const int localSizeX = 16;
        const int localSizeY = 16;
        var numGroupsX = (_mapWidth + localSizeX - 1) / localSizeX;
        var numGroupsY = (_mapHeight + localSizeY - 1) / localSizeY;
        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [new VkBufferMemoryBarrier()
            {
                SrcAccessMask = VkAccessFlags.ShaderWrite,
                DstAccessMask = VkAccessFlags.ShaderRead,
                Buffer = _reductionBufferA.VkBuffer,
                Offset = ByteSize.Zero,
                Size = VK.WHOLE_SIZE
            }],
            []
        );

        // ping true means the next pass takes its input from A and writes B.
        ping = true;

        // Example at 1024 x 512: 2048 tiles; the first pass writes 8 values into B, the second
        // writes 1 value into A, and the loop ends with ping true. A map of 16 x 16 or smaller has
        // one tile, skips the loop and keeps its result in A.
        var numElements = numGroupsX * numGroupsY;

        while (numElements > 1)
        {
            // 256 elements per workgroup, rounded up: 2048 elements need 8 groups, 8 elements need
            // 1.
            var numWorkGroupsX = (numElements + 256 - 1) / 256;
            var pushConstant = numElements;
            // The element count is pushed at offset 0, over the start of the frame's push
            // constants.
            commandBuffer.PushConstants(_phase0PipelineLayout, VkShaderStageFlags.Compute, ByteSize.Zero, pushConstant);
            commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _reductionPhase2Pipeline);

            // ping true binds PingAb (A at 7, B at 8) and false binds PingBa, so the buffer
            // written by the previous pass always sits at binding 7.
            if (ping)
            {
                commandBuffer.BindDescriptorSets(
                    pipelineBindPoint: VkPipelineBindPoint.Compute,
                    layout: _phase0PipelineLayout,
                    firstSet: 0,
                    descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _descriptorSetPingAb],
                    dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
                );
            }
            else
            {
                commandBuffer.BindDescriptorSets(
                    pipelineBindPoint: VkPipelineBindPoint.Compute,
                    layout: _phase0PipelineLayout,
                    firstSet: 0,
                    descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _descriptorSetPingBa],
                    dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
                );
            }

            commandBuffer.Dispatch(numWorkGroupsX, 1, 1);
            // Guards the buffer this pass wrote, which is B when ping is true and A otherwise.
            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader,
                VkPipelineStageFlags.ComputeShader,
                0,
                [],
                [new VkBufferMemoryBarrier()
                {
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead,
                    Buffer = ping ? _reductionBufferB.VkBuffer : _reductionBufferA.VkBuffer,
                    Offset = ByteSize.Zero,
                    Size = VK.WHOLE_SIZE
                }],
                []
            );

            ping = !ping;
            // Each pass shrinks the count by a factor of up to 256, rounded up.
            numElements = numWorkGroupsX;
        }

        // After the last flip, ping true means the last write went to A.
        var resultBuffer = ping ? _reductionBufferB : _reductionBufferA;

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.ComputeShader,
            0,
            [],
            [new VkBufferMemoryBarrier()
            {
                SrcAccessMask = VkAccessFlags.ShaderWrite,
                DstAccessMask = VkAccessFlags.ShaderRead,
                Buffer = resultBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Size = VK.WHOLE_SIZE
            }],
            []
        );
    }

    /// <summary>
    /// Rescales the height map with the reduced min/max. ping true (result in A) binds PingBa and
    /// false (result in B) binds PingAb, so in both cases the final value sits at binding 8. The
    /// closing barrier exposes the height image to fragment sampling and transfer reads.
    /// </summary>
    private void NormalizeHeightTexture(CommandBuffer commandBuffer, Viewport inViewport, Celestial celestial, int frameIndex, ByteSize meshDynamicOffset, bool ping)
    {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Compute, _normalizePipeline);

        if (ping)
        {
            commandBuffer.BindDescriptorSets(
                pipelineBindPoint: VkPipelineBindPoint.Compute,
                layout: _phase0PipelineLayout,
                firstSet: 0,
                descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _descriptorSetPingBa],
                dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
            );
        }
        else
        {
            commandBuffer.BindDescriptorSets(
                pipelineBindPoint: VkPipelineBindPoint.Compute,
                layout: _phase0PipelineLayout,
                firstSet: 0,
                descriptorSets: [GlobalShaderBindings.DescriptorSet, celestial.MeshSets[frameIndex], _descriptorSetPingAb],
                dynamicOffsets: [(ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index), (ByteSize32)meshDynamicOffset]
            );
        }

        const int localSizeX = 8;
        const int localSizeY = 8;
        var numGroupsX = (_mapWidth + localSizeX - 1) / localSizeX;
        var numGroupsY = (_mapHeight + localSizeY - 1) / localSizeY;

        commandBuffer.Dispatch(numGroupsX, numGroupsY, 1);

        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader | VkPipelineStageFlags.Transfer,
            0,
            [],
            [],
            [
                new VkImageMemoryBarrier()
                {
                    OldLayout = VkImageLayout.General,
                    NewLayout = VkImageLayout.General,
                    Image = _heightTexture.Image,
                    SubresourceRange = new VkImageSubresourceRange()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        BaseMipLevel = 0,
                        LevelCount = 1,
                        BaseArrayLayer = 0,
                        LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                    },
                    SrcAccessMask = VkAccessFlags.ShaderWrite,
                    DstAccessMask = VkAccessFlags.ShaderRead | VkAccessFlags.TransferRead
                }
            ]
        );
    }

    /// <summary>
    /// Creates one image of the given format and size with storage, sampled, transfer and color
    /// attachment usage, plus a 2D-array view over every layer for the compute shaders and a 2D
    /// view per layer for ImGui. A cube view type marks the image as cube-compatible. The caller
    /// owns all returned objects, which Dispose destroys.
    /// </summary>
    private static void CreateTexture(Renderer renderer, string name, int width, int height, VkFormat format, PlanetMapLayoutInfo layoutInfo, out SimpleVkTexture texture, out VkImageView imageView, out VkImageView[] imGuiImageViews)
    {
        var imageLayers = layoutInfo.LayerCount;
        var useCube = layoutInfo.ViewType == VkImageViewType.ImageCube ? true : false;

        var tex = new SimpleVkTexture(
            "Terrain - Planet Map Exporter - Out texture",
            renderer.Allocator,
            width,
            height,
            depth: 1,
            mipLevels: 1,
            format: format,
            arrayLayers: imageLayers,
            cubeMap: useCube,
            flags: VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Sampled | VkImageUsageFlags.Storage);

        var device = renderer.Device;

        var imageViewCI = new VkImageViewCreateInfo()
        {
            Image = tex.Image,
            ViewType = VkImageViewType.Image2DArray,
            Format = tex.Format,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                LayerCount = imageLayers,
                BaseArrayLayer = 0
            },
            Components = Presets.Components.Default.Value
        };

        imageView = device.CreateImageView(ref imageViewCI);

        // R32Sfloat, the height format, is swizzled to R, R, R with alpha 1 so ImGui draws it as
        // opaque gray instead of red; other formats keep the default mapping.
        imageViewCI = new VkImageViewCreateInfo()
        {
            Image = tex.Image,
            ViewType = VkImageViewType.Image2D,
            Format = tex.Format,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                LayerCount = 1,
                BaseArrayLayer = 0
            },
            Components = format == VkFormat.R32Sfloat ? new VkComponentMapping() { R = VkComponentSwizzle.R, G = VkComponentSwizzle.R, B = VkComponentSwizzle.R, A = VkComponentSwizzle.One } : Presets.Components.Default.Value
        };

        imGuiImageViews = new VkImageView[imageLayers];
        // One view per layer; with the one-layer layouts this yields a single view over layer 0.
        for (int i = 0; i < imageLayers; i++)
        {
            imageViewCI.SubresourceRange = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                LayerCount = 1,
                BaseArrayLayer = i
            };
            imGuiImageViews[i] = renderer.Device.CreateImageView(ref imageViewCI);
        }

        texture = tex;
    }

    /// <summary>
    /// Moves the height, normal, gradient and color images from General to ShaderReadOnlyOptimal,
    /// the layout their ImGui ids were registered with. It does nothing while disabled, exporting
    /// or awaiting a rebuild, the same states in which DrawMap shows nothing. Render transitions
    /// the surface map image itself.
    /// </summary>
    public void UpdateBuffersForImGui(CommandBuffer commandBuffer)
    {
        if (!Enabled)
            return;

        if (_pendingExport || _rebuildRequired)
            return;

        var heightLayout = new VkImageMemoryBarrier()
        {
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Image = _heightTexture.Image,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
            },
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.ShaderRead
        };

        var normalLayout = new VkImageMemoryBarrier()
        {
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Image = _normalTexture.Image,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
            },
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.ShaderRead
        };

        var gradientLayout = new VkImageMemoryBarrier()
        {
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Image = _gradientTexture.Image,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
            },
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.ShaderRead
        };

        var colorLayout = new VkImageMemoryBarrier()
        {
            OldLayout = VkImageLayout.General,
            NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Image = _colorTexture.Image,
            SubresourceRange = new VkImageSubresourceRange()
            {
                AspectMask = VkImageAspectFlags.Color,
                BaseMipLevel = 0,
                LevelCount = 1,
                BaseArrayLayer = 0,
                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
            },
            SrcAccessMask = VkAccessFlags.ShaderWrite,
            DstAccessMask = VkAccessFlags.ShaderRead
        };

        // Each barrier waits for compute writes before fragment-stage reads, which is where ImGui
        // samples the images.
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader,
            0, [], [], [heightLayout]
        );
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader,
            0, [], [], [normalLayout]
        );
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader,
            0, [], [], [gradientLayout]
        );
        commandBuffer.PipelineBarrier(
            VkPipelineStageFlags.ComputeShader,
            VkPipelineStageFlags.FragmentShader,
            0, [], [], [colorLayout]
        );
    }

    /// <summary>
    /// Per-frame update that must run before Render: applies finished exports, performs a pending
    /// rebuild, then stores the push constants and rewrites the shared uniform buffer with the
    /// current size, UV rectangle, lighting, layout and face.
    /// </summary>
    public void OnFrame(Celestial celestial, PlanetRenderer.PushConstData data)
    {
        // Drained first, so _pendingExport is already cleared before this frame's Render and
        // OnDrawUI.
        while (_finalizeTasks.Count > 0)
        {
            var task = _finalizeTasks.Dequeue();
            switch (task)
            {
                case FinalizeTask.ExportCompleted:
                    _pendingExport = false;
                    break;
            }
        }

        // Rebuild waits for the device to idle and recreates every resource, so ids and views
        // handed out before this point are replaced.
        if (_rebuildRequired)
        {
            // ResNative uses the last window size: a 900 x 600 window gives 900 x 600 textures, or
            // 900 x 900 for a cubemap once Rebuild squares it.
            var rebuildWidth = _mapWidth;
            var rebuildHeight = _mapHeight;
            if (_viewportResolution != ViewportResolution.ResNative)
                ViewportResolutionToSize(_viewportResolution, out rebuildWidth, out rebuildHeight);
            else
            {
                rebuildWidth = (int)_imGuiArea.X;
                rebuildHeight = (int)_imGuiArea.Y;
            }

            Rebuild(rebuildWidth, rebuildHeight);
            _rebuildRequired = false;
        }

        // Kept for the generation passes recorded later in this frame.
        _pushConstData = data;

        // Writes straight into mapped coherent memory; ExportMap also writes this buffer, with the
        // export size and face.
        _phase0UboMap.As<ExporterUbo>() = new ExporterUbo()
        {
            TextureSize = new int2(_mapWidth, _mapHeight),
            ViewportMinUv = _viewportMin,
            ViewportMaxUv = _viewportMax,
            LightingEnabled = _mapLightingEnabled,
            IsCubemap = _mapLayout == PlanetMapLayout.Cubemap ? 1 : 0,
            CubemapFaceId = _selectedCubemapFace,
        };

    }

    /// <summary>
    /// Records the frame's work for the nearby celestial into commandBuffer. It returns early when
    /// the celestial has no mesh slot or a rebuild is pending. With an export pending it runs
    /// ExportMap, which records into its own staging command buffers; otherwise it refreshes
    /// binding 5 and records the full preview chain, ending with every image in
    /// ShaderReadOnlyOptimal for ImGui.
    /// </summary>
    public unsafe void Render(CommandBuffer commandBuffer, Celestial nearbyCelestial, Viewport viewport, int frameIndex)
    {
        var celestialIndex = _parentRenderer.MeshUboSlot(nearbyCelestial);
        if (celestialIndex == -1 || _rebuildRequired)
            return;

        if (_pendingExport)
        {
            ExportMap(nearbyCelestial, viewport, frameIndex, _mapType);
        }
        else
        {
            // Byte offset of this celestial's slot in the mesh uniform buffer, where slots are
            // laid out frame by frame. Example: 3 celestials, frame 1, slot 2 gives 3 * 1 + 2 = 5
            // strides.
            var meshOffset = (_parentRenderer.NumCelestials * frameIndex + celestialIndex) * _parentRenderer.MeshUboStride;
            var cubemapRef = nearbyCelestial.BodyTemplate.DiffuseReference;
            // Falls back to an empty cubemap when the body has no diffuse texture or its texture
            // is not a cubemap, so the template never supplies a 2D view to the cube binding.
            if (cubemapRef == null)
                cubemapRef = TextureReference.EmptyCubemap;
            if (!cubemapRef.TextureAsset.Texture.IsCubemap) cubemapRef = TextureReference.EmptyCubemap;
            // Remembered so descriptor sets made by a later rebuild start from this texture.
            _planetColorTexture = cubemapRef;
            var planetColorView = cubemapRef.ImageView;
            var streamer = _parentRenderer.TextureStreamer;
            // A streamed diffuse view, when the streamer has one, replaces the template's view for
            // this frame only; _planetColorTexture still holds the template texture.
            if (streamer != null && streamer.TryGetDiffuseView(nearbyCelestial, out var streamedDiffuse))
            {
                planetColorView = streamedDiffuse;
            }
            VkDescriptorImageInfo imageInfo = new VkDescriptorImageInfo()
            {
                ImageView = planetColorView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            };
            var planetColorImageWrite = new VkWriteDescriptorSet()
            {
                DescriptorType = VkDescriptorType.SampledImage,
                DescriptorCount = 1,
                DstSet = _phase0DescriptorSets[frameIndex],
                DstBinding = (int)ExporterBindingsLayout.PlanetColorTexture,
                ImageInfo = &imageInfo
            };
            // Touches only this frame's set; the other frames' sets keep the view they were last
            // given.
            _device.UpdateDescriptorSets([planetColorImageWrite]);

            // Height, gradient and color come first, then the normal and surface map passes, then
            // the min/max reduction and normalization of the height image.
            ExportHeightColorGradient(commandBuffer, nearbyCelestial, viewport, frameIndex, meshOffset);
            ExportNormal(commandBuffer, nearbyCelestial, viewport, frameIndex, meshOffset);
            RenderMap(commandBuffer, nearbyCelestial, viewport, frameIndex, meshOffset);
            ParallelReduceMinMax(commandBuffer, viewport, nearbyCelestial, frameIndex, meshOffset, out var ping);
            // Recorded after RenderMap, so any read of the height image by that pass happens
            // before normalization.
            NormalizeHeightTexture(commandBuffer, viewport, nearbyCelestial, frameIndex, meshOffset, ping);

            // The surface map is transitioned here because UpdateBuffersForImGui covers only the
            // other four images.
            var mapLayout = new VkImageMemoryBarrier()
            {
                OldLayout = VkImageLayout.General,
                NewLayout = VkImageLayout.ShaderReadOnlyOptimal,
                Image = _planetMapTexture.Image,
                SubresourceRange = new VkImageSubresourceRange()
                {
                    AspectMask = VkImageAspectFlags.Color,
                    BaseMipLevel = 0,
                    LevelCount = 1,
                    BaseArrayLayer = 0,
                    LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                },
                SrcAccessMask = VkAccessFlags.ShaderWrite,
                DstAccessMask = VkAccessFlags.ShaderRead
            };

            commandBuffer.PipelineBarrier(
                VkPipelineStageFlags.ComputeShader,
                VkPipelineStageFlags.FragmentShader,
                0, [], [], [mapLayout]
            );

            UpdateBuffersForImGui(commandBuffer);
        }
    }

    /// <summary>
    /// Fixed preview sizes are 2:1 and ResNative returns the last window size; squaring for
    /// cubemaps happens later in Rebuild.
    /// </summary>
    private void ViewportResolutionToSize(ViewportResolution resolution, out int width, out int height)
    {
        switch (resolution)
        {
            case ViewportResolution.Res256:
                width = 256;
                height = 128;
                break;
            case ViewportResolution.Res512:
                width = 512;
                height = 256;
                break;
            case ViewportResolution.Res1024:
                width = 1024;
                height = 512;
                break;
            case ViewportResolution.Res2048:
                width = 2048;
                height = 1024;
                break;
            case ViewportResolution.ResNative:
                width = (int)_imGuiArea.X;
                height = (int)_imGuiArea.Y;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution, null);
        }
    }

    /// <summary>
    /// Example: Res8192 gives 8192 x 4096 for equirectangular and 8192 x 8192 for cubemap; unknown
    /// values throw.
    /// </summary>
    private void ExportResolutionToSize(ExportResolution resolution, out int width, out int height)
    {
        switch (resolution)
        {
            case ExportResolution.Res256:
                width = 256;
                height = 128;
                break;
            case ExportResolution.Res512:
                width = 512;
                height = 256;
                break;
            case ExportResolution.Res1024:
                width = 1024;
                height = 512;
                break;
            case ExportResolution.Res2048:
                width = 2048;
                height = 1024;
                break;
            case ExportResolution.Res4096:
                width = 4096;
                height = 2048;
                break;
            case ExportResolution.Res8192:
                width = 8192;
                height = 4096;
                break;
            case ExportResolution.Res16384:
                width = 16384;
                height = 8192;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(resolution), resolution, null);
        }

        if (_mapLayout == PlanetMapLayout.Cubemap)
        {
            height = width;
        }
    }

    /// <summary>
    /// Draws the exporter window each UI frame. Nothing is drawn while an export is pending,
    /// because ExportMap rebuilds and replaces the ImGui ids. Closing the window clears Enabled and
    /// releases the GPU resources at once. The map fills the content width and is half as tall for
    /// equirectangular, square for cubemap.
    /// </summary>
    public void OnDrawUI()
    {
        if (_pendingExport)
        {
            return;
        }

        var size = new float2(1536, 860);
        ImGui.SetNextWindowSize(size, ImGuiCond.Appearing);

        // Enabled is passed by ref so the close button clears it.
        ImGui.Begin(Name, ref Enabled, ImGuiWindowFlags.MenuBar | ImGuiWindowFlags.NoCollapse);
        if (!Enabled)
        {
            Dispose();
            ImGui.End();
            return;
        }

        DrawRibbon();
        DrawControls();

        var avail = ImGui.GetContentRegionAvail();
        var regionWidth = avail.X;
        // Example: 1200 pixels of width give a 1200 x 600 map for equirectangular and 1200 x 1200
        // for cubemap.
        var regionHeight = _mapLayout == PlanetMapLayout.Equirectangular ? regionWidth / 2 : regionWidth;
        var resolution = new float2(regionWidth, regionHeight);
        // Checked before the map is drawn, so a finished resize schedules its rebuild for the next
        // OnFrame.
        ProcessResize();
        DragAndZoomViewport(resolution);
        DrawMap(resolution);
        // Records the whole window size, not the map region; ResNative rebuilds use this value.
        _imGuiArea = ImGui.GetWindowSize();
        ImGui.End();
    }

    /// <summary>
    /// The Export button only sets the flag; the export itself runs inside the next Render.
    /// </summary>
    private void DrawControls()
    {
        if (ImGui.Button("Export"))
        {
            _pendingExport = true;
        }

        ImGui.SameLine(0, -1);
        // Shows the estimate for the selected export resolution and map type.
        var mb = CalculateMemoryFootprintMb();
        ImGui.Text("VRAM Required: " + mb + " MiB");
    }

    /// <summary>
    /// Estimates memory for an export in MiB, B_TO_MB being 1024 x 1024 bytes. Per pixel it counts
    /// 4 bytes for height, 8 for normal, gradient and color, and 12 for the surface map. Example:
    /// 4096 x 2048 is 8,388,608 pixels, so a height export needs 32 MiB and a surface map 96 MiB; a
    /// cubemap doubles the pixel count, counting one face.
    /// </summary>
    private float CalculateMemoryFootprintMb()
    {
        const float B_TO_MB = 1.048576e6f;

        ExportResolutionToSize(_exportResolution, out var w, out var h);
        // long keeps the product exact at 16384 x 8192, which is 134,217,728 pixels; the byte
        // totals are then held as float.
        var numPixels = (long)w * h;

        var totalBytes = 0.0f;
        switch (_mapType)
        {
            case PlanetMapType.Height: totalBytes = numPixels * sizeof(float); break;
            case PlanetMapType.Normal: totalBytes = numPixels * 4 + numPixels * 4; break;
            case PlanetMapType.Gradient: totalBytes = numPixels * 4 + numPixels * 4; break;
            case PlanetMapType.Color: totalBytes = numPixels * 4 + numPixels * 4; break;
            case PlanetMapType.SurfaceMap: totalBytes = numPixels * 4 + numPixels * 4 + numPixels * 4; break;
        }
        return totalBytes / B_TO_MB;
    }

    /// <summary>
    /// Detects a drag on one of the window's four corners or four borders by comparing ImGui's
    /// active id. While a drag lasts _dragging stays true; on the first frame after it ends the new
    /// size is stored and, under ResNative, a rebuild is scheduled, so textures are recreated once
    /// per resize rather than every frame.
    /// </summary>
    private void ProcessResize()
    {
        var size = ImGui.GetWindowSize();
        var resizingThisFrame = false;

        var window = ImGui.Internal.GetCurrentWindow();

        var id = ImGui.Internal.GetActiveID();

        for (var i = 0; i < 4; i++)
        {
            if (id == ImGui.Internal.GetWindowResizeCornerID(window, i))
            {
                resizingThisFrame = true;
                break;
            }
        }

        if (!resizingThisFrame)
        {
            for (var i = 0; i < 4; i++)
            {
                if (id == ImGui.Internal.GetWindowResizeBorderID(window, (ImGuiDir)i))
                {
                    resizingThisFrame = true;
                    break;
                }
            }
        }

        if (resizingThisFrame)
        {
            _dragging = true;
        }
        else
        {
            if (_dragging)
            {
                _imGuiArea = size;
                if (_viewportResolution == ViewportResolution.ResNative)
                    _rebuildRequired = true;
            }

            _dragging = false;
        }
    }

    /// <summary>
    /// True while a window resize drag is in progress, as seen by ProcessResize.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// Menu bar handlers. Layout and preview resolution changes set _rebuildRequired because they
    /// change texture shape; lighting, export resolution, map type and cube face need no rebuild,
    /// since they are read through the uniform buffer, at export time or at draw time.
    /// </summary>
    private void DrawRibbon()
    {
        if (ImGui.BeginMenuBar())
        {
            if (ImGui.BeginMenu("View"))
            {
                var lightingEnabled = _mapLightingEnabled == 1;
                // Offered only for the surface map; a click flips the stored 1/0 value.
                if (_mapType == PlanetMapType.SurfaceMap && ImGui.MenuItem("Day-Night Cycle", null, lightingEnabled))
                    _mapLightingEnabled = lightingEnabled ? 0 : 1;
                if (ImGui.BeginMenu("Map Layout"))
                {
                    for (var i = 0; i < MapLayouts.Length; i++)
                    {
                        var isSelected = (int)_mapLayout == i;
                        if (ImGui.MenuItem(MapLayouts.Names[i], null, isSelected))
                        {
                            // Also changes the image's cube flag and aspect, which only a rebuild
                            // can apply.
                            _mapLayout = (PlanetMapLayout)i;
                            _rebuildRequired = true;
                        }
                    }
                    ImGui.EndMenu();
                }

                if (ImGui.BeginMenu("Viewport Resolution"))
                {
                    for (var i = 0; i < ViewportResolutions.Length; i++)
                    {
                        var isSelected = (int)_viewportResolution == i;
                        if (ImGui.MenuItem(ViewportResolutions.Names[i], null, isSelected))
                        {
                            _viewportResolution = (ViewportResolution)i;
                            _rebuildRequired = true;
                        }
                    }
                    ImGui.EndMenu();
                }

                if (ImGui.BeginMenu("Export Resolution"))
                {
                    for (var i = 0; i < ExportResolutions.Length; i++)
                    {
                        var isSelected = (int)_exportResolution == i;
                        // No rebuild here; ExportMap applies the export resolution when it runs.
                        if (ImGui.MenuItem(ExportResolutions.Names[i], null, isSelected))
                            _exportResolution = (ExportResolution)i;
                    }
                    ImGui.EndMenu();
                }

                ImGui.EndMenu();
            }

            if (ImGui.BeginMenu("Map Type"))
            {
                for (var i = 0; i < PlanetMapTypes.Length; i++)
                {
                    var isSelected = (int)_mapType == i;
                    // All five images are generated each frame, so switching type only changes
                    // which one DrawMap shows.
                    if (ImGui.MenuItem(PlanetMapTypes.Names[i], null, isSelected))
                        _mapType = (PlanetMapType)i;
                }

                ImGui.EndMenu();
            }

            // Face selection exists only for cubemaps; switching back to equirectangular resets it
            // to face 0.
            if (_mapLayout == PlanetMapLayout.Cubemap)
            {
                if (ImGui.BeginMenu("Cubemap Face"))
                {
                    for (var i = 0; i < _cubemapFaces.Length; i++)
                    {
                        var isSelected = _selectedCubemapFace == i;
                        if (ImGui.MenuItem(_cubemapFaces.Names[i], null, isSelected))
                            _selectedCubemapFace = i;
                    }

                    ImGui.EndMenu();
                }
            }
            else
            {
                _selectedCubemapFace = 0;
            }

            ImGui.EndMenuBar();
        }
    }

    /// <summary>
    /// Shows the selected map's first layer stretched to regionSize; skipped while a rebuild or
    /// export is pending, when the ImGui ids are about to be replaced.
    /// </summary>
    private void DrawMap(float2 regionSize)
    {
        if (_rebuildRequired || _pendingExport)
            return;

        const int index = 0;

        switch (_mapType)
        {
            case PlanetMapType.Height:
                ImGui.ImageWithBg(HeightImGuiIds[index], regionSize);
                break;
            case PlanetMapType.Normal:
                ImGui.ImageWithBg(NormalImGuiIds[index], regionSize);
                break;
            case PlanetMapType.Gradient:
                ImGui.ImageWithBg(GradientImGuiIds[index], regionSize);
                break;
            case PlanetMapType.Color:
                ImGui.ImageWithBg(ColorImGuiIds[index], regionSize);
                break;
            case PlanetMapType.SurfaceMap:
                ImGui.ImageWithBg(PlanetMapImGuiIds[index], regionSize);
                break;
        }
    }

    /// <summary>
    /// Updates the visible UV rectangle from mouse drag and zoom over the map area; OnFrame sends
    /// it to the shaders on the next frame.
    /// </summary>
    private void DragAndZoomViewport(float2 imGuiArea)
    {
        Viewport.CreateDraggableZoomableViewport(imGuiArea, out _viewportMin, out _viewportMax);
    }

    /// <summary>
    /// Recreates every GPU resource at a new size. Cubemaps force a square, so 1024 x 512 becomes
    /// 1024 x 1024. It waits for the device to go idle before Dispose so no submitted work still
    /// uses the old objects, and every view, id and descriptor set is replaced.
    /// </summary>
    private void Rebuild(int width, int height)
    {
        if (_mapLayout == PlanetMapLayout.Cubemap)
        {
            height = width;
        }

        _mapWidth = width;
        _mapHeight = height;
        _device.WaitIdle();
        Dispose();
        CreateGenerationPass();
    }

    /// <summary>
    /// Renders and writes one file per face, six for cubemaps and one otherwise, at the export
    /// resolution. It rebuilds the resources at that size, then for each face records the stages
    /// mapType needs into a one-time command buffer, copies layer 0 into a host-visible staging
    /// buffer and saves it. Afterwards it rebuilds at the preview size and queues ExportCompleted,
    /// which the next OnFrame uses to clear _pendingExport.
    /// </summary>
    private void ExportMap(Celestial celestial, Viewport inViewport, int frameIndex, PlanetMapType mapType)
    {
        var celestialIndex = _parentRenderer.MeshUboSlot(celestial);
        if (celestialIndex == -1)
        {
            return;
        }

        // Six faces for cubemaps, each rendered separately through CubemapFaceId into the single
        // layer.
        var numLayers = _mapLayout == PlanetMapLayout.Cubemap ? 6 : 1;

        _device.WaitIdle();
        ExportResolutionToSize(_exportResolution, out var newWidth, out var newHeight);
        Rebuild(newWidth, newHeight);

        for (var i = 0; i < numLayers; i++)
        {
            // Also feeds CubemapFaceId and the file name; after a cubemap export it is left at 5.
            _selectedCubemapFace = i;
            var image = _heightTexture;
            var format = _planetMapFormats[mapType];
            // Bytes per texel in the staging buffer: 4 for R32Sfloat and R8G8B8A8Unorm, 8 for
            // R16G16B16A16Sfloat.
            var layerSize = ByteSize.Of<float>();


            switch (mapType)
            {
                case PlanetMapType.Height:
                    image = _heightTexture;
                    layerSize = ByteSize.Of<float>();
                    break;
                case PlanetMapType.Normal:
                    image = _normalTexture;
                    layerSize = ByteSize.Of(4); // 4 unsigned bytes
                    break;
                case PlanetMapType.Gradient:
                    image = _gradientTexture;
                    layerSize = ByteSize.Of(8); // 4 fp16 floats
                    break;
                case PlanetMapType.Color:
                    image = _colorTexture;
                    layerSize = ByteSize.Of(4);
                    break;
                case PlanetMapType.SurfaceMap:
                    image = _planetMapTexture;
                    layerSize = ByteSize.Of(4); // 4 unsigned bytes
                    break;
            }

            // Example: a 4096 x 2048 gradient export needs 4096 * 2048 * 8 = 67,108,864 bytes.
            var bufferSize = newWidth * newHeight * layerSize;
            var stagingBuffer = _renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo()
            {
                Name = "StagingBuffer",
                BufferSize = bufferSize,
                BufferUsage = VkBufferUsageFlags.TransferDst,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            // The staging buffer is mapped and read only after this block closes and the pool is
            // disposed, so the recorded copy depends on that disposal.
            using (var stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.GraphicsAndCompute, 1))
            {
                var commandBuffer = stagingPool.NextCommandBuffer();
                commandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
                // Uses the export size and the current face, overwriting the preview values
                // OnFrame wrote.
                _phase0UboMap.As<ExporterUbo>() = new ExporterUbo()
                {
                    TextureSize = new int2(newWidth, newHeight),
                    ViewportMinUv = _viewportMin,
                    ViewportMaxUv = _viewportMax,
                    LightingEnabled = _mapLightingEnabled,
                    IsCubemap = _mapLayout == PlanetMapLayout.Cubemap ? 1 : 0,
                    CubemapFaceId = _selectedCubemapFace,
                };

                // Same slot offset formula as in Render.
                var celestialMeshDynamicOffset = (_parentRenderer.NumCelestials * frameIndex + celestialIndex) * _parentRenderer.MeshUboStride;

                // Recorded for every map type; Gradient and Color need nothing beyond this stage.
                ExportHeightColorGradient(commandBuffer, celestial, inViewport, frameIndex, celestialMeshDynamicOffset);

                switch (mapType)
                {
                    case PlanetMapType.Height:
                        // Height maps are normalized before the copy; SaveR32FloatAsR16UnormPgm
                        // then clamps whatever it receives to 0 to 1.
                        ParallelReduceMinMax(commandBuffer, inViewport, celestial, frameIndex, celestialMeshDynamicOffset, out var ping);
                        NormalizeHeightTexture(commandBuffer, inViewport, celestial, frameIndex, celestialMeshDynamicOffset, ping);
                        layerSize = ByteSize.Of<float>();
                        break;
                    case PlanetMapType.Normal:
                        ExportNormal(commandBuffer, celestial, inViewport, frameIndex, celestialMeshDynamicOffset);
                        layerSize = ByteSize.Of(4);
                        break;
                    case PlanetMapType.Gradient:
                        layerSize = ByteSize.Of(8); // 4 fp16 floats
                        break;
                    case PlanetMapType.SurfaceMap:
                        // The surface map pass is recorded after the normal pass.
                        ExportNormal(commandBuffer, celestial, inViewport, frameIndex, celestialMeshDynamicOffset);
                        RenderMap(commandBuffer, celestial, inViewport, frameIndex, celestialMeshDynamicOffset);
                        layerSize = ByteSize.Of(4); // 4 unsigned bytes
                        break;
                }

                // General to TransferSrcOptimal for the copy, waiting for all compute reads and
                // writes.
                commandBuffer.PipelineBarrier(
                    VkPipelineStageFlags.ComputeShader,
                    VkPipelineStageFlags.Transfer,
                    0,
                    [],
                    [],
                    [
                        new VkImageMemoryBarrier()
                        {
                            OldLayout = VkImageLayout.General,
                            NewLayout = VkImageLayout.TransferSrcOptimal,
                            Image = image.Image,
                            SubresourceRange = new VkImageSubresourceRange()
                            {
                                AspectMask = VkImageAspectFlags.Color,
                                BaseMipLevel = 0,
                                LevelCount = 1,
                                BaseArrayLayer = 0,
                                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                            },
                            SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.ShaderRead,
                            DstAccessMask = VkAccessFlags.TransferRead
                        }
                    ]
                );

                // Row length and image height of 0 mean the buffer is tightly packed to the image
                // extent; only layer 0 is copied, which is the one layer the images have.
                var copyRegion = new VkBufferImageCopy()
                {
                    BufferOffset = ByteSize.Zero,
                    BufferRowLength = 0,
                    BufferImageHeight = 0,
                    ImageSubresource = new VkImageSubresourceLayers()
                    {
                        AspectMask = VkImageAspectFlags.Color,
                        MipLevel = 0,
                        BaseArrayLayer = 0,
                        LayerCount = 1
                    },
                    ImageOffset = new VkOffset3D()
                    {
                        X = 0,
                        Y = 0,
                        Z = 0
                    },
                    ImageExtent = new VkExtent3D()
                    {
                        Width = newWidth,
                        Height = newHeight,
                        Depth = 1
                    }
                };

                commandBuffer.CopyImageToBuffer(image.Image, VkImageLayout.TransferSrcOptimal, stagingBuffer.VkBuffer, [copyRegion]);

                // Returns the image to General so later compute passes find it in the layout their
                // descriptors declare.
                commandBuffer.PipelineBarrier(
                    VkPipelineStageFlags.Transfer,
                    VkPipelineStageFlags.ComputeShader,
                    0,
                    [],
                    [],
                    [
                        new VkImageMemoryBarrier()
                        {
                            OldLayout = VkImageLayout.TransferSrcOptimal,
                            NewLayout = VkImageLayout.General,
                            Image = image.Image,
                            SubresourceRange = new VkImageSubresourceRange()
                            {
                                AspectMask = VkImageAspectFlags.Color,
                                BaseMipLevel = 0,
                                LevelCount = 1,
                                BaseArrayLayer = 0,
                                LayerCount = _planetMapLayoutInfos[_mapLayout].LayerCount
                            },
                            SrcAccessMask = VkAccessFlags.TransferRead,
                            DstAccessMask = VkAccessFlags.ShaderWrite
                        }
                    ]
                );

                commandBuffer.End();
            }

            var mappedStaging = stagingBuffer.Map();
            // Sized the same as the staging buffer: width * height * texel bytes.
            var pixels = new byte[(ulong)(newWidth * newHeight * layerSize)];
            mappedStaging.AsSpan<byte>().CopyTo(pixels);

            // Files go into a folder named after the celestial id, created on demand.
            var exportPath = Path.Combine(ExportsFolderPath, celestial.Id);
            if (!Directory.Exists(exportPath))
                Directory.CreateDirectory(exportPath);
            // Name pattern: <id>_<map type>, plus _<face> for cubemaps, as in
            // <id>_Height_NegY.pgm; the type part comes from the selected _mapType.
            var exportFileBase = $"{celestial.Id}_{_mapType.ToString()}";
            if (_mapLayout == PlanetMapLayout.Cubemap) exportFileBase += $"_{GetFaceFromIndex(_selectedCubemapFace)}";

            switch (mapType)
            {
                case PlanetMapType.Height:
                    var fileHeightOut = Path.Combine(exportPath, exportFileBase + ".pgm");
                    // Height is written as 16-bit grayscale PGM; every other type as a 32-bit BMP
                    // converted from the texture's format.
                    SaveR32FloatAsR16UnormPgm(fileHeightOut, newWidth, newHeight, pixels);
                    break;
                case PlanetMapType.Normal:
                    var fileNormalOut = Path.Combine(exportPath, exportFileBase + ".bmp");
                    SaveBmp(fileNormalOut, newWidth, newHeight, pixels, format);
                    break;
                case PlanetMapType.Gradient:
                    var fileGradientOut = Path.Combine(exportPath, exportFileBase + ".bmp");
                    SaveBmp(fileGradientOut, newWidth, newHeight, pixels, format);
                    break;
                case PlanetMapType.Color:
                    var fileColorOut = Path.Combine(exportPath, exportFileBase + ".bmp");
                    SaveBmp(fileColorOut, newWidth, newHeight, pixels, format);
                    break;
                case PlanetMapType.SurfaceMap:
                    var fileSurfaceMapOut = Path.Combine(exportPath, exportFileBase + ".bmp");
                    SaveBmp(fileSurfaceMapOut, newWidth, newHeight, pixels, format);
                    break;
            }

            // Unmapped and freed per face, so one staging buffer exists at a time.
            mappedStaging.Unmap();
            stagingBuffer.Dispose();
        }

        // Back to the preview size; under ResNative this is the last window size.
        ViewportResolutionToSize(_viewportResolution, out newWidth, out newHeight);
        Rebuild(newWidth, newHeight);
        // _pendingExport stays true until the next OnFrame dequeues this task.
        _finalizeTasks.Enqueue(FinalizeTask.ExportCompleted);
    }

    /// <summary>
    /// Names match the CubemapFace order; any other index gives Unknown.
    /// </summary>
    private string GetFaceFromIndex(int faceIndex)
    {
        switch (faceIndex)
        {
            case 0:
                return "PosX";
            case 1:
                return "NegX";
            case 2:
                return "PosY";
            case 3:
                return "NegY";
            case 4:
                return "PosZ";
            case 5:
                return "NegZ";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Schedules a rebuild only when the value changes; the rebuild itself happens in the next
    /// OnFrame.
    /// </summary>
    public void SetViewportResolution(ViewportResolution res)
    {
        if (_viewportResolution == res)
            return;
        _viewportResolution = res;
        _rebuildRequired = true;
    }

    /// <summary>
    /// Writes an uncompressed 32-bit bottom-up BMP with a 54-byte header. Inputs may be R32Sfloat
    /// (gray), R32G32B32A32Sfloat, R16G16B16A16Sfloat or R8G8B8A8Unorm; float channels are clamped
    /// to 0 to 1 and scaled by 255 with truncation, so 0.5 becomes 127 and negatives become 0. The
    /// alpha byte of each pixel is left 0. Another format, or a pixel array of the wrong length,
    /// throws before the file is opened.
    /// </summary>
    public static unsafe void SaveBmp(string path, int width, int height, byte[] pixelData, VkFormat format)
    {
        int sourcePixelSize;
        int targetBytesPerPixel = 4; // BGRA

        switch (format)
        {
            case VkFormat.R32Sfloat:
                sourcePixelSize = sizeof(float);
                break;
            case VkFormat.R32G32B32A32Sfloat:
                sourcePixelSize = sizeof(float) * 4;
                break;
            case VkFormat.R16G16B16A16Sfloat:
                sourcePixelSize = sizeof(Half) * 4;
                break;
            case VkFormat.R8G8B8A8Unorm:
                sourcePixelSize = 4;
                break;
            default:
                throw new NotSupportedException($"Unsupported format: {format}");
        }

        // Example: 1024 x 512 RGBA16F data must be 1024 * 512 * 8 = 4,194,304 bytes.
        if (pixelData.Length != width * height * sourcePixelSize)
            throw new ArgumentException($"Pixel data size does not match width*height*sourcePixelSize for {format}.");

        // Bitmap lines are aligned to 4-byte boundaries
        int bytesPerRow = (width * targetBytesPerPixel + 3) & ~3;

        // With 4 bytes per pixel the row is already a multiple of 4, so no padding is added: width
        // 1024 gives 4096 bytes per row, 512 rows give 2,097,152 bytes and a file of 2,097,206.
        int rowSize = bytesPerRow;
        int imageSize = rowSize * height;
        int totalSize = 54 + imageSize; // Header is 54 bytes for BITMAPINFOHEADER

        // fixed pins pixelData while the rows are read through raw pointers.
        fixed (byte* pData = pixelData)
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var bw = new BinaryWriter(fs))
        {
            // Bitmap Header (BITMAPFILEHEADER - 14 bytes)
            bw.Write((byte)'B');
            bw.Write((byte)'M');
            // File size in bytes, header included; BinaryWriter writes ints little-endian, as BMP
            // expects.
            bw.Write(totalSize);
            bw.Write((short)0); // Reserved1
            bw.Write((short)0); // Reserved2
            bw.Write(54);       // OffsetBits

            // Bitmap Info Header (BITMAPINFOHEADER - 40 bytes)
            bw.Write(40); // Size
            bw.Write(width);
            // A positive height marks the rows as stored bottom-up, matching the reversed row
            // order below.
            bw.Write(height);
            bw.Write((short)1); // Planes
            bw.Write((short)(targetBytesPerPixel * 8)); // BitCount
            bw.Write(0); // Compression
            // Size of the pixel data alone, without the header.
            bw.Write(imageSize);
            bw.Write(2835); // XPelsPerMeter (72 DPI)
            bw.Write(2835); // YPelsPerMeter (72 DPI)
            bw.Write(0); // ClrUsed
            bw.Write(0); // ClrImportant

            // Reused for every row; its fourth byte per pixel is never written and stays 0.
            var row = new byte[bytesPerRow];

            // Bitmaps are stored bottom-up
            for (int y = 0; y < height; y++)
            {
                // Source rows are read last to first, so the texture's top row ends up at the top
                // of the displayed image.
                int sourceY = height - 1 - y;

                // Pointer to start of current source row
                byte* pSourceRow = pData + sourceY * width * sourcePixelSize;

                for (int x = 0; x < width; x++)
                {
                    byte r, g, b;

                    switch (format)
                    {
                        case VkFormat.R32Sfloat:
                            float val = *((float*)pSourceRow + x);
                            // Example: 0.75 gives 191.25, truncated to 191.
                            byte gray = (byte)(Math.Clamp(val, 0f, 1f) * 255.0f);
                            b = gray;
                            g = gray;
                            r = gray;
                            break;
                        case VkFormat.R32G32B32A32Sfloat:
                            var pixelPtrFloat = (float*)pSourceRow + x * 4;
                            r = (byte)(Math.Clamp(pixelPtrFloat[0], 0f, 1f) * 255.0f);
                            g = (byte)(Math.Clamp(pixelPtrFloat[1], 0f, 1f) * 255.0f);
                            b = (byte)(Math.Clamp(pixelPtrFloat[2], 0f, 1f) * 255.0f);
                            break;
                        case VkFormat.R16G16B16A16Sfloat:
                            // Half reads for the gradient format, where each pixel is 8 bytes.
                            var pixelPtrHalf = (Half*)pSourceRow + x * 4;
                            r = (byte)(Math.Clamp((float)pixelPtrHalf[0], 0f, 1f) * 255.0f);
                            g = (byte)(Math.Clamp((float)pixelPtrHalf[1], 0f, 1f) * 255.0f);
                            b = (byte)(Math.Clamp((float)pixelPtrHalf[2], 0f, 1f) * 255.0f);
                            break;
                        case VkFormat.R8G8B8A8Unorm:
                            var pixelPtr = pSourceRow + x * 4;
                            r = pixelPtr[0];
                            g = pixelPtr[1];
                            b = pixelPtr[2];
                            // Alpha is dropped for BMP
                            break;
                        default:
                            throw new NotSupportedException();
                    }

                    // BMP stores the channels in B, G, R order.
                    var index = x * targetBytesPerPixel;
                    row[index] = b;
                    row[index + 1] = g;
                    row[index + 2] = r;
                }

                // Write the converted row
                bw.Write(row, 0, bytesPerRow);
            }
        }
    }

    /// <summary>
    /// Writes a binary 16-bit PGM: the ASCII header P5, width, height and maximum 65535, then each
    /// pixel as a big-endian unsigned 16-bit value. Input must be R32Sfloat data of exactly width *
    /// height * 4 bytes, or it throws. Rows are written top to bottom in source order.
    /// </summary>
    public static unsafe void SaveR32FloatAsR16UnormPgm(string path, int width, int height, byte[] pixelData)
    {
        var sourcePixelSize = 4; // Input is always R32Sfloat

        if (pixelData.Length != width * height * sourcePixelSize)
            throw new ArgumentException($"Pixel data size mismatch.");

        fixed (byte* pData = pixelData)
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var bw = new BinaryWriter(fs))
        {
            // PGM Header: P5 (Binary PGM) -> Width Height -> MaxVal
            bw.Write(System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n65535\n"));

            // Reinterprets the byte array as floats in place; the length check above guarantees
            // width * height of them.
            float* floatPtr = (float*)pData;
            for (int i = 0; i < width * height; i++)
            {
                // Assuming 0.0 - 1.0 input, map to 0 - 65535
                float val = floatPtr[i];
                val = Math.Clamp(val, 0f, 1f);
                // Clamped, scaled and rounded: 0.5 gives 32767.5 + 0.5 = 32768, 1.0 gives 65535,
                // and anything below 0 gives 0.
                ushort norm = (ushort)(val * 65535.0f + 0.5f);

                // PGM 16-bit is Big Endian (MSB first)
                bw.Write((byte)((norm >> 8) & 0xFF));
                // Example: 32768 is written as 0x80 followed by 0x00.
                bw.Write((byte)(norm & 0xFF));
            }
        }
    }

    /// <summary>
    /// Releases every resource made by CreateGenerationPass after waiting for the device to idle.
    /// ImGui ids are removed before the views they reference are destroyed, and views before their
    /// images. Destroying the pool frees all descriptor sets allocated from it. Clearing
    /// _resourcesCreated makes repeated calls do nothing until the next CreateGenerationPass.
    /// </summary>
    public void Dispose()
    {
        if (!_resourcesCreated) return;
        _device.WaitIdle();

        // All five id and view arrays have the same length, the layout's layer count.
        for (var i = 0; i < HeightImGuiIds.Length; i++)
        {
            ImGuiBackend.Vulkan.RemoveTexture(HeightImGuiIds[i]);
            ImGuiBackend.Vulkan.RemoveTexture(NormalImGuiIds[i]);
            ImGuiBackend.Vulkan.RemoveTexture(GradientImGuiIds[i]);
            ImGuiBackend.Vulkan.RemoveTexture(ColorImGuiIds[i]);
            ImGuiBackend.Vulkan.RemoveTexture(PlanetMapImGuiIds[i]);

            _device.DestroyImageView(_heightImGuiViews[i]);
            _device.DestroyImageView(_normalImGuiViews[i]);
            _device.DestroyImageView(_gradientImGuiViews[i]);
            _device.DestroyImageView(_colorImGuiViews[i]);
            _device.DestroyImageView(_planetMapImGuiViews[i]);
        }

        // The storage views go before their images are disposed below.
        _device.DestroyImageView(_heightComputeImageView);
        _device.DestroyImageView(_normalImageView);
        _device.DestroyImageView(_gradientImageView);
        _device.DestroyImageView(_colorImageView);
        _device.DestroyImageView(_planetMapImageView);

        _heightTexture.Dispose();
        _normalTexture.Dispose();
        _gradientTexture.Dispose();
        _colorTexture.Dispose();
        _planetMapTexture.Dispose();

        // Unmapped before the buffer is disposed.
        _phase0UboMap.Unmap();
        _phase0Ubo.Dispose();

        _reductionBufferA.Dispose();
        _reductionBufferB.Dispose();

        _device.DestroyDescriptorSetLayout((VkDescriptorSetLayout)_phase0DescriptorSetLayout);
        _device.DestroyPipelineLayout(_phase0PipelineLayout);
        _device.DestroyPipeline(_phase0Pipeline);
        _device.DestroyPipeline(_generateNormalPipeline);
        _device.DestroyPipeline(_generateGradientPipeline);
        _device.DestroyPipeline(_finalizeGradientPipeline);
        _device.DestroyPipeline(_generateColorPipeline);
        _device.DestroyPipeline(_renderMapPipeline);
        _device.DestroyPipeline(_reductionPhase1Pipeline);
        _device.DestroyPipeline(_reductionPhase2Pipeline);
        _device.DestroyPipeline(_normalizePipeline);
        // Destroys all twelve modifier variants.
        foreach (var pipeline in _proceduralModifierPipelines) _device.DestroyPipeline(pipeline);

        _device.DestroySampler(_linearRepeatSampler);

        _device.DestroyDescriptorPool((VkDescriptorPool)_phase0DescriptorPool);
        _resourcesCreated = false;
    }
}
