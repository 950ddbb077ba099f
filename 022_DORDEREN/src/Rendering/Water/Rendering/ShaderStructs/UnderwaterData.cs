/*
 * Three underwater floats, 12 bytes, which Size = 4 * 4 pads out to 16 bytes.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 4 * 4)]
public unsafe struct UnderwaterData
{
    public float ExtinctionScale;
    public float InscatterScale;

    public float CameraAltitudeAboveOceanLevel;
}
