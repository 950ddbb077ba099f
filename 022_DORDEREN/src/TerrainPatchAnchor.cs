namespace DORDEREN;

/// <summary>
/// Placement of a terrain patch's moving window: a flat grid frame in CCF (origin, two unit axes,
/// cell size), the grid cell under the window's centre, and the ring-buffer offsets that map
/// logical rows and columns to storage. Default means not yet anchored.
/// </summary>
public struct TerrainPatchAnchor
{
    public bool IsValid;
    public double3 BasisOriginCcf;
    public double3 BasisX;
    public double3 BasisY;
    public double GridStep;
    public int QuadResolution;
    public int CenterCellX;
    public int CenterCellY;
    public int RowOffset;
    public int ColumnOffset;
    public int QuadRowOffset;
    public int QuadColumnOffset;
}
