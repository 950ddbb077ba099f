using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// >>> TEMPLATE-ONLY
/// Define a scalable instancing of a layer texture at
/// once location in the world.
/// </summary>
public class GroundClutterPlacementReference : IDataReference
{
    /// <summary>
    /// Comma-separated names of biomes this placement affects.
    /// Should match the names used in BiomesReference
    /// </summary>
    [XmlAttribute("Biomes")]
    public string RawBiomes;
    
    /// <summary>
    /// The texture tiled over the world which defines where in the world weights have been painted
    /// in a "mask" texture for this placement.
    /// </summary>
    [XmlElement("DistributionTexture")]
    public TextureReference DistributionTextureReference;

    /// <summary>
    /// The separation distance between instances in meters.
    /// </summary>
    [XmlElement("ObjectSeparation")]
    public DistanceReference ObjectSeparation;

    /// <summary>
    /// The maximum distance from the player to generate instances
    /// </summary>
    [XmlElement("GenerationRange")]
    public DistanceReference GenerationRange;
    
    /// <summary>
    /// Tiling of the distribution texture.
    /// 
    /// Measured in meters
    /// </summary>
    [XmlElement("DistributionTextureTiling")]
    public FloatReference DistributionTextureTiling;
    
    /// <summary>
    /// The minimum scale, uniformly sampled between at random per object
    /// </summary>
    [XmlElement("MinScale")]
    public Vector3Reference MinScale;
    
    /// <summary>
    /// The maximum scale, uniformly sampled between at random per object
    /// </summary>
    [XmlElement("MaxScale")]
    public Vector3Reference MaxScale;

    /// <summary>
    /// Orientation mode of the object, in relation to surface normal of the terrain
    /// </summary>
    [XmlElement("Orientation")]
    public ClutterOrientationReference Orientation;

    /// <summary>
    /// The minimum yaw in 'degrees' to rotate this placement randomly along its up axis
    /// </summary>
    [XmlElement("MinRotation")]
    public RadianReference MinRotation;
    
    /// <summary>
    /// The maximum yaw in 'degrees' to rotate this placement randomly along its up axis
    /// </summary>
    [XmlElement("MaxRotation")]
    public RadianReference MaxRotation;
    
    /// <summary>
    /// How flat must the terrain at the selected point be for this to generate?
    /// </summary>
    [XmlElement("SlopeMaskStrength")]
    public FloatReference SlopeMaskStrength;
    
    /// <summary>
    /// Contrast setting for slope mask.
    /// </summary>
    [XmlElement("SlopeMaskContrast")]
    public FloatReference SlopeMaskContrast;
    
    /// <summary>
    /// Bias setting for slope mask.
    /// </summary>
    [XmlElement("SlopeMaskBias")]
    public FloatReference SlopeMaskBias;
    
    /// <summary>
    /// Defines the spline of a curve used to describe the rise and fall of density with relation to altitude.
    /// </summary>
    [XmlElement("AltitudeDensityCurve")]
    public CubicHermiteSpline AltitudeDensityCurve;
    
    /// <summary>
    /// Whether or not to generate using an object type mask.
    /// </summary>
    [XmlElement("UseObjectTypeTexture")]
    public BoolReference UseObjectTypeTexture;

    /// <summary>
    /// Mask for object types. Will determine relative density of a specific material.
    /// </summary>
    [XmlElement("ObjectTypeTexture")]
    public TextureReference ObjectTypeTextureReference;

    /// <summary>
    /// Tiling for generation of ObjectTypeTexture
    /// </summary>
    [XmlElement("ObjectTypeTextureTiling")]
    public FloatReference ObjectTypeTextureTiling;
    
    /// <summary>
    /// How much to jitter the mask relative to its space on the grid so that the generator can be used with large tilings.
    /// </summary>
    [XmlElement("ObjectTypeTextureJitter")]
    public FloatReference ObjectTypeTextureJitter;
    
    /// <summary>
    /// Packed mask of biomes matching raw string ids
    /// Applied in ProcessBiomes
    /// </summary>
    [XmlIgnore]
    public uint BiomeMask;

    /// <summary>
    /// Convert this reference type into the parameters for the GPU buffer
    /// </summary>
    public ClutterCubeCellGrid.PlacementParams ToParameters()
    {
        // We allow editing a 2 value scale range, but save at 16 scales
        // spread evenly between the min and max scales
        ClutterCubeCellGrid.EcotypeScalesArray arr = new();
        
        // Index 0 holds MinScale and index 15 holds MaxScale, with equal steps between. With min 1
        // and max 2.5 each step adds 0.1, so index 5 is 1.5. The w component is 1 at both ends and
        // stays 1.
        for (var scaleIdx = 0; scaleIdx < 16; scaleIdx++)
        {
            var pct = scaleIdx / 15f;
            arr[scaleIdx] = float4.Lerp(new float4(MinScale.ToFloat3(), 1), new float4(MaxScale.ToFloat3(), 1), pct);
        }

        // Angles are kept as radians and sent in degrees, so the default range of 0 to 2π goes out
        // as 0 to 360. Distances are narrowed from double to float, and the bool becomes 0 or 1.
        return new ClutterCubeCellGrid.PlacementParams
        {
            Scales           = arr,
            OrientationMode  = (uint)Orientation.Mode,
            MinRotation      = (float)MinRotation.ToDegrees(),
            MaxRotation      = (float)MaxRotation.ToDegrees(),
            ObjectSeparation = (float)ObjectSeparation.InMeters(),
            GenerationRange  = (float)GenerationRange.InMeters(),
            DistributionTextureTiling = DistributionTextureTiling.Value,
            UseObjectTypeTexture = (uint)(UseObjectTypeTexture.Value ? 1 : 0),
            ObjectTypeTextureTiling = ObjectTypeTextureTiling.Value,
            ObjectTypeTextureJitter = ObjectTypeTextureJitter.Value,
            SlopeMaskBias = SlopeMaskBias.Value,
            SlopeMaskContrast = SlopeMaskContrast.Value,
            SlopeMaskStrength = SlopeMaskStrength.Value,
            AltitudeCurveTextureId = (uint)TextureReference.EmptyWhite.BindlessHandle,
            BiomeMask = BiomeMask,
        };
    }

