/*
 * Holds the data a renderer needs to apply a celestial's terrain modifiers: a curve lookup
 * texture, a fixed set of 16 texture slots, and one parameter struct per valid modifier. The
 * constructor reads the modifier count, builds a lookup texture four columns per modifier wide and
 * 128 rows tall, allocates the slot arrays, then calls SetupCelestialTerrainMods. That method
 * resets the CPU byte copy of the lookup, writes each modifier's curves and texture references,
 * pads the free slots with black, and uploads the bytes. EvaluateModifierLut reads the same byte
 * layout on the CPU, and Dispose frees the lookup texture and its view.
 */
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// Debug object with the terrain modifier for a celestial
/// </summary>
public class ProceduralModifiersRenderData
{
    /// <summary>
    /// Which type of modifier we have.
    /// </summary>
    /// <remarks>
    /// Always add from the bottom.
    /// </remarks>
    public enum ModifierType : int
    {
        Simplex,
        HybridMultifractal,
        MountainErosion,
        Erosion,
        Decal,
        Dunes,
        ComplexCraters,
        SimpleCraters,
        SimpleCratersEjecta,
        ErodedCraters,
        WarpedHybridMultifractal,
        TilingDetail,

        /// <summary>
        /// Because the values are implicit, Num equals the count of entries above it (12) and
        /// serves as a count rather than a real type.
        /// </summary>
        Num,
    }

    /// <summary>
    /// Bit flags, so several requirements combine with bitwise or; they are stored in the uint
    /// Requirements field of ModifierRenderParams.
    /// </summary>
    [Flags]
    public enum ModifierRequirements : int
    {
        None = 0,
        Texture = 1,
        DerivativesRead = 1 << 1,
        DerivativesWrite = 1 << 2,
        Color = 1 << 3,
    }

    /// <summary>
    /// Each modifier owns this many adjacent lookup columns, at column modIndex * 4 + curveIndex.
    /// </summary>
    public const int NUM_FLOAT_CURVES = 4;
    public const int NUM_TEXTURES = 16;

    /// <summary>
    /// Rows per curve column and bytes per texel: two 16-bit halves per texel, the curve value and
    /// its gradient, matching R16G16Sfloat.
    /// </summary>
    public const int LUT_RESOLUTION = 128;
    public const int LUT_BPP = 4;

    public const CubicHermiteSpline.CurveTextureFormat LutFormat = CubicHermiteSpline.CurveTextureFormat.R16g16SFloatValuesAndGrad;

    /// <summary>
    /// Set up a texture 1d array with 128 px per modifier. Each col corresponds to an own modifier
    /// </summary>
    private readonly SimpleVkTexture _modifierCurveLut;
    /// <summary>
    /// Created together with the lookup texture, returned by GetLutImageView and destroyed in
    /// Dispose.
    /// </summary>
    private readonly VkImageView _modifierCurveImageView;

    /// <summary>
    /// CPU copy of the lookup texels, width * 128 * 4 bytes; it is edited in place and then
    /// re-uploaded as a whole.
    /// </summary>
    public readonly byte[] ModifierCurveData;

    /// <summary>
    /// Slots are filled in modifier order by SetupCelestialTerrainMods; slots not claimed by any
    /// modifier hold the shared black texture.
    /// </summary>
    public readonly RenderCore.SimpleVkTexture[] ModifierTextures;
    public readonly VkImageView[] ModifierTexturesImageViews;

    private readonly TerrainReference _terrainReference;
    private readonly Core.Renderer _renderer;
    
