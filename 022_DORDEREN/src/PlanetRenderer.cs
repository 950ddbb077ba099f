/*
 * Drives terrain rendering for the celestial nearest the camera. The constructor preloads a fixed
 * set of terrain textures and allocates the GPU resources. These are per-frame compute output
 * buffers, plus host-mapped uniform and biome storage buffers sized by walking every billboarded
 * celestial. It then builds descriptor layouts and pipelines for the shading pass, the compute
 * mesh pass and the sun-shadow depth pass. Each frame, OnFrame picks a mesh LOD from altitude and
 * builds a snapped billboard rotation that turns the mesh toward the camera's direction from the
 * planet centre. It then composes the mesh and texture matrices into _pushConstant, which
 * RenderSunShadow and the exporter read later, so OnFrame must run first. The last billboard
 * forward and up vectors persist across calls and are shared by OnFrame and
 * GetRenderBillboardMatrix. The Rebuild methods destroy and recreate pipelines when settings
 * change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering.Lighting;
using RenderCore;
using Utils = DORDEREN.Rendering.Utils;
using System.Diagnostics.CodeAnalysis;
using DORDEREN.Rendering;
using Double3 = Ellatix.Numerics.double3;
using Double4x4 = Ellatix.Numerics.double4x4;
using Matrix4x4 = Ellatix.Numerics.double4x4;
using Float4x4 = Ellatix.Numerics.float4x4;
using Float4 = Ellatix.Numerics.float4;
using Float2 = Ellatix.Numerics.float2;
using Quat = Ellatix.Numerics.floatQuat;

namespace DORDEREN;

public partial class PlanetRenderer : IDisposable
{
    //-----------------------------------------------------------
    // Procedural Terrain Shader Debug Modes
    //-----------------------------------------------------------
    public enum PlanetShaderDebugMode : int
    {
        /// <summary>
        /// Each value is written as a 4-byte int into PlanetUbo.DebugMode, so these numbers are
        /// what the uniform buffer carries; renumbering changes which view a stored setting
        /// selects.
        /// </summary>
        Off = 0,
        BiomeId = 1,
        BiomeControl = 2,
        Diffuse = 3,
        Normal = 4,
        Roughness = 5,
        Metalness = 6,
        AmbientOcclusion = 7,
        Slope = 8,
        TextureSampleHeatmap = 9,
        HeightQuantization = 10,
    }

    private static readonly StringEnumCollection<PlanetShaderDebugMode> DebugModeOptions = new(valueCase: true);

    /// <summary>
    /// A mutable static shared by all instances. OnFrame rotates it by the celestial's Cce2Ccf
    /// quaternion and passes it as the cameraUp argument of GetBillboardRotation. It only has an
    /// effect when the origin-snap path runs.
    /// </summary>
    public static Double3 MESH_TO_CCF = new(0, 0, -1);

    /// <summary>
    /// Chooses the billboard path for every instance: true takes
    /// GetBillboardRotationTangentSnapped, false takes the origin-snap grid inside
    /// GetBillboardRotation.
    /// </summary>
    public static bool BillboardTangentSnap = true;

    /// <summary>
    /// Tile factor for textures during generation
    /// </summary>
    private double GetDistanceTilingFactor(int uvLevel)
    {
        // uvLevel 1 gives lod 0 and a factor of 3^0 = 1. Each further level divides by 3, so
        // uvLevel 3 gives 3^-2 = 1/9, while uvLevel 0 gives lod -1 and a factor of 3.
        int lod = -1 + uvLevel;
        return Math.Pow(3, -lod);
    }

    private readonly Core.Renderer _renderer;
    private readonly GpuTextureSystem _textureSystem;
    /// <summary>
    /// Not readonly because RebuildGroundClutterResources may replace it with a new instance, or
    /// dispose it and set it to null when ground clutter is turned off.
    /// </summary>
    private GroundClutterRenderer _groundClutterRenderer;

    public GpuTextureSystem TextureSystem => _textureSystem;

    // Rendering pipelines & Shader Stages
    private VkPipeline _wire;
    private VkPipeline _solid;
    private VkPipeline _meshVertexPreparePipeline;
    private VkPipeline _meshVertexFinalizePipeline;
    private VkPipeline _meshNormalPipeline;
    public bool Wireframe;
    private string Name => nameof(PlanetRenderer);
    private readonly VkPipelineLayout _renderPipelineLayout;
    private readonly VkPipelineLayout _meshPipelineLayout;
    private VertexInput _meshVertexInput;

    // Buffers
    private readonly BufferEx _renderUbo;
    private readonly BufferEx _meshUbo;
    private readonly BufferEx _uvOffsetsBuffer;
    private readonly BufferEx _uvOffsetsStagingBuffer;
    private readonly BufferEx _biomeDataBuffer;
    private readonly BufferEx _biomeMaterialBuffer;
    private readonly BufferEx _proceduralModifiersBuffer;

    // Slots by celestial
    private readonly Dictionary<Celestial, int> _renderUboSlot;
    private readonly Dictionary<Celestial, int> _meshUboSlot;
    /// <summary>
    /// Both lookups return -1 for a celestial that has no slot. RenderSunShadow adds the render
    /// slot to NumCelestials * frameIndex to find that celestial's uniform block for the frame.
    /// </summary>
    public int RenderUboSlot(Celestial celestial) => _renderUboSlot.GetValueOrDefault(celestial, -1);
    public int MeshUboSlot(Celestial celestial) => _meshUboSlot.GetValueOrDefault(celestial, -1);

    /// <summary>
    /// Byte offsets into the biome data, biome material and procedural modifier buffers.
    /// ComputeBufferResourceCounts fills them for billboarded celestials only.
    /// </summary>
    private readonly Dictionary<Celestial, ByteSize> _biomeDataSlot;
    private readonly Dictionary<Celestial, ByteSize> _biomeMaterialSlot;
    private readonly Dictionary<Celestial, ByteSize> _proceduralModifierSlot;
    private CelestialTextureStreamer _textureStreamer;
    public CelestialTextureStreamer TextureStreamer => _textureStreamer;

    /// <summary>
    /// Falls back to image view 0 of the celestial's render data in two cases: when no streamer
    /// exists, or when the streamer returns null for this celestial.
    /// </summary>
    public VkImageView GetHeightView(Celestial celestial)
        => _textureStreamer?.GetHeightView(celestial) ?? celestial.RenderData.Value.GetImageView(0);

    // Memory-mapped views of the CPU data.
    private readonly MappedMemory _renderUboMap;
    /// <summary>
    /// Each view is mapped once in the constructor and stays mapped. Every mapped buffer is
    /// allocated HostCoherent, so CPU writes through these views need no explicit flush.
    /// </summary>
    private readonly MappedMemory _meshUboMap;
    private readonly MappedMemory _biomeDataMap;
    private readonly MappedMemory _biomeMaterialsMap;
    private readonly MappedMemory _proceduralModifiersMap;
    private readonly MappedMemory _uvOffsetsStagingMap;

    private ShaderStages _renderShaderStages;
    private readonly IRenderPassInfo _renderPassInfo;

    // Descriptors
    private readonly DescriptorPoolEx _renderDescriptorPool;
    private readonly DescriptorPoolEx _meshDescriptorPool;
    private readonly DescriptorSetLayoutEx _renderDescriptorSetLayout;
    private readonly DescriptorSetLayoutEx _meshDescriptorSetLayout;

    public VkDescriptorSetLayout GetRenderDescriptorSetLayout() => _renderDescriptorSetLayout;
    public DescriptorSetLayoutEx RenderDescriptorSetLayout => _renderDescriptorSetLayout;
    public DescriptorSetLayoutEx MeshDescriptorSetLayout => _meshDescriptorSetLayout;

    // Samplers
    private readonly VkSampler _linearRepeatSampler;
    private readonly VkSampler _pointRepeatSampler;
    private readonly VkSampler _linearClampSampler;

    /// <summary>
    /// Eight 4-byte fields, 32 bytes in total. Pack = 16 only caps alignment, and no field needs
    /// more than 4, so no padding is inserted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    public struct BiomeMaterial
    {
        public int diffuseId;
        public int normalId;
        public int aoRoughMetalId;
        public int displacementId;
        public float textureTiling;
        public float diffuseScale;
        public float normalScale;
        public float displacementScale;
    }

    /// <summary>
    /// Five used fields plus three padding floats bring each entry to 32 bytes, the same size as
    /// BiomeMaterial and a multiple of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    public struct BiomeRenderData
    {
        public uint groundMaterialId;
        public uint slopeMaterialId;
        public float slopeBlendStrength;
        public float slopeBlendContrast;
        public float slopeBlendBias;
        float _padding0;
        float _padding1;
        float _padding2;
    }

    /// <summary>
    /// Pack = 1 removes implicit padding, so offsets are the plain running sum of field sizes. The
    /// 24 four-byte fields end at 96, Cce2CcfMatrix spans 96 to 160, and the four ring scalars take
    /// 160 to 176. RingNormal starts at 176, for 192 bytes in all, and both the matrix and
    /// RingNormal land on 16-byte boundaries. Inserting or reordering a field shifts every later
    /// offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PlanetUbo
    {
        public float Radius;
        public float HeightScale;
        public int CelestialIndex;
        public float NormalStrength;
        public int BiomeCount;
        public float BiomeBlendStrength;
        public float TessellationEdgeLengthPixels;
        public float TessellationFactor;
        public float TessellationRangeMeters;
        public float DetailFadeStartMeters;
        public float DetailFadeEndMeters;
        public float UseAtmosphereLighting;
        public float TanMeanSlopeRoughnessRadians;
        public uint ColorMapId;
        public uint NormalMapId;
        public uint BiomeIdMapId;
        public uint BiomeControlMapId;
        public uint ScatteringMapId;
        public uint SurgeMapId;
        public float HapkeMeanAlbedo;
        public float MeanDiffuseLuminosity;
        public PlanetShaderDebugMode DebugMode;
        public float OceanLevel;
        public float OceanMaxVisibleDepth;
        public Float4x4 Cce2CcfMatrix;
        public int UseRingShadows;
        public float RingInnerRadius;
        public float RingOuterRadius;
        public int RingTextureId;
        public Float4 RingNormal;
    }

    /// <summary>
    /// Explicit padding keeps the vector fields 16-byte aligned under Pack = 1. The nine leading
    /// scalars take 36 bytes, and the three pads reach 48, where LutTexelSize starts.
    /// CelestialIndex sits at 56 and _padding3 at 60. The four anchor vectors then sit at 64, 80,
    /// 96 and 112, for 128 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MeshUbo
    {
        public float Radius;
        public float OneOverRadius;
        public float MaxHeight;
        public float MinHeight;
        public int NumVertices;
        public int BiomeCount;
        public float BiomeBlendStrength;
        public int ProceduralModifierCount;
        public float BaseGradientStrength;
        public float _padding0;
        public float _padding1;
        public float _padding2;
        public Float2 LutTexelSize;
        public int CelestialIndex;
        private float _padding3;
        public Float4 DirAnchorHi;
        public Float4 DirAnchorLo;
        public Float4 DirAnchorUvHi;
        public Float4 DirAnchorUvLo;
    }

    /// <summary>
    /// Written by OnFrame and read by RenderSunShadow and the exporter. If OnFrame has not run yet
    /// in a frame, they receive the previous frame's matrices.
    /// </summary>
    private PushConstData _pushConstant;

    /// <summary>
    /// Two 64-byte float matrices. Size = 128 fixes the struct at the same 128 bytes that both
    /// push-constant ranges declare through SizeOf&lt;Float4x4&gt;() * 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 128)]
    public struct PushConstData
    {
        public Float4x4 MeshMatrix;
        public Float4x4 TextureMatrix;
    }

    private readonly VkPushConstantRange _renderPushConstantRange;
    private readonly VkPushConstantRange _meshPushConstantRange;

    /// <summary>
    /// Acts as the frame stride in every per-frame uniform and UV-offset buffer: each frame holds
    /// NumCelestials consecutive blocks.
    /// </summary>
    public readonly int NumCelestials;

    public readonly ByteSize PlanetUboStride;
    public readonly ByteSize MeshUboStride;
    public readonly ByteSize UvOffsetsBufferStride;
    public const int NUM_VERTICES_PER_THREAD = 1;
    /// <summary>
    /// With these two values, one compute group covers 64 * 1 = 64 vertices.
    /// </summary>
    public const int MESH_GEN_THREAD_GROUP_SIZE = 64;

    /// <summary>
    /// Set by OnFrame from the camera's altitude over the nearby celestial. GetMesh applies it to
    /// whatever celestial it is given.
    /// </summary>
    private int _meshLodIndex;
    public int MeshLodIndex => _meshLodIndex;
    private const int MIN_LOD = -1;

    public GroundClutterRenderer GroundClutterRenderer => _groundClutterRenderer;


    /// <summary>
    /// Billboard state carried from call to call: the last snapped forward and the up that goes
    /// with it. GetBillboardRotation reads and writes both through ref parameters, and OnFrame and
    /// GetRenderBillboardMatrix share the same pair.
    /// </summary>
    private Double3? _billboardUpVector;
    private Double3? _lastBillboardFwd;
    /// <summary>
    /// Cleared at the start of OnFrame and set there when the snapped billboard forward changed.
    /// OnFrameGroundClutter forwards it to the ground clutter renderer.
    /// </summary>
    public bool BillboardSnapThisFrame;

    // Local Matrix = Vector3[i] * LocalMeshMatrix
    public Float4x4 LocalMeshMatrix;

    // Local MESH TO CCF Matrix
    public Float4x4 MeshMatrix;

    // Local CCF, but mesh space
    public Float4x4 RotationMatrix;

    public Float4x4 TextureMatrix;

    public bool SelfShadow;

    public Dictionary<Celestial, int> CelestialIndices;

    private readonly PlanetMapExporter _planetExporter;
    private readonly BiomeMapsExporter _biomeExporter;
    private PlanetFrustumCulling _planetFrustumCulling;

    /// <summary>
    /// The steps run in dependency order. The slot dictionaries must exist before
    /// ComputeBufferResourceCounts fills them, and the per-frame arrays before
    /// CreateMeshGenerationBuffers fills them. The descriptor set layouts must exist before the
    /// pipeline layouts and pipelines built on them.
    /// </summary>
    public PlanetRenderer(Core.Renderer renderer, int frameCount)
    {
        _renderer = renderer;
        _textureSystem = Program.Instance.TextureSystem;
        var textures = new List<string>
        {
            "ad765337-448f-4d86-8c7f-af39a6df144a", // Grass01 Albedo
            "58e4aa85-886b-4ba9-9cd8-29d175960ea8", // Grass01 Normal
            "4c5160f9-15eb-4b07-bf11-77054443423b", // Rock01  Albedo
            "16101c25-0c89-4d5d-8adc-d07672ba7a56", // Rock01  Normal
            "7030f7a7-a8fa-465b-8aa4-eeae92b599ff", // Sand01  Albedo
            "cab3364c-641c-48a4-9b1f-7e0e54d93a38", // Sand01  Normal
            "98795838-d2bf-423a-abed-7f82fb53eaff", // Snow01  Albedo
            "520e3046-b67c-4218-8a12-730b9302a27c", // Snow01  Normal
            "7ede643e-dce0-4576-9003-dbe54950a5bd", // Mud01  Albedo
            "768b061a-a63a-4523-ad25-27dae145c5c0", // Mud01  Normal
            "eba2c62a-c01d-4d7b-899a-236407fffa69", // ScarredRock01  Albedo
            "6ad5f0a3-00ff-4a78-9bb8-4bf020b1e531", // ScarredRock01  Normal
        };
        // Each asset name goes through GetOrLoad once here, and the returned handles are
        // discarded.
        foreach (var texture in textures) _textureSystem.GetOrLoad((AssetName)texture);

        _renderUboSlot = new Dictionary<Celestial, int>();
        _meshUboSlot = new Dictionary<Celestial, int>();
        _biomeDataSlot = new Dictionary<Celestial, ByteSize>();
        _biomeMaterialSlot = new Dictionary<Celestial, ByteSize>();
        _proceduralModifierSlot = new Dictionary<Celestial, ByteSize>();

        // Create samplers using preset configurations
        _linearRepeatSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerLinearRepeat);

        _linearClampSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerLinearClamped);
        // Starts from the point-clamped preset and overrides all three address modes, so the
        // result is point filtering with repeat addressing.
        _pointRepeatSampler = _renderer.Device.CreateSampler(Presets.Sampler.SamplerPointClamped with { AddressModeU = VkSamplerAddressMode.Repeat, AddressModeV = VkSamplerAddressMode.Repeat, AddressModeW = VkSamplerAddressMode.Repeat });

        _planetExporter = new PlanetMapExporter(renderer, this);
        _biomeExporter = new BiomeMapsExporter(renderer, this);

        // Walks every Astronomical in the universe. Only billboarded celestials get biome and
        // modifier slots and add to the three sizes used for the storage buffers below.
        ComputeBufferResourceCounts(Universe.GetAll<Celestial>(), out var biomeBufferSize, out var biomeMaterialBufferSize,
            out var proceduralModifierBufferSize);

        // Allocate per-frame GPU buffers for terrain rendering & compute.
        _renderableVertexBuffers = new BufferEx[frameCount];
        _renderableNormalBuffers = new BufferEx[frameCount];
        _renderableColorBuffers = new BufferEx[frameCount];
        _heightAndGradientBuffers = new BufferEx[frameCount];
        _cullingIndexBuffers = new BufferEx[frameCount];
        CreateMeshGenerationBuffers(renderer, frameCount);
        _groundClutterRenderer = new GroundClutterRenderer(renderer, this, _renderer);

        // Ubo buffer stores data for both the mesh and shading.
        _renderUbo = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "RenderUbo",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = NumCelestials * frameCount * PlanetUboStride
        });

        _meshUbo = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo()
        {
            Name = "MeshUbo",
            BufferUsage = VkBufferUsageFlags.UniformBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = NumCelestials * frameCount * MeshUboStride
        });

        _uvOffsetsBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "UvOffsetBuffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = NumCelestials * frameCount * UvOffsetsBufferStride
        });

        // Same size and usage as _uvOffsetsBuffer. Of the two, only this staging buffer is mapped
        // below.
        _uvOffsetsStagingBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "UvOffsetStagingBuffer",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = NumCelestials * frameCount * UvOffsetsBufferStride
        });

        // Not multiplied by frameCount: each billboarded celestial owns one region of this buffer
        // at its _biomeDataSlot offset, shared by all frames.
        _biomeDataBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "BiomeData",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = biomeBufferSize
        });

        _biomeMaterialBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "BiomeMaterial",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = biomeMaterialBufferSize
        });

        _proceduralModifiersBuffer = _renderer.Device.CreateBuffer(new BufferEx.CreateInfo
        {
            Name = "ProceduralModifiers",
            BufferUsage = VkBufferUsageFlags.StorageBuffer,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            BufferSize = proceduralModifierBufferSize
        });

        _renderUboMap = _renderUbo.Map();
        _meshUboMap = _meshUbo.Map();
        _biomeDataMap = _biomeDataBuffer.Map();
        _biomeMaterialsMap = _biomeMaterialBuffer.Map();
        _proceduralModifiersMap = _proceduralModifiersBuffer.Map();
        _uvOffsetsStagingMap = _uvOffsetsStagingBuffer.Map();

        // Build shader stages

        _renderShaderStages = BuildShaderStages(_renderer.Device);
        _renderPassInfo = new LegacyRenderPassInfo(_renderer.MainRenderPass);

        var renderDescriptors = new List<VkDescriptorSetLayoutBinding>();

        unsafe
        {
            // Bindings 0 and 1 are arrays of NUM_RENDER_BASE_TEXTURES combined image samplers.
            // Binding 0 is visible to the fragment and both tessellation stages, and binding 1 to
            // the tessellation stages only. Binding 2 is a single fragment storage image, and
            // bindings 3 to 5 are storage buffers seen by the vertex, fragment and tessellation
            // stages.
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(0, VkDescriptorType.CombinedImageSampler,
                VkShaderStageFlags.Fragment | VkShaderStageFlags.TessellationControl |
                VkShaderStageFlags.TessellationEvaluation, CelestialRenderData.NUM_RENDER_BASE_TEXTURES));
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(1, VkDescriptorType.CombinedImageSampler,
                VkShaderStageFlags.TessellationControl | VkShaderStageFlags.TessellationEvaluation,
                CelestialRenderData.NUM_RENDER_BASE_TEXTURES));
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(2, VkDescriptorType.StorageImage,
                VkShaderStageFlags.Fragment, 1));
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(3, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment | VkShaderStageFlags.TessellationControl |
                VkShaderStageFlags.TessellationEvaluation));
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(4, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment | VkShaderStageFlags.TessellationControl |
                VkShaderStageFlags.TessellationEvaluation));
            renderDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(5, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment | VkShaderStageFlags.TessellationControl |
                VkShaderStageFlags.TessellationEvaluation));
        }

        // Create descriptor set layout using builder
        _renderDescriptorSetLayout =
            _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = CollectionsMarshal.AsSpan(renderDescriptors) });

        // Create Vulkan descriptor pool using builder
        _renderDescriptorPool = CreateDescriptorPool(_renderDescriptorSetLayout, frameCount);

        // Create pipeline layout with a push constant range for per-frame data.
        var pushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment | VkShaderStageFlags.TessellationControl |
                         VkShaderStageFlags.TessellationEvaluation,
            Offset = 0,
            Size = (uint)Marshal.SizeOf<Float4x4>() * 2
        };
        _renderPushConstantRange = pushConstantRange;
        _renderPipelineLayout = _renderer.Device.CreatePipelineLayout([_renderDescriptorSetLayout], [_renderPushConstantRange]);

        // Runs only after the shader stages and the pipeline layout exist, since the render
        // pipeline is built from both.
        BuildRenderPipeline();

        var meshDescriptors = new List<VkDescriptorSetLayoutBinding>();

        unsafe
        {
            // Fifteen compute-only bindings: 0 through 13 are storage buffers and 14 is a storage
            // image.
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(0, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(1, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(2, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(3, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(4, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(5, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(6, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(7, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(8, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(9, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(10, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(11, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(12, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(13, VkDescriptorType.StorageBuffer,
                VkShaderStageFlags.Compute));
            meshDescriptors.Add(Utils.CreateDescriptorSetLayoutBinding(14, VkDescriptorType.StorageImage,
                VkShaderStageFlags.Compute));
        }

        _meshDescriptorSetLayout =
            _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = CollectionsMarshal.AsSpan(meshDescriptors) });
        _meshDescriptorPool = CreateDescriptorPool(_meshDescriptorSetLayout, frameCount);

        // Unlike the render layout, the compute layout declares no push-constant range.
        _meshPipelineLayout = _renderer.Device.CreatePipelineLayout([_meshDescriptorSetLayout]);

        BuildMeshPipeline();

        _cloudShadowsRenderer = new CloudShadowsRenderer(_renderer, frameCount);
        _sunDepthShaderStages = BuildSunDepthShaderStages(_renderer.Device);
        _depthPushConstantRange = new VkPushConstantRange
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = 0,
            Size = (uint)Marshal.SizeOf<Float4x4>() * 2
        };
        // The sun depth stages and layout must exist before BuildDepthPipeline reads them. The sets
        // are those RenderSunShadow binds: global, the celestial's textures, the shadow map's depth.
        _sunDepthPipelineLayout = renderer.Device.CreatePipelineLayout(
            [GlobalShaderBindings.DescriptorSetLayout, _renderDescriptorSetLayout, GetSunShadowRenderer().TerrainShadowMap.DepthSetLayout],
            [_depthPushConstantRange]);
        // Cleared before BuildDepthPipeline assigns the newly created pipeline.
        _sunDepthPipeline = default;
        BuildDepthPipeline();
    }

    public Ellatix.VulkanApi.Abstractions.DescriptorSetLayoutEx GetCloudShadowsRendererDescriptorSetLayout() =>
        _cloudShadowsRenderer.CloudShadowDescriptorSetLayout;
    public VkDescriptorSet GetCloudShadowsRendererDescriptorSet(Celestial celestial) => _cloudShadowsRenderer.GetDescriptorSet(celestial);
    private CloudShadowsRenderer _cloudShadowsRenderer;

    private ShaderStages _sunDepthShaderStages;
    private VkPipelineLayout _sunDepthPipelineLayout;
    private VkPipeline _sunDepthPipeline;
    private VkPushConstantRange _depthPushConstantRange;


    /// <summary>
    /// Three per-vertex bindings, each carrying one float4 attribute at the location equal to its
    /// binding. The attributes are 16 bytes each, the same stride as the renderable vertex, normal
    /// and color buffers.
    /// </summary>
    private static VertexInput MakeVertexInput() => new VertexInput(3, 3)
    .AddAttributeBinding<Float4>(0, 0, vertexInputRate: VkVertexInputRate.Vertex)
    .AddAttributeBinding<Float4>(1, 1, vertexInputRate: VkVertexInputRate.Vertex)
    .AddAttributeBinding<Float4>(2, 2, vertexInputRate: VkVertexInputRate.Vertex);

    /// <summary>
    /// Positions only: one float4 at binding 0. RenderSunShadow binds just the renderable vertex
    /// buffer there.
    /// </summary>
    private static VertexInput DepthVertexInput = new VertexInput(1, 1)
                .AddAttributeBinding<Float4>(0, 0, vertexInputRate: VkVertexInputRate.Vertex);
    private readonly unsafe VkPipelineTessellationStateCreateInfo* _tessellationState;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe VkWriteDescriptorSet CreateDescriptorSet(VkDescriptorType type, int descriptorCount,
        ref VkDescriptorSet dstSet, int dstBinding, VkDescriptorImageInfo* imageInfo)
    {
        // Only fills the write struct; nothing is sent to the device here. The imageInfo pointer
        // must stay valid until the write is submitted.
        return new VkWriteDescriptorSet
        {
            DescriptorType = type,
            DescriptorCount = descriptorCount,
            DstSet = dstSet,
            DstBinding = dstBinding,
            ImageInfo = imageInfo
        };
    }

    /// <summary>
    /// Assigns each billboarded celestial the current running totals as its start offsets, then
    /// grows each total by that celestial's aligned share. The first celestial therefore starts at
    /// zero, and the final totals are the buffer sizes. Every share is rounded up to the minimum
    /// storage-buffer offset alignment, so each recorded slot is usable as a storage-buffer offset.
    /// </summary>
    private void ComputeBufferResourceCounts(ReadOnlySpan<Astronomical> universeList, out ByteSize biomeBufferSize,
        out ByteSize biomeMaterialBufferSize, out ByteSize proceduralModifierBufferSize)
    {
        biomeBufferSize = ByteSize.Zero;
        biomeMaterialBufferSize = ByteSize.Zero;
        proceduralModifierBufferSize = ByteSize.Zero;

        foreach (var astronomical in universeList)
        {
            if (astronomical is not Celestial celestial)
            {
                continue;
            }

            if (!celestial.IsBillboarded())
            {
                continue;
            }

            // The slots are recorded before the sizes grow, so each one is this celestial's start
            // offset, not its end.
            _biomeDataSlot[celestial] = biomeBufferSize;
            _biomeMaterialSlot[celestial] = biomeMaterialBufferSize;
            if (celestial.BodyTemplate.TerrainReference?.BiomeMaterials.Materials is { } biomeMaterials)
            {
                // For example, 4 biome materials reserve 4 * 32 = 128 bytes of BiomeRenderData.
                // They also reserve 8 * 32 = 256 bytes of BiomeMaterial, and each figure is
                // rounded up to the alignment.
                biomeBufferSize += ByteSize.Of<BiomeRenderData>(biomeMaterials.Count)
                    .AlignTo(Utils.MinStorageBufferOffsetAlignment);
                // Two BiomeMaterial entries are reserved per biome material.
                const int biomeMaterialSpacing = 2;
                biomeMaterialBufferSize += ByteSize.Of<BiomeMaterial>(biomeMaterials.Count * biomeMaterialSpacing)
                    .AlignTo(Utils.MinStorageBufferOffsetAlignment);
            }
            else
            {
                // A celestial without biome materials still reserves one BiomeRenderData and two
                // BiomeMaterial entries, so its slot covers a non-empty aligned region.
                biomeBufferSize += ByteSize.Of<BiomeRenderData>().AlignTo(Utils.MinStorageBufferOffsetAlignment);
                const int biomeMaterialSpacing = 2;
                biomeMaterialBufferSize += ByteSize.Of<BiomeMaterial>(biomeMaterialSpacing)
                    .AlignTo(Utils.MinStorageBufferOffsetAlignment);
            }

            _proceduralModifierSlot[celestial] = proceduralModifierBufferSize;
            // Both a terrain reference and a modifier count above zero are required. A null
            // TerrainModifiersRenderData makes the pattern fail and takes the else branch.
            var hasProceduralModifiers =
                celestial.BodyTemplate.TerrainReference is { } reference &&
                celestial.TerrainModifiersRenderData?.NumModifiers is { } modifierCount &&
                modifierCount > 0;
            if (hasProceduralModifiers)
            {
                proceduralModifierBufferSize +=
                    ByteSize.Of<ProceduralModifiersRenderData.ModifierRenderParams>(celestial.TerrainModifiersRenderData!.NumModifiers)
                        .AlignTo(Utils.MinStorageBufferOffsetAlignment);
            }
            else
            {
                // With no modifiers, one ModifierRenderParams entry is still reserved, so every
                // slot region is non-empty.
                proceduralModifierBufferSize +=
                    ByteSize.Of<ProceduralModifiersRenderData.ModifierRenderParams>().AlignTo(
                        Utils.MinStorageBufferOffsetAlignment);
            }
        }
    }

    /// <summary>
    /// Allocates each frame's device-local buffers for the largest terrain mesh, so any LOD fits in
    /// them.
    /// </summary>
    private void CreateMeshGenerationBuffers(Core.Renderer renderer, int frameCount)
    {
        var maxVertices = PlanetMeshLibrary.MaxTerrainVertexCount;
        var maxIndices = PlanetMeshLibrary.MaxTerrainIndexCount;
        // When either maximum is zero it returns early, and every array entry stays null.
        if (maxVertices == 0 || maxIndices == 0)
            return;

        // Vertex, normal, color and height-gradient buffers all use a 16-byte float4 per vertex.
        // For example, 100,000 vertices need 1,600,000 bytes per buffer.
        ByteSize vertexStride = ByteSize.Of<Float4>();
        ByteSize indexStride = ByteSize.Of<int>();

        for (int i = 0; i < frameCount; i++)
        {
            _renderableVertexBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "RenderableVertexBuffer",
                BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.StorageBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxVertices * vertexStride
            });
            _renderableNormalBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "RenderableNormalBuffer",
                BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.StorageBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxVertices * vertexStride
            });
            _renderableColorBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "RenderableColorBuffer",
                BufferUsage = VkBufferUsageFlags.VertexBuffer | VkBufferUsageFlags.StorageBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxVertices * vertexStride
            });
            _heightAndGradientBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "HeightAndGradientBuffer",
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxVertices * vertexStride
            });
            // The culling index buffer is created with index, storage and indirect usage together.
            _cullingIndexBuffers[i] = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "CullingIndexBuffer",
                BufferUsage = VkBufferUsageFlags.IndexBuffer | VkBufferUsageFlags.StorageBuffer |
                              VkBufferUsageFlags.IndirectBuffer,
                AllocRequiredProperties = VkMemoryPropertyFlags.DeviceLocal,
                BufferSize = maxIndices * indexStride
            });
        }
    }

    /// <summary>
    /// Reads the sun shadow map, so the shadow technique must already exist when this runs from the
    /// constructor or from RebuildShadowResources.
    /// </summary>
    private unsafe void BuildDepthPipeline()
    {
        var sunShadowMap = GetSunShadowRenderer().TerrainShadowMap;

        // Depth-only pass with depth bias to reduce shadow acne.
        var shadowRasterState = new VkPipelineRasterizationStateCreateInfo
        {
            RasterizerDiscardEnable = false,
            PolygonMode = VkPolygonMode.Fill,
            CullMode = VkCullModeFlags.None,
            FrontFace = VkFrontFace.CounterClockwise,
            DepthBiasEnable = true,
            DepthBiasConstantFactor = 1.25f,
            DepthBiasClamp = 0.0f,
            DepthBiasSlopeFactor = 2.0f,
            DepthClampEnable = true,
            LineWidth = 1.0f
        };
        // Depth bias is dynamic, so the constant and slope factors above are replaced by whatever
        // SetDepthBias records. RenderSunShadow records the same 1.25 and 2.0.
        VkDynamicState* shadowDynamicStates = stackalloc VkDynamicState[] { VkDynamicState.DepthBias };
        var shadowDynamicState = new VkPipelineDynamicStateCreateInfo
        {
            DynamicStateCount = 1,
            DynamicStates = shadowDynamicStates
        };
        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = _sunDepthPipelineLayout,
            StageCount = _sunDepthShaderStages.Count,
            Stages = _sunDepthShaderStages,
            VertexInputState = DepthVertexInput,
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = &shadowRasterState,
            DepthStencilState = Presets.DepthStencil.DepthTestWrite,
            ColorBlendState = Presets.BlendState.BlendNone,
            DynamicState = &shadowDynamicState
        };
        // Lets the shadow map's depth target fill in its own attachment details on the create info
        // before the pipeline is created.
        sunShadowMap.DepthMap.SetupGraphicsPipeline(ref createInfo);

        _sunDepthPipeline = _renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }

    /// <summary>
    /// Returns two stages, vertex and fragment, when terrain tessellation is off. It returns four
    /// stages, adding tessellation control and evaluation between them, when it is on.
    /// </summary>
    private ShaderStages BuildShaderStages(Device device)
    {
        ShaderReference[] shaderReferences;
        if (!GameSettings.ShowTerrainTessellation())
        {
            shaderReferences = [ModLibrary.Get<ShaderReference>("PlanetVert"), ModLibrary.Get<ShaderReference>("PlanetFrag")];
        }
        else
        {
            shaderReferences =
                [ModLibrary.Get<ShaderReference>("PlanetVert"), ModLibrary.Get<ShaderReference>("PlanetTessControl"), ModLibrary.Get<ShaderReference>("PlanetTessEvaluation"), ModLibrary.Get<ShaderReference>("PlanetFrag")];
        }
        
        return RenderTechnique.CreateShaderStages(device, shaderReferences);
    }

    private ShaderStages BuildSunDepthShaderStages(Device device)
    {
        return RenderTechnique.CreateShaderStages(device, [ModLibrary.Get<ShaderReference>("PlanetShadowPass")]);
    }

    /// <summary>
    /// Destroys both shading pipelines before rebuilding the stages and pipelines. The
    /// renderPassInfo argument only reaches the ground clutter rebuild; BuildRenderPipeline is
    /// called without it.
    /// </summary>
    public void RebuildFrameResources(DeviceEx device, IRenderPassInfo renderPassInfo)
    {
        _renderer.Device.DestroyPipeline(_solid);
        _renderer.Device.DestroyPipeline(_wire);
        _renderShaderStages = BuildShaderStages(device);
        BuildRenderPipeline();

        RebuildGroundClutterResources(device, renderPassInfo);
    }

    /// <summary>
    /// Four cases, keyed on the setting and the _groundClutterRendererCreated flag. Setting on with
    /// the flag set rebuilds the existing renderer in place. Setting on with the flag clear
    /// constructs a new renderer, builds its resources and sets the flag. Setting off with the flag
    /// set disposes the renderer, nulls it and clears the flag. Setting off with the flag clear
    /// changes nothing.
    /// </summary>
    private void RebuildGroundClutterResources(DeviceEx device, IRenderPassInfo renderPassInfo)
    {
        if (GameSettings.GenerateGroundClutter())
        {
            if (_groundClutterRendererCreated)
            {
                _groundClutterRenderer.RebuildFrameResources(device);
            }
            else
            {
                _groundClutterRenderer = new GroundClutterRenderer(_renderer, this, renderPassInfo);
                _groundClutterRenderer.BuildFrameResources();
                _groundClutterRendererCreated = true;
            }
        }
        else
        {
            if (_groundClutterRendererCreated)
            {
                _groundClutterRenderer.Dispose();
                _groundClutterRenderer = null;
                _groundClutterRendererCreated = false;
            }
        }
    }

    /// <summary>
    /// The depth pipeline depends on the shadow map's depth setup, so it is destroyed and built
    /// again whenever shadow resources change.
    /// </summary>
    public void RebuildShadowResources()
    {
        _renderer.Device.DestroyPipeline(_sunDepthPipeline);
        BuildDepthPipeline();
    }

    public void ToggleWireframe()
    {
        Wireframe = !Wireframe;
    }

    public void UpdateGroundClutter(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
    {
        // The using declaration closes the profiler region when the method returns, including the
        // early returns.
        using var region = commandBuffer.TagRegion(Profiler.GpuTag.GroundClutterUpdate);

        var camera = viewport.GetCamera();
        var nearbyCelestial = camera.NearbyCelestial;

        if (nearbyCelestial == null)
            return;

        if (_groundClutterRenderer == null)
            return;

        // Preparation runs first and camera culling second. A second cull for the sun-shadow view
        // runs only when both terrain shadows and clutter shadow casting are enabled.
        _groundClutterRenderer.PrepareGroundClutter(viewport, commandBuffer, frameIndex);
        _groundClutterRenderer.CullGroundClutter(viewport, ClutterViewType.Camera, commandBuffer, frameIndex);

        if (GameSettings.ShowTerrainShadows() && GameSettings.GetGroundClutterShadowCasting())
            _groundClutterRenderer.CullGroundClutter(viewport, ClutterViewType.SunShadow, commandBuffer, frameIndex);
    }

    /// <summary>
    /// Records ground clutter depth only for a nearby billboarded celestial while ground clutter
    /// generation is enabled.
    /// </summary>
    public void RenderDepthPrePass(CommandBuffer commandBuffer, Viewport inViewport, int frameIndex)
    {
        var nearbyCelestial = inViewport.GetCamera().NearbyCelestial;

        if (nearbyCelestial == null)
            return;

        if (!nearbyCelestial.IsBillboarded())
            return;

        if (!GameSettings.GenerateGroundClutter())
            return;

        _groundClutterRenderer.RenderGroundClutterDepth(inViewport, commandBuffer, frameIndex);
    }

    public void ProcessExporter(CommandBuffer commandBuffer, Celestial nearbyCelestial, Viewport viewport, int frameIndex)
    {
        if (_planetExporter.Enabled)
            _planetExporter.Render(commandBuffer, nearbyCelestial, viewport, frameIndex);
    }

    /// <summary>
    /// Tracks only renderers created by RebuildGroundClutterResources. The one built in the
    /// constructor leaves it false.
    /// </summary>
    private bool _groundClutterRendererCreated = false;

    private static Celestial _selectedUiCelestial;

    /// <summary>
    /// Written by OnFrame. The exact double matrix keeps full precision, and the float copy is its
    /// packed form.
    /// </summary>
    private Float4x4 _meshGenerationTextureRotation;
    private Matrix4x4 _meshGenerationTextureRotationExact;
    private Float4x4 _textureRotation;
    private float DegreesToRadians(float degrees)
    {
        return MathF.PI * degrees / 180f;
    }

    /// <summary>
    /// Copies only the fields listed here. CelestialIndex, ColorMapId, NormalMapId,
    /// UseAtmosphereLighting, the ocean values, the matrix and the ring fields in the destination
    /// are left as they were.
    /// </summary>
    private static void CopyUiFields(in PlanetUbo source, ref PlanetUbo destination)
    {
        destination.Radius = source.Radius;
        destination.HeightScale = source.HeightScale;
        destination.NormalStrength = source.NormalStrength;
        destination.BiomeCount = source.BiomeCount;
        destination.BiomeBlendStrength = source.BiomeBlendStrength;
        destination.TessellationEdgeLengthPixels = source.TessellationEdgeLengthPixels;
        destination.TessellationFactor = source.TessellationFactor;
        destination.TessellationRangeMeters = source.TessellationRangeMeters;
        destination.DetailFadeStartMeters = source.DetailFadeStartMeters;
        destination.DetailFadeEndMeters = source.DetailFadeEndMeters;
        destination.TanMeanSlopeRoughnessRadians = source.TanMeanSlopeRoughnessRadians;
        destination.BiomeIdMapId = source.BiomeIdMapId;
        destination.BiomeControlMapId = source.BiomeControlMapId;
        destination.ScatteringMapId = source.ScatteringMapId;
        destination.SurgeMapId = source.SurgeMapId;
        destination.HapkeMeanAlbedo = source.HapkeMeanAlbedo;
        destination.MeanDiffuseLuminosity = source.MeanDiffuseLuminosity;
        destination.DebugMode = source.DebugMode;
    }

    /// <summary>
    /// Copies the shape and biome fields only. NumVertices, CelestialIndex and the four direction
    /// anchor vectors in the destination are left unchanged.
    /// </summary>
    private static void CopyUiFields(in MeshUbo source, ref MeshUbo destination)
    {
        destination.Radius = source.Radius;
        destination.OneOverRadius = source.OneOverRadius;
        destination.MaxHeight = source.MaxHeight;
        destination.MinHeight = source.MinHeight;
        destination.BiomeCount = source.BiomeCount;
        destination.BiomeBlendStrength = source.BiomeBlendStrength;
        destination.ProceduralModifierCount = source.ProceduralModifierCount;
        destination.BaseGradientStrength = source.BaseGradientStrength;
        destination.LutTexelSize = source.LutTexelSize;
    }

    /// <summary>
    /// Uses the LOD index from the most recent OnFrame, whichever celestial is passed in.
    /// </summary>
    public CubeMesh GetMesh(Celestial celestial) => celestial.GetLodMesh(MeshLodIndex);

    public static Double3 TransformAsShader(in Matrix4x4 m, Double3 v)
    {
        // Treats v as a row vector times m, adding the W row as translation. For example, an
        // identity matrix with W row (5, 0, 0) maps (1, 2, 3) to (6, 2, 3).
        return new Double3
        (
            m.X.X * v.X + m.Y.X * v.Y + m.Z.X * v.Z + m.W.X,
            m.X.Y * v.X + m.Y.Y * v.Y + m.Z.Y * v.Z + m.W.Y,
            m.X.Z * v.X + m.Y.Z * v.Y + m.Z.Z * v.Z + m.W.Z
        );
    }

    public static Double3 RotateAsShader(in Matrix4x4 m, Double3 v)
    {
        // Uses the same row-vector product, including the W row. For a pure rotation matrix the W
        // row's x, y and z are zero, so only the rotation applies.
        return new Double3
        (
            m.X.X * v.X + m.Y.X * v.Y + m.Z.X * v.Z + m.W.X,
            m.X.Y * v.X + m.Y.Y * v.Y + m.Z.Y * v.Z + m.W.Y,
            m.X.Z * v.X + m.Y.Z * v.Y + m.Z.Z * v.Z + m.W.Z
        );
    }

    /// <summary>
    /// The raw billboard rotation in CCF, without the inverse Cce2Ccf factor. It is identity when
    /// billboarding is disabled, and its inverse is kept alongside for the ground clutter renderer.
    /// </summary>
    private Matrix4x4 _localMeshRotationCcf;
    public Matrix4x4 LocalMeshRotationCcf => _localMeshRotationCcf;

    private Float4x4 _localInverseMeshRotationCcf;
    public Float4x4 LocalInverseMeshRotationCcf => _localInverseMeshRotationCcf;

    public void OnFrame(Viewport viewport, double deltaTime)
    {
        // Cleared first so the flag only reports a change detected during this call.
        BillboardSnapThisFrame = false;
        var camera = viewport.GetCamera();
        var nearbyCelestial = camera.NearbyCelestial;

        // The streamer ticks even when there is no nearby celestial. It is handed the nearby
        // celestial only while the exporter is enabled, and null otherwise.
        _textureStreamer?.Tick(viewport, deltaTime,
            _planetExporter.Enabled ? nearbyCelestial : null);

        if (nearbyCelestial == null)
            return;

        if (!nearbyCelestial.IsBillboarded())
            return;

        var renderData = nearbyCelestial.RenderData.Value;

        // Altitude arrives in kilometres and is converted to metres before choosing the LOD.
        _meshLodIndex = nearbyCelestial.GetLodLevel(camera.CurrentAltitudeKm * 1000);
        var lod0 = nearbyCelestial.GetLodMesh(_meshLodIndex);

        var radius = renderData.SurfaceRadius;

        // Ratio of the mean radius to the render data's surface radius. mirrorScaleMatrix applies
        // this ratio in LocalMeshMatrix below.
        var scaleFactor = nearbyCelestial.MeanRadius / radius;
        Matrix4x4 mirrorScaleMatrix;

        // Compute Scale Matrix
        mirrorScaleMatrix = Matrix4x4.CreateScale(scaleFactor);

        var relPosition = camera.GetPositionEgo(nearbyCelestial);
        var celQ = nearbyCelestial.GetCce2Ccf();
        // The camera's position relative to the celestial, rotated into the celestial's frame.
        // Billboard snapping works on this rotated direction.
        var localRelPos = Double3Ex.Transform(relPosition, celQ);
        Matrix4x4 translate = Matrix4x4.CreateTranslation(relPosition);
        Matrix4x4 billboardRotation = Matrix4x4.Identity;
        // The forward vector is saved before GetBillboardRotation updates it, so a change can be
        // detected afterwards.
        var prevBillboardFwd = _lastBillboardFwd;

        if (lod0.Billboard && BillboardEnabled)
        {
            // The billboard rotation is built in CCF and then multiplied by the inverse Cce2Ccf
            // rotation. This keeps MeshMatrix in the unrotated frame while textures are rotated
            // separately through TextureMatrix.
            billboardRotation = GetBillboardRotation(localRelPos, Double3.Normalize(Double3.Transform(MESH_TO_CCF, celQ)), lod0, renderData.SurfaceRadius, ref _billboardUpVector, ref _lastBillboardFwd);
            Matrix4x4 originalCceInverse = Matrix4x4.CreateFromQuaternion(QuaternionEx.Inverse(celQ));
            billboardRotation = billboardRotation * originalCceInverse;
            // Nullable.Equals also counts a change from null to a value, so the first billboard
            // frame sets the flag.
            if (!Nullable.Equals(prevBillboardFwd, _lastBillboardFwd)) BillboardSnapThisFrame = true;
        }

        Matrix4x4 scaleMatrix = Matrix4x4.CreateScale(nearbyCelestial.MeanRadius);
        Double3 mirrorTranslation = new Double3(0, 0, 1);
        Matrix4x4 replaceCenterPointMatrix = Matrix4x4.CreateTranslation(-mirrorTranslation);

        // Vectors multiply as rows, as TransformAsShader shows, so the factors apply left to
        // right. The mesh is shifted by (0, 0, -1), scaled by the mean radius, rotated by the
        // billboard, then translated by the camera-relative position. For example, mesh point (0,
        // 0, 1) moves to the origin and ends at relPosition.
        MeshMatrix = Float4x4.Pack(replaceCenterPointMatrix * scaleMatrix * billboardRotation * translate);

        RotationMatrix = Float4x4.Pack(billboardRotation);
        _textureRotation = Float4x4.CreateFromQuaternion(Quat.Pack(celQ));
        TextureMatrix = _textureRotation;

        // No centre shift or translation here, only the radius ratio and the billboard rotation.
        LocalMeshMatrix = Float4x4.Pack(mirrorScaleMatrix * billboardRotation);

        // When the billboard branch ran, its inverse Cce2Ccf factor cancels against this one,
        // leaving the CCF billboard rotation. Otherwise billboardRotation is identity and the
        // result is just the Cce2Ccf rotation.
        _meshGenerationTextureRotationExact = billboardRotation *
                                              Matrix4x4.CreateFromQuaternion(celQ);
        _meshGenerationTextureRotation = Float4x4.Pack(_meshGenerationTextureRotationExact);

        // Push constants with the per-frame base matrix
        _pushConstant = new PushConstData
        {
            MeshMatrix = MeshMatrix, TextureMatrix = _textureRotation
        };

        _localMeshRotationCcf = Matrix4x4.Identity;
        if (BillboardEnabled)
        {
            // Unlike the branch above, this does not check lod0.Billboard. It also reuses the ref
            // state the first call just wrote, so the snap starts from this frame's forward.
            _localMeshRotationCcf = GetBillboardRotation(localRelPos, Double3.Normalize(Double3.Transform(MESH_TO_CCF, celQ)), lod0, renderData.SurfaceRadius, ref _billboardUpVector, ref _lastBillboardFwd);
        }
        // The inverse is taken in double precision before packing to float.
        Matrix4x4.Invert(_localMeshRotationCcf, out var localInverseMeshRotationCcf);
        _localInverseMeshRotationCcf = Float4x4.Pack(localInverseMeshRotationCcf);

        // The exporter receives the same push constants that RenderSunShadow will push.
        if (_planetExporter.Enabled)
             _planetExporter.OnFrame(nearbyCelestial, _pushConstant);
    }

    public void OnFrameGroundClutter(CommandBuffer commandBuffer, Viewport viewport, Celestial nearbyCelestial, int frameIndex)
    {
        using var region = commandBuffer.TagRegion(Profiler.GpuTag.GroundClutterGeneration);
        // Passes the matrices and the snap flag computed in OnFrame, so OnFrame must run before
        // this in a frame.
        _groundClutterRenderer?.OnFrame(viewport, frameIndex, commandBuffer, _localMeshRotationCcf, _localInverseMeshRotationCcf, BillboardSnapThisFrame);
    }

    /// <summary>
    /// Gets the correct rendering matrix for the planet,
    /// respecting billboard state and mesh alignment.
    /// </summary>
    public Float4x4 GetRenderBillboardMatrix(Camera camera)
    {
        // Builds the same composition as OnFrame without writing MeshMatrix or _pushConstant. It
        // does update the shared billboard forward and up state through the ref arguments.
        var nearbyCelestial = camera.NearbyCelestial;
        if (nearbyCelestial == null)
            return Float4x4.Identity;

        var celQ = nearbyCelestial.GetCce2Ccf();
        var meshLodIndex = nearbyCelestial.GetLodLevel(camera.CurrentAltitudeKm * 1000);
        var lod0 = nearbyCelestial.GetLodMesh(meshLodIndex);
        var relPosition = camera.GetPositionEgo(nearbyCelestial);
        var localRelPos = Double3Ex.Transform(relPosition, celQ);

        Matrix4x4 translate = Matrix4x4.CreateTranslation(relPosition);
        Matrix4x4 billboardRotation = Matrix4x4.Identity;

        if (lod0.Billboard && BillboardEnabled)
        {
            // The camera's ecliptic up is passed as cameraUp here, where OnFrame passes
            // MESH_TO_CCF. The difference only matters when the origin-snap path runs.
            billboardRotation = GetBillboardRotation(localRelPos, camera.GetUpEcl(), lod0, nearbyCelestial.RenderData.Value.SurfaceRadius, ref _billboardUpVector, ref _lastBillboardFwd);
            Matrix4x4 originalCceInverse = Matrix4x4.CreateFromQuaternion(QuaternionEx.Inverse(celQ));
            billboardRotation = billboardRotation * originalCceInverse;
        }

        Matrix4x4 scaleMatrix = Matrix4x4.CreateScale(nearbyCelestial.MeanRadius);
        Double3 mirrorTranslation = new Double3(0, 0, 1);
        Matrix4x4 replaceCenterPointMatrix = Matrix4x4.CreateTranslation(-mirrorTranslation);

        var combinedMatrix = replaceCenterPointMatrix * scaleMatrix * billboardRotation * translate;

        return Float4x4.Pack(combinedMatrix);
    }

    /// <summary>
    /// Gets the texture rotation (CCE to CCF) of the nearby celestial as a Float4x4.
    /// </summary>
    public Float4x4 GetRenderTextureMatrix(Camera camera)
    {
        var nearbyCelestial = camera.NearbyCelestial;
        if (nearbyCelestial == null)
            return Float4x4.Identity;

        // Returns identity when there is no nearby celestial, the same fallback as
        // GetRenderBillboardMatrix.
        var celQ = nearbyCelestial.GetCce2Ccf();
        return Float4x4.CreateFromQuaternion(Quat.Pack(celQ));
    }

    /// <summary>
    /// Computes billboard rotation matrix.
    /// </summary>
    public static Double4x4 GetBillboardRotation(Double3 posEgoInCcf, Double3 cameraUp, CubeMesh lod, double radius,
        ref Double3? billboardUpVector, ref Double3? lastBillboardFwd)
    {
        // Builds a rotation whose rows are right, up and forward, so mesh +Z maps onto the snapped
        // forward. Snapping lets the forward change only in discrete steps. The ref arguments hold
        // the previous result between calls.
        if (BillboardTangentSnap)
            return GetBillboardRotationTangentSnapped(posEgoInCcf, lod, radius, ref billboardUpVector, ref lastBillboardFwd);

        // Origin snap (step = snapDistance * 2).
        double originalSnapDistance = lod.SnapDistance * radius;
        originalSnapDistance *= 2;
        double movedSnapDistance = originalSnapDistance / radius;

        Double3 forward = Double3.Normalize(posEgoInCcf);
        // Each component is rounded to the nearest multiple of the step and then renormalised.
        // With a step of 0.02, x = 0.4537 gives 22.685, which rounds to 23 and becomes 0.46.
        forward = Double3.Normalize(new Double3(
            Math.Round(forward.X / movedSnapDistance) * movedSnapDistance,
            Math.Round(forward.Y / movedSnapDistance) * movedSnapDistance,
            Math.Round(forward.Z / movedSnapDistance) * movedSnapDistance));

        // A null last forward compares unequal, so the first call always records a forward. The
        // stored up is replaced only when it is missing or its dot product with cameraUp falls
        // below 0.9.
        if (forward != lastBillboardFwd)
        {
            if (!billboardUpVector.HasValue || Double3.Dot(billboardUpVector.Value, cameraUp) < 0.9f)
                billboardUpVector = cameraUp;
            lastBillboardFwd = forward;
        }

        Double3 up = billboardUpVector ?? Double3.UnitY;
        Double3 right = Double3.Cross(forward, up);

        // Falls back to the identity axes when any vector is near zero length. This includes up
        // being parallel to forward, which makes the cross product vanish.
        if (forward.LengthSquared() < 1e-5 || up.LengthSquared() < 1e-6 || right.LengthSquared() < 1e-6)
        {
            forward = Double3.UnitZ;
            up = Double3.UnitY;
            right = Double3.UnitX;
        }
        else
        {
            right = Double3.Normalize(right);
            up = Double3.Normalize(Double3.Cross(forward, right));
        }

        var matrix = new Double4x4(
            right.X, right.Y, right.Z, 0,
            up.X, up.Y, up.Z, 0,
            forward.X, forward.Y, forward.Z, 0,
            0, 0, 0, 1
        );

        return matrix;
    }

    private static Double4x4 GetBillboardRotationTangentSnapped(Double3 posEgoInCcf, CubeMesh lod, double radius,
        ref Double3? billboardUpVector, ref Double3? lastBillboardFwd)
    {
        // Places the forward on a tangent-plane grid around the previous forward, then carries the
        // previous up along to the new forward. Without a usable history the frame is rebuilt from
        // +Z.
        Double3 upReference = Double3.UnitZ;
        Double3 desiredForward = Double3.Normalize(posEgoInCcf);

        // Uses the LOD's radius-dependent step when it has a positive OriginVertexSpacing, and its
        // plain SnapDistance otherwise. A step of zero or below always rebuilds the frame from the
        // desired forward.
        float stepSim = lod.OriginVertexSpacing > 0f ? lod.GetBillboardSnapStep(radius) : lod.SnapDistance;

        Double3 forward, right, up;
        if (stepSim > 0 && lastBillboardFwd.HasValue && billboardUpVector.HasValue)
        {
            Double3 lastForward = lastBillboardFwd.Value;
            // BuildFrame returns the negated tangent part of its reference, so tangentUp is the
            // opposite of the stored up. The BuildFrame call inside TransportFrame negates it
            // back, so the stored up carries over unchanged when the forward stays put.
            BuildFrame(lastForward, billboardUpVector.Value, out Double3 tangentRight, out Double3 tangentUp);

            // These are the desired direction's coordinates along the previous frame's axes.
            // Dividing by cf projects the direction onto the plane tangent at lastForward.
            double cr = Double3.Dot(desiredForward, tangentRight);
            double cu = Double3.Dot(desiredForward, tangentUp);
            double cf = Double3.Dot(desiredForward, lastForward);

            // cf > 0.5 means the desired direction lies within 60 degrees of the last forward. A
            // larger jump resets the frame instead of snapping.
            if (cf > 0.5)
            {
                // Snap tangent components onto a step-spaced grid.
                double snappedRight = Math.Round(cr / cf / stepSim);
                double snappedUp = Math.Round(cu / cf / stepSim);
                // For example, with a step of 0.01, cf = 0.9997, cr = 0.023 and cu = -0.004, the
                // ratios are about 2.30 and -0.40. These round to 2 and 0, so forward becomes
                // lastForward plus 0.02 * tangentRight, renormalised. Math.Round rounds halves to
                // even, so 2.5 gives 2.
                forward = lastForward + tangentRight * (snappedRight * stepSim) + tangentUp * (snappedUp * stepSim);
                forward = Double3.Normalize(forward);
                TransportFrame(lastForward, forward, tangentUp, out right, out up);
            }
            else
            {
                forward = desiredForward;
                BuildFrame(forward, upReference, out right, out up);
            }
        }
        else
        {
            forward = desiredForward;
            BuildFrame(forward, upReference, out right, out up);
        }

        // Both outputs are stored so the next call snaps relative to this result.
        lastBillboardFwd = forward;
        billboardUpVector = up;

        return new Double4x4(
            right.X, right.Y, right.Z, 0,
            up.X, up.Y, up.Z, 0,
            forward.X, forward.Y, forward.Z, 0,
            0, 0, 0, 1
        );
    }

    /// <summary>
    /// Builds right = forward x upReference and up = forward x right. The resulting up is the
    /// tangent part of upReference with its sign flipped. For example, forward (1, 0, 0) with
    /// reference (0, 0, 1) gives right (0, -1, 0) and up (0, 0, -1).
    /// </summary>
    private static void BuildFrame(Double3 forward, Double3 upReference, out Double3 right, out Double3 up)
    {
        up = upReference;
        right = Double3.Cross(forward, up);
        // When the reference is parallel to forward or forward is near zero, the cross product
        // uses +X instead, or +Y if that is also parallel.
        if (forward.LengthSquared() < 1e-6 || right.LengthSquared() < 1e-6)
        {
            right = Double3.Cross(forward, Double3.UnitX);
            if (right.LengthSquared() < 1e-6) right = Double3.Cross(forward, Double3.UnitY);
        }
        right = Double3.Normalize(right);
        up = Double3.Normalize(Double3.Cross(forward, right));
    }

    // Parallel transport: turn the up vector by the rotation carrying lastForward -> forward, in the same plane.
    private static void TransportFrame(Double3 lastForward, Double3 forward, Double3 lastUp,
        out Double3 right, out Double3 up)
    {
        // Both inputs are unit vectors, so the length of their cross product is the sine of the
        // angle between them, and their dot product below is its cosine.
        Double3 w = Double3.Cross(lastForward, forward);
        double s = w.Length();
        // A negligible sine means the forward did not move, and the frame is rebuilt directly
        // around lastUp.
        if (s < 1e-12)
        {
            BuildFrame(forward, lastUp, out right, out up);
            return;
        }
        w = w * (1.0 / s);
        double c = Double3.Dot(lastForward, forward);
        // Rodrigues, u' = c*u + (w x u)*s + w*(w.u)*(1-c)
        Double3 transported = lastUp * c + Double3.Cross(w, lastUp) * s + w * (Double3.Dot(w, lastUp) * (1.0 - c));
        BuildFrame(forward, transported, out right, out up);
    }

    public bool ShadowsEnabled { get; set; }
    /// <summary>
    /// Draws the nearby celestial's computed terrain into the sun shadow map. It runs only when
    /// terrain shadows are on and the nearby celestial is billboarded. It throws if the celestial's
    /// body template has no mesh collection.
    /// </summary>
    public void RenderSunShadow(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex)
    {
        if (!GameSettings.ShowTerrainShadows())
            return;

        var nearbyCelestial = inViewport.GetCamera().NearbyCelestial;
        if (nearbyCelestial == null)
            return;
        if (!nearbyCelestial.IsBillboarded())
            return;
        var meshCollection = nearbyCelestial.BodyTemplate.MeshCollection;
        if (meshCollection == null)
            throw new Exception("Planet mesh collection not found");

        // Pushes the matrices OnFrame stored, so OnFrame must have run this frame.
        inCommandBuffer.PushConstants(_sunDepthPipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, _pushConstant);

        // For example, 3 celestials, frame 1 and render slot 2 give 5 * PlanetUboStride.
        var planetUboOffset = (NumCelestials * inFrameIndex + RenderUboSlot(nearbyCelestial)) * PlanetUboStride;
        // Counted in float4 elements, then converted to bytes when passed as a dynamic offset
        // below.
        var uvOffsetBufferOffset = CelestialRenderData.UvOffsetsBufferRange * inFrameIndex;

        var shadowMap = GetSunShadowRenderer().TerrainShadowMap;

        // The four dynamic offsets are consumed in set and binding order: global, planet uniform,
        // UV offsets, then shadow depth. Reordering either list misaligns them.
        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            _sunDepthPipelineLayout,
            0,
            [
                GlobalShaderBindings.DescriptorSet, nearbyCelestial.TextureSet, shadowMap.DepthSet
            ],
            [
                (ByteSize32)GlobalShaderBindings.DynamicOffset(inViewport.Index),
                (ByteSize32)planetUboOffset,
                (ByteSize32)(uvOffsetBufferOffset * ByteSize.Of<Float4>()),
                (ByteSize32)shadowMap.DepthSetDynamicOffset
            ]);

        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _sunDepthPipeline);
        // Supplies the dynamic depth bias the pipeline declared: constant 1.25, clamp 0 and slope
        // 2.
        inCommandBuffer.SetDepthBias(1.25f, 0f, 2f);

        CubeMesh lod0;
        lod0 = GetMesh(nearbyCelestial);
        // The vertices come from this frame's compute output buffer, while the index buffer and
        // counts come from the LOD mesh chosen in OnFrame.
        inCommandBuffer.BindVertexBuffer(0, _renderableVertexBuffers[inFrameIndex].VkBuffer);
        // Draws indexed when the LOD mesh has indices, and by vertex count otherwise.
        if (lod0.Mesh.IndexCount > 0)
        {
            inCommandBuffer.BindIndexBuffer(lod0.Mesh.IndexBuffer, 0, lod0.Mesh.IndexType);
            inCommandBuffer.DrawIndexed(lod0.Mesh.IndexCount);
        }
        else
        {
            inCommandBuffer.Draw(lod0.Mesh.VertexCount);
        }
    }

    public void RenderShadow(CommandBuffer inCmdBuffer, Viewport inViewport, int inFrameIndex, int inCascade)
    {
        // Does nothing when ground clutter is off and the renderer has been set to null.
        _groundClutterRenderer?.RenderShadows(inViewport, inCmdBuffer, inFrameIndex, inCascade);
    }

    public SunShadowTechnique GetSunShadowRenderer() => Program.SunShadowSystem;

    /// <summary>
    /// One buffer per frame in flight, each indexed by frameIndex in the getters below. Entries
    /// stay null when CreateMeshGenerationBuffers returned early.
    /// </summary>
    private readonly BufferEx[] _renderableVertexBuffers;
    private readonly BufferEx[] _renderableNormalBuffers;
    private readonly BufferEx[] _renderableColorBuffers;
    private readonly BufferEx[] _heightAndGradientBuffers;
    private readonly BufferEx[] _cullingIndexBuffers;

    public BufferEx GetRenderableVertexBuffer(int frameIndex) => _renderableVertexBuffers[frameIndex];
    public BufferEx GetRenderableNormalBuffer(int frameIndex) => _renderableNormalBuffers[frameIndex];
    public BufferEx GetRenderableColorBuffer(int frameIndex) => _renderableColorBuffers[frameIndex];
    public BufferEx GetHeightAndGradientBuffer(int frameIndex) => _heightAndGradientBuffers[frameIndex];
    public BufferEx GetCullingIndexBuffer(int frameIndex) => _cullingIndexBuffers[frameIndex];

    // Procedural Terrain Modifiers
    private readonly VkPipeline[] _proceduralModifierTerrainPipelines;
    private bool _useFrustumCulling;

    private static bool _showPlanetExporter = false;
    /// <summary>
    /// When false, OnFrame and GetRenderBillboardMatrix keep an identity billboard rotation, and
    /// _localMeshRotationCcf stays identity.
    /// </summary>
    public bool BillboardEnabled = true;
    public static bool ShowTerrainEditor = false;
}