    /// <summary>
    /// Validate Non-Configurable variables are valid and configurable ranges.
    /// </summary>
    public bool IsValid()
    {
        // Every check runs even after one fails, since &= does not short-circuit.
        var valid = ObjectSeparation.IsValid();
        valid &= GenerationRange.IsValid();
        valid &= MinScale.IsValid();
        valid &= MaxScale.IsValid();
        valid &= MinRotation.IsValid(); 
        valid &= MaxRotation.IsValid();
        valid &= SlopeMaskStrength.IsValid();
        valid &= SlopeMaskContrast.IsValid();
        valid &= SlopeMaskBias.IsValid();
        valid &= Orientation.IsValid();
        valid &= DistributionTextureTiling.IsValid();
        valid &= UseObjectTypeTexture.IsValid();
        // Object type tiling, texture and jitter are checked only when UseObjectTypeTexture is
        // true.
        valid &= UseObjectTypeTexture.Value == false || ObjectTypeTextureTiling.IsValid();
        valid &= ObjectTypeTextureReference != null || UseObjectTypeTexture.Value == false;
        valid &= UseObjectTypeTexture.Value == false || ObjectTypeTextureJitter.IsValid();
        return valid;
    }
    
    /// <summary>
    /// Load all placement values, curves and textures
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        ObjectSeparation.OnDataLoad(mod);
        GenerationRange.OnDataLoad(mod);
        MinScale.OnDataLoad(mod);
        MaxScale.OnDataLoad(mod);
        MinRotation.OnDataLoad(mod);
        MaxRotation.OnDataLoad(mod);

        SlopeMaskBias.OnDataLoad(mod);
        SlopeMaskContrast.OnDataLoad(mod);
        SlopeMaskStrength.OnDataLoad(mod);
        Orientation.OnDataLoad(mod);
        
        // Only these may be null here. The two textures have no constructor default, so they stay
        // null when the XML omits them.
        AltitudeDensityCurve?.OnDataLoad(mod);
        DistributionTextureReference?.OnDataLoad(mod);
        DistributionTextureTiling.OnDataLoad(mod);
        
        UseObjectTypeTexture.OnDataLoad(mod);
        ObjectTypeTextureReference?.OnDataLoad(mod);
        ObjectTypeTextureTiling.OnDataLoad(mod);
        ObjectTypeTextureJitter.OnDataLoad(mod);
    }

    /// <summary>
    /// Convert raw list of biome ids to a mask of packed bits
    /// Match BiomeId in GLSL
    /// </summary>
    public void ProcessBiomes(BiomesReference biomesReference)
    {
        // An empty or missing Biomes attribute means every biome, with all 32 bits set.
        if (!string.IsNullOrEmpty(RawBiomes))
        {
            // Cleared first so that repeated calls keep no bits from an earlier list.
            BiomeMask = 0;
            var rawBiomes = RawBiomes
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var rawBiome in rawBiomes)
            {
                var id = biomesReference.GetBiomeId(rawBiome);
                // Each named biome sets the bit at its id, so ids 0 and 3 give mask 9. A list with
                // only empty entries, such as ",", leaves the mask at 0.
                BiomeMask |= 1u << id;
            }
        }
        else
        {
            BiomeMask = uint.MaxValue;
        }
    }

    /// <summary>
    /// Sets constructor defaults
    /// </summary>
    public GroundClutterPlacementReference()
    {
        // XmlSerializer keeps these values for elements the XML omits, so they act as the
        // placement's defaults.
        RawBiomes = "";
        ObjectSeparation = new DistanceReference(1);
        GenerationRange = new DistanceReference(100);
        DistributionTextureTiling = new FloatReference(250);
        MinScale = new Vector3Reference(float3.One);
        MaxScale = new Vector3Reference(float3.One);
        Orientation = new ClutterOrientationReference(ClutterOrientationReference.OrientationMode.Up);
        MinRotation = new RadianReference(0);
        MaxRotation = new RadianReference(MathF.PI * 2);
        SlopeMaskStrength = new FloatReference(0.0f);
        SlopeMaskContrast = new FloatReference(1.0f);
        SlopeMaskBias = new FloatReference(0.0f);
        // Flat density of 1 between keys -5000 and 10000.
        AltitudeDensityCurve = new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint
                {
                    Key = new DoubleReference(-5000),
                    Value = new DoubleReference(1),
                },
                new SplinePoint
                {
                    Key = new DoubleReference(10000),
                    Value = new DoubleReference(1),
                },
            ],
        };
        UseObjectTypeTexture = new BoolReference(false);
        ObjectTypeTextureTiling = new FloatReference(500f);
        ObjectTypeTextureJitter = new FloatReference(0f);
        // Matches every biome until ProcessBiomes runs.
        BiomeMask = uint.MaxValue;
    }
}
