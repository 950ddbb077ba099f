using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Volume combination limits.
/// </summary>
public static class ExhaustMergeConstants
{
    public const float FULL_OVERLAP = 0.5f;

    /// <summary>
    /// Fraction of plume length used for the tail fade.
    /// </summary>
    public const float TAIL_FADE_BAND = 0.1f;

    /// <summary>
    /// Blend weight below which the diamond render fades.
    /// </summary>
    public const float DIAMOND_FADE_WEIGHT = 0.15f;

    public const float FADE_OUT_PRESSURE = 1.0f;

    public const float UNDEREXPANDED_JET_RATIO = 10.0f;

    public const float COPLANAR_OFFSET = 2.0f;

    /// <summary>
    /// Harmonics in the seam lobes.
    /// </summary>
    public const int LOBE_HARMONICS = 8;

    public const float LOBE_INFLATION = 1.0f;

    public const float LOBE_PEAK_STRENGTH = 7.0f;

    /// <summary>
    /// Angular sharpness of the seam inflation peaks.
    /// </summary>
    public const float LOBE_PEAK_SHARPNESS = 8.0f;

    /// <summary>
    /// Auto rounding starts when projected core diameter exceeds this many pixels.
    /// </summary>
    public const float SHAPE_ROUNDING_START = 1.5f;

    /// <summary>
    /// Auto rounding reaches the model amplitude at this many pixels.
    /// </summary>
    public const float SHAPE_ROUNDING_END = 4.0f;
}

/// <summary>
/// Runtime node in the retained exhaust merge tree.
/// </summary>
public struct ExhaustNode
{
    /// <summary>
    /// Parent node.
    /// </summary>
    public int Parent;

    /// <summary>
    /// Left child node.
    /// </summary>
    public int LeftChild;

    /// <summary>
    /// Right child node.
    /// </summary>
    public int RightChild;

    /// <summary>
    /// Leaf plume data.
    /// </summary>
    public PlumeData Plume;

    /// <summary>
    /// Merged or leaf plume origin.
    /// </summary>
    public float3 Position;

    /// <summary>
    /// Merged or leaf plume axis.
    /// </summary>
    public float3 Axis;

    /// <summary>
    /// Unbent origin.
    /// </summary>
    public float3 RestPosition;

    /// <summary>
    /// Unbent axis.
    /// </summary>
    public float3 RestAxis;

    /// <summary>
    /// Composite back pressure.
    /// </summary>
    public float AmbientPressure;

    /// <summary>
    /// Composite throat tail fade.
    /// </summary>
    public ExhaustAxialFade Fade;

    /// <summary>
    /// Composite nozzle exit tail fade.
    /// </summary>
    public ExhaustAxialFade ExitFade;

    /// <summary>
    /// Largest startup or shutdown ramp in this node.
    /// </summary>
    public float StartupShutdownRamp;

    /// <summary>
    /// Current temporal bend blend.
    /// </summary>
    public float BendBlend;

    /// <summary>
    /// Geometric length for this node.
    /// </summary>
    public float Length;

    public ExhaustPlumeBoundary Boundary;

    /// <summary>
    /// Contact distance from the parent plume origin.
    /// </summary>
    public float ContactStation;

    /// <summary>
    /// Leaf diamond fade state.
    /// </summary>
    public ExhaustDiamondFade DiamondFade;

    /// <summary>
    /// Blend weight supplied by the immediate parent.
    /// </summary>
    public float MergeWeight;

    public float Visibility;

    /// <summary>
    /// Inner seam expansion for merged plumes.
    /// </summary>
    public float RadiusOffset;

    /// <summary>
    /// Projected-size dependent shape rounding.
    /// </summary>
    public float ShapeRounding;

    public ExhaustTemplateData BlendedTemplateData;

    /// <summary>
    /// Weighted leaf values for volume modifiers.
    /// </summary>
    public ExhaustBlendedTemplateValues BlendedValues;

    public VolumetricExhaustInstance DominantInstance;
}

public static class ExhaustCombiner
{
    public struct Member
    {
        public PlumeData Plume;

        /// <summary>
        /// Origin in plume source local space.
        /// </summary>
        public float3 Position;

        /// <summary>
        /// Unit axis in plume source local space.
        /// </summary>
        public float3 Axis;

        /// <summary>
        /// Blend weight.
        /// </summary>
        public float Weight;

        public float AmbientPressure;
    }
}

public struct ExhaustBlendedTemplateValues
{
    public float LengthRadiusWeight;

    public float LengthNozzlePressureWeight;

    public float LengthJetExpansionWeight;

    public float LengthExitMachWeight;

    public float AbsorptionDensity;

    public float RefractionIntensity;

    public float MachDiamondMiddleRadius;

    public float EmissiveBrightness;

    public float ScatteringBrightness;
}

public struct ExhaustBendTarget
{
    public float3 Coefficient;

    public float Blend;
}
