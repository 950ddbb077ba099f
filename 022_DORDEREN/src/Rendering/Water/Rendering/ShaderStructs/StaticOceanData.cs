/*
 * Ocean constants as sixteen four-byte fields, 64 bytes of data, with Size = 256 making the struct
 * at least 256 bytes. The fields cover radius and level, a uint Color, transparency depth,
 * tessellation edge length and range, the terrain height range, foam, wave count, and the
 * amplitude, wavelength and speed with their persistence values.
 */
using System.Runtime.InteropServices;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

// Required for being a push constant.
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 256)]
public unsafe struct StaticOceanData
{
    public float OceanRadius;
    public float OceanLevel;
    public uint Color;
    public float TransparencyDepth;

    // in screen space lengths
    public float TessellationEdgeLengthPixels;
    public float TessellationRangeMeters;

    // Vertical height of terrain
    public float TerrainMinHeight;
    public float TerrainMaxHeight;

    public float FoamAmount;
    public int WaveCount;

    public float WaveAmplitude;
    public float Wavelength;
    public float WaveSpeed;

    public float AmplitudePersistence;
    public float WavelengthPersistence;
    public float SpeedPersistence;
}
