using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Per-viewport lighting block of the global uniform buffer, in std140 order: where the cloud
/// shadow volume lies, for passes that read cloud shadows outside the cloud renderer; the
/// viewport's forward lights; the Sun's direction.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct UboLightingData
{
    public float4x4 EgoToCloudShadowVolume;
    public float4 CloudShadowVolumeOrigin;
    public float CloudShadowBottomRadius;
    public float CloudShadowTopRadius;
    /// <summary>
    /// 0 reads the flip volume, 1 the flop volume.
    /// </summary>
    public int CloudShadowVolumeIndex;
    /// <summary>
    /// Lights of a forward-lit viewport; the first ForwardLightCount entries of each array hold
    /// them.
    /// </summary>
    public int ForwardLightCount;
    /// <summary>
    /// xyz position, w range.
    /// </summary>
    public ForwardLightVectors ForwardLightPositionRange;
    /// <summary>
    /// rgb colour times intensity, w spot falloff offset.
    /// </summary>
    public ForwardLightVectors ForwardLightColorSpotOffset;
    /// <summary>
    /// xyz spot direction, w spot falloff scale.
    /// </summary>
    public ForwardLightVectors ForwardLightDirectionSpotScale;
    /// <summary>
    /// xyz the unit direction from the viewport's camera towards the Sun, w 1 while the Sun is in
    /// sight and 0 while the camera's nearby body hides it.
    /// </summary>
    public float4 SunDirection;
}

/// <summary>
/// One float4 per forward light, for as many lights as a viewport takes (16).
/// </summary>
[InlineArray(16)]
public struct ForwardLightVectors
{
    public float4 Vector;
}
