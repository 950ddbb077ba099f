using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class BubbleTerrainBlocks
{
    /// <summary>
    /// Rotation of the grid's basis into CCF: local X and Y along the grid axes and Z along their
    /// normal, as the terrain patch pose is built.
    /// </summary>
    private static void GetBasisPose(BubbleTerrainGrid grid, out doubleQuat basis2Ccf)
    {
        var originCcf = grid.GetFlatPositionCcf(0.0, 0.0);
        var basisX = double3.Normalize(grid.GetFlatPositionCcf(1.0, 0.0) - originCcf);
        var basisY = double3.Normalize(grid.GetFlatPositionCcf(0.0, 1.0) - originCcf);
        var normal = double3.Normalize(double3.Cross(basisX, basisY));
        basis2Ccf = doubleQuat.CreateFromRotationMatrix(new double4x4(
            basisX.X, basisX.Y, basisX.Z, 0.0,
            basisY.X, basisY.Y, basisY.Z, 0.0,
            normal.X, normal.Y, normal.Z, 0.0,
            0.0, 0.0, 0.0, 1.0));
    }
}
