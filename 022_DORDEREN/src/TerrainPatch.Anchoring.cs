using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class TerrainPatchState
{
    /// <summary>
    /// Counts every change of the vertex positions (a full initialization or a window shift), so
    /// consumers that copy the patch, such as cloth terrain meshes, can tell a stale copy apart.
    /// </summary>
    public int ContentVersion;
}

public static partial class TerrainPatch
{
    /// <summary>
    /// The observer the patch window follows: the vehicle's CCF position, led along its CCF
    /// velocity by <paramref name="leadTime"/> seconds. False when the vehicle orbits no celestial
    /// (there is no terrain to follow) or the position is not finite.
    /// </summary>
    public static bool TryGetTerrainAnchorCcf(in ReadOnlyPhysicsStates states, double leadTime, out double3 positionCcf)
    {
        positionCcf = double3.Zero;
        if (states.Origin.Parent is not Celestial)
            return false;

        PhysicsStates.GetStatesCcf(in states.Origin, in states.Kinematic, out var vehiclePositionCcf, out var vehicleVelocityCcf, out _);
        if (double.IsFinite(leadTime) && leadTime > 0.0)
            vehiclePositionCcf += vehicleVelocityCcf * leadTime;

        if (!double.IsFinite(vehiclePositionCcf.X) || !double.IsFinite(vehiclePositionCcf.Y) || !double.IsFinite(vehiclePositionCcf.Z))
            return false;

        positionCcf = vehiclePositionCcf;
        return true;
    }

    /// <summary>
    /// The distance from the body centre to its terrain surface along a unit CCF direction: the
    /// mean radius plus the height map and its modifiers. A parent without terrain is its mean
    /// radius sphere.
    /// </summary>
    public static double GetTerrainRadiusCcf(in ReadOnlyPhysicsStates states, double3 terrainDirectionCcf)
    {
        var parent = states.Origin.Parent;
        if (parent is Celestial celestial)
            return celestial.MeanRadius + celestial.GetTerrainHeightFromDirCcf(terrainDirectionCcf, true);
        return parent?.MeanRadius ?? 0.0;
    }

    /// <summary>
    /// Anchors the window afresh around <paramref name="observerPositionCcf"/> and fills every
    /// vertex. The flat grid frame is snapped to the centre of the cube-sphere basis cell under the
    /// observer, so re-anchoring over the same ground rebuilds the same grid: its origin sits on
    /// the terrain under that cell centre, BasisX follows the cube face's u direction flattened
    /// into the tangent plane, and BasisY completes BasisX × BasisY = up. The centre cell is the
    /// grid cell nearest the observer and the ring-buffer offsets start at zero.
    /// </summary>
    private static void Initialize(in ReadOnlyPhysicsStates states, TerrainPatchState state, double3 observerPositionCcf, double gridStep)
    {
        var observerDirectionCcf = Double3Ex.NormalizeOrZero(observerPositionCcf);
        if (Double3Ex.IsExactlyZero(observerDirectionCcf) || state.QuadResolution <= 0)
            return;

        var bodyRadius = GetTerrainRadiusCcf(in states, observerDirectionCcf);
        var uv = CubeCellGrid.DirectionToQscUv(observerDirectionCcf, out var face);
        var gridResolution = GetBasisGridResolution(bodyRadius, gridStep);
        var cellX = GetBasisCellIndex(uv.X, gridResolution);
        var cellY = GetBasisCellIndex(uv.Y, gridResolution);
        var basisDirectionCcf = GetBasisDirectionCcf(face, cellX, cellY, gridResolution);

        // The face's u direction at the cell centre, from the centres of the cells on either side.
        var halfCell = 0.5 / gridResolution;
        var cellUv = new double2((cellX + 0.5) / gridResolution, (cellY + 0.5) / gridResolution);
        var alongU = CubeCellGrid.QscUvToDirection(face, cellUv + new double2(halfCell, 0.0))
                     - CubeCellGrid.QscUvToDirection(face, cellUv - new double2(halfCell, 0.0));
        var basisX = Double3Ex.NormalizeOrZero(alongU - double3.Dot(alongU, basisDirectionCcf) * basisDirectionCcf);
        if (Double3Ex.IsExactlyZero(basisX))
            basisX = Double3Ex.NormalizeOrZero(double3.Cross(double3.UnitZ, basisDirectionCcf));
        if (Double3Ex.IsExactlyZero(basisX))
            basisX = double3.UnitX;
        var basisY = double3.Cross(basisDirectionCcf, basisX);

        ref var anchor = ref state.Anchor;
        anchor = new TerrainPatchAnchor
        {
            IsValid = true,
            BasisOriginCcf = basisDirectionCcf * GetTerrainRadiusCcf(in states, basisDirectionCcf),
            BasisX = basisX,
            BasisY = basisY,
            GridStep = gridStep,
            QuadResolution = state.QuadResolution,
        };

        var offsetCcf = observerPositionCcf - anchor.BasisOriginCcf;
        anchor.CenterCellX = (int)Math.Round(double3.Dot(offsetCcf, basisX) / gridStep);
        anchor.CenterCellY = (int)Math.Round(double3.Dot(offsetCcf, basisY) / gridStep);

        var vertexResolution = state.VertexResolution;
        var halfResolution = vertexResolution / 2;
        for (var row = 0; row < vertexResolution; ++row)
        {
            for (var column = 0; column < vertexResolution; ++column)
            {
                var gridX = anchor.CenterCellX + column - halfResolution;
                var gridY = anchor.CenterCellY + row - halfResolution;
                state.VertexPositionsCcf[GetVertexIndex(row, column, vertexResolution)] =
                    GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));
            }
        }

        // Every triangle is rewritten, so no single row or column is marked.
        Array.Clear(state.DirtyQuadColumns);
        Array.Clear(state.DirtyQuadRows);
        state.NeedsFullTriangleUpload = true;
        state.AnyQuadsDirty = true;
        ++state.ContentVersion;
    }
}