    /// <summary>
    /// Render params get uploaded on module selection in the terrain modifier editor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    public struct ModifierRenderParams
    {
        // Shared
        public ModifierType NoiseType;
        /// <summary>
        /// All 32 fields are four bytes wide, so the struct is 128 bytes with no padding between
        /// fields.
        /// </summary>
        public uint BiomeMask;
        public uint Requirements;
        public int Order;
        public int Seed;
        public int IntParam1;
        public int IntParam2;
        public int IntParam3;
        public float Frequency;
        public float Amplitude;
        public float FloatParam1;
        public float FloatParam2;
        public float FloatParam3;
        public float FloatParam4;
        public float FloatParam5;
        public float FloatParam6;
        public float FloatParam7;
        public float FloatParam8;
        public float FloatParam9;
        public float FloatParam10;
        public float FloatParam11;
        public float FloatParam12;
        public float FloatParam13;
        public float FloatParam14;
        public uint ColorParam1;
        public uint ColorParam2;
        public uint ColorParam3;
        public uint ColorParam4;

        // Provate/ interal
        public int CurveIndex0;
        /// <summary>
        /// One index per curve column of the modifier, four in total to match NUM_FLOAT_CURVES.
        /// </summary>
        public int CurveIndex1;
        public int CurveIndex2;
        public int CurveIndex3;
    }

    /// <summary>
    /// Holds one entry per valid modifier in list order; invalid modifiers are skipped, so a list
    /// position can differ from the modifier's index.
    /// </summary>
    public readonly List<ModifierRenderParams> ModifierRenderData = [];

    /// <summary>
    /// The lookup width is taken from this value when the texture is created; calling
    /// UpdateModifierCount later changes the count but not the existing texture.
    /// </summary>
    public int NumModifiers = 0;
    /// <summary>
    /// X is the column count (modifiers * 4, or 4 when there are none) and Y is the 128 rows; set
    /// in CreateCurveLut.
    /// </summary>
    public int2 LutTextureSize = int2.One;

    public ProceduralModifiersRenderData(Core.Renderer renderer, TerrainReference terrainReference)
    {
        _terrainReference = terrainReference;
        _renderer = renderer;

        // The count must be read first because CreateCurveLut sizes the texture from NumModifiers.
        UpdateModifierCount();
        CreateCurveLut(renderer, out _modifierCurveLut, out _modifierCurveImageView, out ModifierCurveData);

        ModifierTextures = new SimpleVkTexture[NUM_TEXTURES];
        ModifierTexturesImageViews = new VkImageView[NUM_TEXTURES];

        // Runs last because it writes into the slot arrays allocated just above and into the curve
        // bytes.
        SetupCelestialTerrainMods();
    }

    public void SetupCelestialTerrainMods()
    {
        ModifierRenderData.Clear();
        // Resets every texel so curves from a previous setup do not survive into this one.
        ClearLut();

        // Running index of the next free texture slot, shared across all modifiers.
        var currentTexIndex = 0;

        for (int modIndex = 0; modIndex < _terrainReference.TerrainModifiers.Count; modIndex++)
        {
            var modReference = _terrainReference.TerrainModifiers[modIndex];

            // Skipped modifiers still advance modIndex, so their columns keep the cleared pattern.
            if (!modReference.IsValid())
            {
                continue;
            }

            var modRenderData = modReference.ToRenderData(modIndex, currentTexIndex);

            // Write curves to data
            for (int curveIndex = 0; curveIndex < modReference.Curves.Count; curveIndex++)
            {
                var curve = modReference.Curves[curveIndex];
                // The target column is modIndex * 4 + curveIndex, and the row stride is the full
                // width. For example, with 3 modifiers the width is 12, and curve 1 of modifier 2
                // lands in column 9.
                curve.WriteValuesToByteArray(ModifierCurveData, CubicHermiteSpline.CurveTextureFormat.R16g16SFloatValuesAndGrad, modIndex * NUM_FLOAT_CURVES + curveIndex, NumModifiers * NUM_FLOAT_CURVES, LUT_RESOLUTION);
            }

            // Write references if applicable
            bool usesTextures = (modReference.Requirements & ModifierRequirements.Texture) != 0;
            if (usesTextures)
            {
                var textureReferences = modReference.TextureReferences;
                var texReferenceCount = textureReferences.Count;

                for (int texIndex = 0; texIndex < texReferenceCount; texIndex++)
                {
                    var referencedTexture = GetReferencedModifierTexture(textureReferences[texIndex]);
                    var actualTexIndex = currentTexIndex + texIndex;
                    // References past slot 15 are dropped, yet currentTexIndex still grows by the
                    // full count. For example, starting at 14 with 3 references fills slots 14 and
                    // 15 and leaves the counter at 17.
                    if (actualTexIndex >= NUM_TEXTURES)
                    {
                        break;
                    }
                    ModifierTextures[actualTexIndex] = referencedTexture.Texture;
                    ModifierTexturesImageViews[actualTexIndex] = referencedTexture.ImageView;
                }

                currentTexIndex += texReferenceCount;
            }

            ModifierRenderData.Add(modRenderData);
        }

        // Fill remaining texture slots with empty black textures
        for (var i = currentTexIndex; i < NUM_TEXTURES; i++)
        {
            // This loop does nothing once 16 or more slots have been claimed.
            ModifierTextures[i] = TextureReference.EmptyBlack.Texture;
            ModifierTexturesImageViews[i] = TextureReference.EmptyBlack.ImageView;
        }

        // Uploads the whole byte buffer, including the cleared columns of skipped modifiers.
        UploadDataToLut(_renderer, _modifierCurveLut, ModifierCurveData);
    }

