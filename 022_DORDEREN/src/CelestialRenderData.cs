/*
 * Gathers the per-body textures and surface height range that planet rendering needs, and defines
 * enums whose order serves as slot indices into resource arrays for mesh generation and rendering.
 * The constructor reads the body's template and fills seven texture and image-view slots in
 * BaseTextureType order, substituting empty cubemaps for sources that are missing or are not
 * cubemaps; callers then read the slots by index. BiplanarInfo separately turns a surface normal
 * into two projection axes and the blend weights for biplanar sampling.
 */
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using RenderCore;

namespace DORDEREN;

public readonly struct CelestialRenderData
{
    public enum MeshDataResourceType
    {
        Ubo,
        BiomeMaterialsBuffer,
        TrianglesBuffer,
        VerticesBuffer,
        AdjacencyBuffer,
        NeighbourDistanceBuffer,
        ProceduralModifiersBuffer,
        OutNormalsBuffer,
        OutVerticesBuffer,
        OutColorsBuffer,
        HeightGradientsBuffer,

        HeightMap,
        NormalMap,
        BiomeIdMap,
        BiomeControlMap,
        ProceduralModifiersLut,

        ModifierTextureArray,
        ArraySampler,
        PlanetSampler,
        LutSampler,
        Num
    }

    public enum TextureArrayType
    {
        Height,
        Diffuse,
        Normal,
        AoRoughMetal,
        Displacement,
        Num
    }

    public enum RenderResourceType
    {
        Ubo,
        UvOffsetsBuffer,
        BiomeDataBuffer,
        BiomeMaterialsBuffer,

        HeightMap,
        ColorMap,
        NormalMap,
        ScatteringMap,
        SurgeMap,
        BiomeIdMap,
        BiomeControlMap,

        PlanetSampler,
        ArraySampler,
        Num
    }

    public enum BaseTextureType
    {
        Height,
        Diffuse,
        Normal,
        Scattering,
        Surge,
        BiomeId,
        BiomeControl,
        ProceduralModifiersLut,
        Num
    }

    public enum BiomeMaterialType
    {
        Ground,
        Slope,
        Num
    }

    public const int NUM_RENDER_BUFFERS = 4;
    /// <summary>
    /// Height through BiomeControl are indices 0 to 6, so this is 7; ProceduralModifiersLut at
    /// index 7 is left out of the render set.
    /// </summary>
    public const int NUM_RENDER_BASE_TEXTURES = (int)BaseTextureType.BiomeControl + 1;
    public const int NUM_RENDER_SHARED_SAMPLERS = 2;

    /// <summary>
    /// Ubo through HeightGradientsBuffer gives 11 buffers; the map, array and sampler entries that
    /// follow are not counted here.
    /// </summary>
    public const int NUM_MESH_GEN_BUFFERS = (int)MeshDataResourceType.HeightGradientsBuffer + 1;
    public const int NUM_MESH_GEN_BASE_TEXTURES = 5;
    public const int NUM_MESH_GEN_SHARED_SAMPLERS = 3;

    public const int NUM_UV_LEVELS = 16;
    public const int MAX_BIOMES = 64;

    /// <summary>
    /// Each biome gets NUM_UV_LEVELS * 2 = 32 entries, so the whole buffer spans 32 * 64 = 2048 for
    /// MAX_BIOMES.
    /// </summary>
    public static int UvOffsetsBufferRange => UvOffsetsBiomeRange * MAX_BIOMES;
    public static int UvOffsetsBiomeRange => NUM_UV_LEVELS * 2;

    private readonly SimpleVkTexture[] _textures;
    private readonly VkImageView[] _imageViews;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly SimpleVkTexture _heightMapData = null;
    public SimpleVkTexture HeightMapData => _heightMapData;

    public readonly float SurfaceRadius = 0f;
    public readonly float SurfaceMinHeight = 0f;
    public readonly float SurfaceMaxHeight = 0f;

    public SimpleVkTexture GetTexture(int index) => _textures[index];
    public VkImageView GetImageView(int index) => _imageViews[index];

    public CelestialRenderData(Astronomical celestial)
    {
        _textures = new SimpleVkTexture[NUM_RENDER_BASE_TEXTURES];
        _imageViews = new VkImageView[NUM_RENDER_BASE_TEXTURES];

        // A body without a template throws here. With no HeightReference the height range defaults
        // to 0 to 1 metres.
        AstronomicalTemplate template = celestial.BodyTemplate ?? throw new System.Exception("Celestial body template reference is null");
        SurfaceRadius = (float)celestial.MeanRadius;
        SurfaceMaxHeight = (float?)(template.HeightReference?.Maximum.InMeters()) ?? 1.0f;
        SurfaceMinHeight = (float?)(template.HeightReference?.Minimum.InMeters()) ?? 0.0f;

        TextureReference heightRef = template.HeightReference?.Get();
        // Each source that is missing or is not a cubemap is swapped for an empty cubemap, so
        // every slot gets filled. Slot numbers follow BaseTextureType, with Height at 0 and
        // BiomeControl at 6.
        if (heightRef == null || !heightRef.TextureAsset.Texture.IsCubemap) heightRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 0, heightRef);

        TextureReference diffuseRef = template.DiffuseReference?.Get();
        if (diffuseRef == null || !diffuseRef.TextureAsset.Texture.IsCubemap) diffuseRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 1, diffuseRef);

        TextureReference normalRef = template.NormalReference?.Get();
        // Normal maps fall back to EmptyNormalCubemap rather than the plain empty cubemap.
        if (normalRef == null || !normalRef.TextureAsset.Texture.IsCubemap) normalRef = TextureReference.EmptyNormalCubemap;
        SetTextureRef(this, 2, normalRef);

        TextureReference scatteringRef = template.ScatteringReference?.Get();
        if (scatteringRef == null || !scatteringRef.TextureAsset.Texture.IsCubemap) scatteringRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 3, scatteringRef);

        TextureReference surgeRef = template.SurgeReference?.Get();
        if (surgeRef == null || !surgeRef.TextureAsset.Texture.IsCubemap) surgeRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 4, surgeRef);

        TextureReference biomeIdRef = template.BiomesReference?.BiomeIdMap?.Get();
        if (biomeIdRef == null || !biomeIdRef.TextureAsset.Texture.IsCubemap) biomeIdRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 5, biomeIdRef);

        TextureReference biomeControlRef = template.BiomesReference?.BiomeControlMap?.Get();
        if (biomeControlRef == null || !biomeControlRef.TextureAsset.Texture.IsCubemap) biomeControlRef = TextureReference.EmptyCubemap;
        SetTextureRef(this, 6, biomeControlRef);

        // This takes slot 0, which holds any replacement that SetTextureRef looks up
        // through ModLibrary.
        _heightMapData = _textures[0];

        // The struct is passed by value, but its two arrays are shared references, so writes
        // through data still land in this instance's slots.
        static void SetTextureRef(CelestialRenderData data, int index, TextureReference textureRef)
        {
            // A reference with no loaded texture is resolved by Id through ModLibrary. Anything
            // else with no texture is logged and replaced by EmptyWhite.
            if (textureRef.Texture == null)
            {
                if (textureRef.IsReference())
                {
                    textureRef = ModLibrary.Get<TextureReference>(textureRef.Id);
                }
                else
                {
                    Log.Error("Null texture reference for " + textureRef.Id + ". Is reference: false");
                    textureRef = TextureReference.EmptyWhite;
                }
            }

            data._textures[index] = textureRef;
            data._imageViews[index] = textureRef.ImageView;
        }
    }

    public struct BiplanarInfo
    {
        public int3 MajorAxis;
        public int3 MedianAxis;
        public double3 AbsWorldNormal;
        public float2 BlendFactors;

        public const float BIPLANAR_BLEND_STRENGTH = 5f;
        public const double TOLERANCE = 1e-8;

        public BiplanarInfo(double3 normal)
        {
            AbsWorldNormal = double3.Abs(normal);
            // If any two absolute components are within TOLERANCE, the normal is nudged by small
            // unequal offsets so that the strict comparisons below pick distinct major and minor
            // axes.
            if (System.Math.Abs(AbsWorldNormal[0] - AbsWorldNormal[1]) < TOLERANCE ||
                System.Math.Abs(AbsWorldNormal[1] - AbsWorldNormal[2]) < TOLERANCE ||
                System.Math.Abs(AbsWorldNormal[0] - AbsWorldNormal[2]) < TOLERANCE)
            {
                normal += new double3(TOLERANCE, 1.2e-8f, TOLERANCE * 1.5);
                AbsWorldNormal = double3.Abs(normal);
            }

            // Component X of each axis triple is the chosen component index, and Y and Z hold the
            // next indices in cyclic order.
            MajorAxis = AbsWorldNormal.X > AbsWorldNormal.Y && AbsWorldNormal.X > AbsWorldNormal.Z
                ? new int3(0, 1, 2)
                : (AbsWorldNormal.Y > AbsWorldNormal.Z
                    ? new int3(1, 2, 0)
                    : new int3(2, 0, 1));

            int3 minorAxis = AbsWorldNormal.X < AbsWorldNormal.Y && AbsWorldNormal.X < AbsWorldNormal.Z
                ? new int3(0, 1, 2)
                : (AbsWorldNormal.Y < AbsWorldNormal.Z
                    ? new int3(1, 2, 0)
                    : new int3(2, 0, 1));

            // The X components of the three index triples sum to 0 + 1 + 2 = 3, so subtracting the
            // minor and major indices leaves the remaining one. For (0.2, 0.9, 0.4), major X is 1,
            // minor X is 0 and median X is 2.
            MedianAxis = new int3(1 + 1 + 1) - minorAxis - MajorAxis;

            MajorAxis.X = int.Clamp(MajorAxis.X, 0, 2);
            MedianAxis.X = int.Clamp(MedianAxis.X, 0, 2);

            BlendFactors = new float2((float)AbsWorldNormal[MajorAxis.X], (float)AbsWorldNormal[MedianAxis.X]);
            // The remap 2.365744v - 1.365744 sends values at or below about 0.5773 to 0 and sends
            // 1 to 1; a 0.625 power and normalising then make the two weights sum to 1. For (0,
            // 0.8, 0.6) the remapped values are 0.527 and 0.054, the powered values 0.670 and
            // 0.161, and the normalised weights about 0.81 and 0.19.
            BlendFactors = float2.Clamp((BlendFactors * 2.365744f) - float2.One * 1.365744f, float2.Zero, float2.One);
            BlendFactors.X = System.MathF.Pow(BlendFactors.X, 0.625f);
            BlendFactors.Y = System.MathF.Pow(BlendFactors.Y, 0.625f);
            BlendFactors /= BlendFactors.X + BlendFactors.Y;
        }
    }
}
