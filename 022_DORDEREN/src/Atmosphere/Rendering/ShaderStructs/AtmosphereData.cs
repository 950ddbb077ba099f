using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Atmosphere.Rendering.ShaderStructs;

/// <summary>
/// One planet's atmosphere block, read from a dynamic uniform buffer by the atmosphere, cloud and
/// aurora passes. The float4 rows come first, then the scalars in rows of four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct AtmosphereData
{
    public float4 RayleighCoefficientsAndScaleHeight;
    public float4 MieCoefficientsAndScaleHeight;
    /// <summary>
    /// Camera-relative planet centre in xyz, the packed screen start coordinates in w.
    /// </summary>
    public float4 PlanetPositionAndPackedScreenStartCoords;
    public float4 MiePhaseFunctionAsymmetry;
    public float4 ozoneCoefficientsAndAltitude;

    public float4 AuroraMagXAndOvalLatitude;
    public float4 AuroraMagYAndOvalHalfWidth;
    public float4 AuroraMagZAndBrightness;
    public float4 AuroraDipoleCentreAndTopRadius;
    /// <summary>
    /// w is 1 when the camera is above the cloud tops.
    /// </summary>
    public float4 AuroraGreenAndAfterClouds;
    public float4 AuroraRedAndAirglow;

    public float MieAbsorptionMultiplier;
    public float BottomRadius;
    public float TopRadius;
    public float PlanetRadius;

    public float OzoneExtent;
    public float DistancePrecisionThreshold;
    public float VolumetricShadowsOpacity;
    public float AuroraPhase;

    /// <summary>
    /// 1 for every planet but the camera's nearby one.
    /// </summary>
    public int DistantPlanet;
    public int AtmosphereLutLayer;
    public int VolumetricShadowsUseFlip;
    public int AuroraFrameParity;
}