    public void ClearLut()
    {
        // Writes 255 to the first byte of each texel, unlike the 0 used at creation; the gradient
        // half is set to all-zero bits.
        for (int i = 0; i < ModifierCurveData.Length; i += LUT_BPP)
        {
            ModifierCurveData[i] = 255;
            ModifierCurveData[i + 1] = 255;
            ModifierCurveData[i + 2] = 0;
            ModifierCurveData[i + 3] = 0;
        }
    }

    /// <summary>
    /// Updates the modifier count from the terrain reference and returns it.
    /// </summary>
    public int UpdateModifierCount()
    {
        // Only stores and returns the count; the lookup texture is not resized here.
        NumModifiers = _terrainReference.ProceduralModifiers.ModifierCount;
        return NumModifiers;
    }

    /// <summary>
    /// Create a lut and its image view based on the number of modifiers. If there are no modifiers, create a default curve.
    /// </summary>
    public void CreateCurveLut(Core.Renderer renderer, out SimpleVkTexture curveLut, out VkImageView imageView, out byte[] curveData)
    {
        // For example, 3 modifiers give a 12 x 128 lookup. With none, the width becomes 4 so the
        // texture is never zero wide; that branch also uploads at once, while the other relies on
        // SetupCelestialTerrainMods to upload.
        LutTextureSize = new int2(NumModifiers * NUM_FLOAT_CURVES, LUT_RESOLUTION);
        if (NumModifiers == 0)
        {
            LutTextureSize.X = NUM_FLOAT_CURVES;
            CreateDefaultCurve(renderer, out curveLut, out imageView, out curveData);
        }
        else
        {
            CreateCurveLutInternal(renderer, LutTextureSize.X, "ModifierCurveLut", "ModifierCurveLutImageView", out curveLut, out imageView, out curveData);
        }
    }

    /// <summary>
    /// Create a default constant curve _g_modifierCurveLut and upload it to the GPU, where Y = 0 evaluates to 1.
    /// </summary>
    public void CreateDefaultCurve(Core.Renderer renderer, out SimpleVkTexture curveLut, out VkImageView imageView, out byte[] curveData)
    {
        // Same four-column layout as a single modifier, uploaded immediately so the texture holds
        // data before any setup runs.
        CreateCurveLutInternal(renderer, NUM_FLOAT_CURVES, "DefaultCurveLut", "DefaultCurveLutImageView", out curveLut, out imageView, out curveData);
        UploadDataToLut(renderer, curveLut, curveData);
    }

