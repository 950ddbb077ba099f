/*
 * Encodes terrain and ocean contact as two independent bits, Terrain 1 and Ocean 2.
 * ToSituationFlag shifts them left one place, so the Flag constants hold the shifted values 2, 4
 * and 6.
 */
using System.Runtime.CompilerServices;
namespace DORDEREN;

public enum SurfaceContact : byte
{
    None,
    Terrain,
    Ocean,
    TerrainAndOcean
}
public static class SurfaceContactEx
{
    public const byte NoneFlag = 0;
    public const byte TerrainFlag = 2;
    public const byte OceanFlag = 4;
    public const byte TerrainAndOceanFlag = 6;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Situation ToSituationFlag(this SurfaceContact surfaceContact) => (Situation)((byte)surfaceContact << 1);
}
