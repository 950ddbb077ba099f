/*
 * Plain data record: a validity flag, version, face and cell indices, grid resolution, and a
 * double-precision origin, X and Y vectors, and step.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public struct BubbleTerrainBasis
{
    public bool IsValid;
    public int Version;
    public int FaceId;
    public int CellX;
    public int CellY;
    public int CellGridResolution;
    public double3 OriginCcf;
    public double3 OriginDirCcf;
    public double3 X;
    public double3 Y;
    public double Step;
}