    /// <summary>
    /// Internal function to create a curve _g_modifierCurveLut with a given width. 
    /// The curveData buffer is initialized to a max curve, so it will evalute to 1 at any point, if no modifier overwrites the whole curve.
    /// </summary>
    private void CreateCurveLutInternal(Core.Renderer renderer, int width, string lutName, string imageViewName, out SimpleVkTexture curveLut, out VkImageView imageView, out byte[] curveData)
    {
        // The texture is width columns by 128 rows in R16G16Sfloat; TransferDst allows the byte
        // upload and Sampled allows shader reads.
        curveLut = new SimpleVkTexture(
            "Terrain - Procedural modifiers - Curve lut",
            renderer.Device,
            width,
            LUT_RESOLUTION,
            1,
            VkFormat.R16G16Sfloat,
            1,
            1,
            false,
            VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst | VkImageUsageFlags.Sampled);

        // Initialize the LUT data to a max curve, so it will evalute to 1 at any point, if no modifier overwrites the whole curve.
        curveData = new byte[width * LUT_RESOLUTION * LUT_BPP];
        // For example, a width of 12 gives 12 * 128 * 4 = 6144 bytes, and every 4-byte texel
        // starts with the same pattern.
        for (int i = 0; i < curveData.Length; i += LUT_BPP)
        {
            curveData[i] = 0;
            curveData[i + 1] = 255;
            curveData[i + 2] = 0;
            curveData[i + 3] = 0;
        }

        var device = renderer.Device;
        // A 2D view spanning all mip levels and array layers of the texture.
        var lutImageViewCreateInfo = new VkImageViewCreateInfo
        {
            Image = curveLut.Image,
            ViewType = VkImageViewType.Image2D,
            Format = curveLut.Format,

            SubresourceRange = new VkImageSubresourceRange
            {
                AspectMask = VkImageAspectFlags.Color,
                LevelCount = curveLut.MipMapCount,
                LayerCount = curveLut.ArrayLayerCount
            },

            Components = Presets.Components.Default.Value
        };

        imageView = device.CreateImageView(ref lutImageViewCreateInfo, null);
    }

    private void UploadDataToLut(Core.Renderer renderer, SimpleVkTexture texture, byte[] data)
    {
        // The pool is disposed when the method returns; the command buffer is begun for one-time
        // submission and holds the upload commands.
        using var stagingPool = renderer.Allocator.CreateStagingPool(renderer.GraphicsAndCompute, 1);

        var lutCommandBuffer = stagingPool.NextCommandBuffer();
        lutCommandBuffer.Begin(VkCommandBufferUsageFlags.OneTimeSubmit);
        texture.UploadData(stagingPool, lutCommandBuffer, data, []);
        lutCommandBuffer.End();
    }

    /// <summary>
    /// Evaluates the longest curve. Returns default constant curve if no modifiers are active.
    /// </summary>
    public static float2 EvaluateModifierLut(byte[] lut, int2 lutDimensions, int modifierIndex, float key, float keyMin, float keyMax)
    {
        // An index of -1 means no modifier and yields value 1 with gradient 0.
        if (modifierIndex == -1)
            return new float2(1, 0);

        var lutWidth = lutDimensions.X;
        var lutHeight = lutDimensions.Y;

        modifierIndex = Math.Clamp(modifierIndex, 0, lutWidth - 1);
        var modifierIndexUvX = (modifierIndex + 0.5f) / lutWidth;
        // The key is normalized into 0..1 over [keyMin, keyMax] and clamped, so keys outside the
        // range read the end rows.
        var xCoord = Math.Clamp(((key - keyMin) / (keyMax - keyMin)), 0.0f, 1.0f);

        // Manual bilinear interpolation of the LUT, which is a 1d texture array, so it corresponds to linear interpolation.
        var indexX = Math.Clamp((int)(modifierIndexUvX * lutWidth), 0, lutWidth - 1);
        // Subtracting 0.5 aligns with texel centers. At 128 rows, xCoord 0.5 gives 63.5, so rows
        // 63 and 64 are blended with weight 0.5. At xCoord 0, coordY is -0.5 and the weight clamps
        // to 0; at 1, both rows clamp to 127.
        var coordY = xCoord * lutHeight - 0.5f;
        var uvYLower = Math.Clamp((int)Math.Floor(coordY), 0, lutHeight - 1);
        var uvYUpper = Math.Clamp(uvYLower + 1, 0, lutHeight - 1);
        var uvYAlpha = Math.Clamp(coordY - uvYLower, 0.0f, 1.0f);

        float v00 = 0;
        float v01 = 0;
        float d00 = 0;
        float d01 = 0;

        // Offset by R16G16_SFLOAT
        int idxBase00 = (uvYLower * lutWidth + indexX) * 4;
        int idxBase01 = (uvYUpper * lutWidth + indexX) * 4;

        ushort bits00 = (ushort)(lut[idxBase00] | (lut[idxBase00 + 1] << 8));
        ushort bits01 = (ushort)(lut[idxBase00 + 2] | (lut[idxBase00 + 3] << 8));
        v00 = (float)BitConverter.UInt16BitsToHalf(bits00);
        d00 = (float)BitConverter.UInt16BitsToHalf(bits01);

        ushort bits10 = (ushort)(lut[idxBase01] | (lut[idxBase01 + 1] << 8));
        ushort bits11 = (ushort)(lut[idxBase01 + 2] | (lut[idxBase01 + 3] << 8));
        v01 = (float)BitConverter.UInt16BitsToHalf(bits10);
        d01 = (float)BitConverter.UInt16BitsToHalf(bits11);

        // Value and gradient are each blended linearly between the two rows.
        return new float2(
            v00 * (1 - uvYAlpha) + v01 * uvYAlpha,
            d00 * (1 - uvYAlpha) + d01 * uvYAlpha
        );
    }

    public VkImageView GetLutImageView() => _modifierCurveImageView;
    /// <summary>
    /// Derived from NumModifiers * 4 columns and 128 rows, so 3 modifiers give (1/12, 1/128).
    /// </summary>
    public float2 GetLutTexelSize() => new float2(1.0f / (NumModifiers * 4), 1.0f / 128);

    public TextureReference GetReferencedModifierTexture(TextureReference modifierTextureReference)
    {
        // Reference entries are resolved through ModLibrary by Id; anything else is returned
        // unchanged.
        if (modifierTextureReference.IsReference())
        {
            return ModLibrary.Get<TextureReference>(modifierTextureReference.Id);
        }
        return modifierTextureReference;
    }

    /// <summary>
    /// Frees only the lookup texture and its view; the slot textures come from references or the
    /// shared black texture and are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _modifierCurveLut.Dispose();
        _renderer.Device.DestroyImageView(_modifierCurveImageView);
    }

    /// <summary>
    /// Internal data passed to the terrain modifier
    /// </summary>
    public struct ModifierInputData
    {
        /// <summary>
        /// A plain carrier whose constructor assigns each argument to the field of the same name.
        /// </summary>
        public ModifierInputData(
            float3 position,
            float3 textureNormal,
            float3 textureTangent,
            float3 textureBitangent,
            float3 approxSurfaceNormal,
            float modifierWeight,
            float3 gradientWeight,
            float celestialRadiusKm,
            int textureIndex,
            int lutCurveStartIndex)
        {
            Position = position;
            TextureNormal = textureNormal;
            TextureTangent = textureTangent;
            TextureBitangent = textureBitangent;
            ApproxSurfaceNormal = approxSurfaceNormal;
            ModifierWeight = modifierWeight;
            GradientWeight = gradientWeight;
            CelestialRadiusKm = celestialRadiusKm;
            TextureIndex = textureIndex;
            LutCurveStartIndex = lutCurveStartIndex;
        }

        public float3 Position;
        public float3 TextureNormal;
        public float3 TextureTangent;
        public float3 TextureBitangent;
        public float3 ApproxSurfaceNormal;
        public float ModifierWeight;
        public float3 GradientWeight;
        public float CelestialRadiusKm;

        public int TextureIndex;
        public int LutCurveStartIndex;
    }
}
