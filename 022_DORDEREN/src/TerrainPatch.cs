namespace DORDEREN;

/// <summary>
/// Represents mutable CPU state owned by a terrain patch. The terrain update path rewrites the grid, then refreshes
/// cube-sphere positions for dirty vertices.
/// </summary>
public sealed partial class TerrainPatchState
{
    #region Properties

    /// <summary>
    /// Populated lazily the first time the terrain update path resolves the owning body. Cleared by <see cref="TerrainPatch.Reset"/>.
    /// </summary>
    public TerrainPatchAnchor Anchor;

    /// <summary>
    /// Local CCF positions for every vertex currently referenced by the patch.
    /// </summary>
    public Ellatix.Numerics.double3[] VertexPositionsCcf = [];

    /// <summary>
    /// Indicates that the GPU staging triangle buffer must be fully rewritten before the next render. Initial assignment is
    /// assumed to fire on the first update, no need to set it externally.
    /// </summary>
    public bool NeedsFullTriangleUpload = true;

    /// <summary>
    /// Wraps-around marker for quad columns whose cell data has been rewritten but whose vertex positions still need refreshing.
    /// Set by ShiftPositive/Negative X.
    /// </summary>
    public bool[] DirtyQuadColumns = [];

    /// <summary>
    /// Same as <see cref="DirtyQuadColumns"/> but for quad rows.
    /// </summary>
    public bool[] DirtyQuadRows = [];

    /// <summary>
    /// Cheap dirty flag for terrain rendering. Set by shift operations, reinitialization, dirty-vertex refreshes, or any other
    /// change that requires the render thread to re-upload this patch's GPU terrain data.
    /// </summary>
    public bool AnyQuadsDirty;

    /// <summary>
    /// Per-patch coverage extension applied by the guard ring during binning. Zero means shared boundary corners must collapse in
    /// screen space; a positive value lets the guard overfetch slightly without disconnecting from the patch geometry.
    /// </summary>
    public double GuardExtensionDistance;

    /// <summary>
    /// Indicates whether this patch is currently using the coarse fixed-triangle culling path instead of the regular grid.
    /// </summary>
    public bool IsCoarseMode;
    
    #endregion

    /// <summary>
    /// Indicates the current quad resolution.
    /// </summary>
    public int QuadResolution { get; private set; }

    /// <summary>
    /// Indicates the current vertex resolution.
    /// </summary>
    public int VertexResolution => TerrainPatch.GetVertexResolution(this.QuadResolution);

    /// <summary>
    /// Indicates the target <paramref name="quadResolution"/> and reallocates patch storage when the size changes, clearing all
    /// anchor bookkeeping.
    /// </summary>
    public void Configure(int quadResolution)
    {
        // Zero and negative sizes are rejected before any storage changes, so a failed call leaves
        // the state as it was.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quadResolution);

        // Nothing is reallocated, and the anchor and dirty data survive, only when the size and
        // all three buffers already agree. Calling again with the same size does nothing.
        if (this.QuadResolution == quadResolution
            && this.VertexPositionsCcf.Length == TerrainPatch.GetVertexCount(quadResolution)
            && this.DirtyQuadColumns.Length == quadResolution
            && this.DirtyQuadRows.Length == quadResolution)
        {
            return;
        }

        this.QuadResolution = quadResolution;
        // Vertex storage is (q+1)². For q = 8 that is 81 positions, while the dirty markers hold
        // one flag per quad column and per quad row (8 each).
        this.VertexPositionsCcf = new Ellatix.Numerics.double3[TerrainPatch.GetVertexCount(quadResolution)];
        this.DirtyQuadColumns = new bool[quadResolution];
        this.DirtyQuadRows = new bool[quadResolution];
        // The shift routines index with both state.VertexResolution and anchor.QuadResolution, so
        // an anchor laid out for the old size must not survive a resize.
        this.Anchor = default;
        this.NeedsFullTriangleUpload = true;
    }
}

/// <summary>
/// Implements the single-level cube-sphere terrain patch moving window for one planet frame.
/// </summary>
public static partial class TerrainPatch
{
    /// <summary>
    /// Meters per cell for a first initialization. It is also the cell width used to size the patch
    /// in GetDesiredQuadResolution.
    /// </summary>
    public const double BaseQuadWidth = 2.0;
    public const int MinQuadResolution = 4;
    public const int MaxQuadResolution = 64;
    /// <summary>
    /// Eight guard quads (four edge bands and four corners) at two triangles each give sixteen
    /// guard triangles.
    /// </summary>
    public const int GuardQuadCount = 8;
    /// <summary>
    /// Compound child layout: patch triangles [0, 2q²), then the sixteen guard triangles, then the
    /// box at 2q²+16. For q = 4 that is 32 + 16 triangles and 49 children, with the box at index
    /// 48.
    /// </summary>
    public const int GuardTriangleCount = GuardQuadCount * 2;
    public const int CoarseBoxCount = 1;
    /// <summary>
    /// Doubles the bounding radius so the patch spans the vehicle's full diameter.
    /// </summary>
    private const double PatchCoverageRadiusFactor = 2.0;
    /// <summary>
    /// The observer may wander this many cells from the center on either axis before the window
    /// shifts.
    /// </summary>
    private const int CenterOffsetToleranceCells = 1;
    /// <summary>
    /// The patch is reanchored once the surface point under the observer's cell misses the observer
    /// by more than this fraction of a cell. For a 2 m step the limit is 0.5 m.
    /// </summary>
    private const double ReanchorCenterErrorGridStepFactor = 0.25;
    /// <summary>
    /// Larger jumps rebuild the whole grid instead of walking one column or row at a time.
    /// </summary>
    private const int MaxShiftStepsBeforeReinitialize = 128;
    private const double WindowLeadFactor = 2.0;
    private const double ProximityMarginMeters = 8;
    private const double ParabolicImpactArcStepMeters = 2.0;
    private const int ParabolicMaxMarchSamples = 256;

    #region Patch mesh mapping

    /// <summary>
    /// Indicates the number of logical and physical vertices per axis.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetVertexResolution(int quadResolution) => quadResolution + 1;

    /// <summary>
    /// Indicates the number of triangles in the patch and its guard ring.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetTriangleCount(int quadResolution) => (2 * quadResolution * quadResolution) + GuardTriangleCount;

    /// <summary>
    /// Indicates the number of operator-facing BepuPhysics compound children, including the synthetic bounding-box child.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetChildCount(int quadResolution) => GetTriangleCount(quadResolution) + 1;

    /// <summary>
    /// Indicates the number of triangles contributed by the regular terrain patch grid alone.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetPatchTriangleCount(int quadResolution) => 2 * quadResolution * quadResolution;

    /// <summary>
    /// Indicates the first triangle index that belongs to the 8-quad guard ring directly adjacent to the main patch.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetGuardTriangleStartIndex(int quadResolution) => GetPatchTriangleCount(quadResolution);

    /// <summary>
    /// Indicates the child index of the synthetic coarse-mode bounding box in the regular sim-native patch compound.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetCoarseBoxIndex(int quadResolution) => GetTriangleCount(quadResolution);

    /// <summary>
    /// Indicates the number of logical and physical vertices in the patch.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetVertexCount(int quadResolution)
    {
        // For q = 8 this is 9 × 9 = 81.
        var vertexResolution = GetVertexResolution(quadResolution);
        return vertexResolution * vertexResolution;
    }

    #endregion

    /// <summary>
    /// Indicates the target quad resolution for a vehicle with a given merged geometry bounding sphere radius. The target keeps
    /// one cell of slack around the patch's half-width so anchor re-centering has room before requiring reinitialization.
    /// </summary>
    /// <param name="boundingSphereRadiusGeom">Indicates the merged geometry bounding sphere radius in meters provided by
    /// <see cref="ModelSphere.RecomputeMergedBoundingSphere"/> on the vehicle's sim model.</param>
    /// <returns>Returns the target quad resolution clamped to
    /// [<see cref="MinQuadResolution"/>, <see cref="MaxQuadResolution"/>] and rounded up to the next even number.</returns>
    public static int GetDesiredQuadResolution(double boundingSphereRadiusGeom)
    {
        // Adds 4 m of slack on top of the diameter.
        const double SlackMeters = 4.0;
        var patchCoverageMeters = (PatchCoverageRadiusFactor * boundingSphereRadiusGeom) + SlackMeters;
        // For a 5 m radius: 2·5 + 4 = 14 m, which is 7 cells, rounded up to 8. A zero radius gives
        // 2 cells, which is raised to the minimum of 4.
        var raw = (int)Math.Ceiling(patchCoverageMeters / BaseQuadWidth);
        // An even quad count makes the vertex count odd. That gives a center vertex, and the
        // window spans CenterCell ± q/2 exactly, matching the half-width used by the shift and
        // guard code.
        if ((raw & 1) != 0)
        {
            ++raw;
        }

        // Both limits are even, so clamping keeps the result even.
        return int.Clamp(raw, MinQuadResolution, MaxQuadResolution);
    }

    #region Construction and updates

    /// <summary>
    /// Resets the state to the uninitialized defaults. The next <see cref="UpdateState"/> call performs a full initialization
    /// on confirmed focal-anchor data.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static void Reset(TerrainPatchState state)
    {
        // Only the anchor and the flags are reset. Array sizes and QuadResolution stay, so
        // Configure need not run again for the same size.
        state.Anchor = default;
        state.NeedsFullTriangleUpload = true;
        Array.Clear(state.DirtyQuadColumns);
        Array.Clear(state.DirtyQuadRows);
        state.AnyQuadsDirty = false;
    }

    /// <summary>
    /// Indicates <paramref name="state"/>'s moving window and returns false if anchor data is unavailable this frame.
    /// </summary>
    public static bool UpdateState(
        in ReadOnlyPhysicsStates states, 
        TerrainPatchState state,
        double terrainLeadTime = 0.0)
    {
        // With no anchor position this frame, the state is left untouched and false is returned.
        if (!TryGetTerrainAnchorCcf(in states, terrainLeadTime, out var updateObserverPositionCcf))
        {
            return false;
        }

        // An observer at the frame origin has no surface direction to project onto.
        var updateObserverDirectionCcf = Double3Ex.NormalizeOrZero(updateObserverPositionCcf);
        if (Double3Ex.IsExactlyZero(updateObserverDirectionCcf))
        {
            return false;
        }

        const double centerOffsetTolerance = CenterOffsetToleranceCells;

        // On first use, or with an unusable step, the grid is built from scratch at the base cell
        // width. Later rebuilds keep the current step.
        if (!state.Anchor.IsValid || !double.IsFinite(state.Anchor.GridStep) || state.Anchor.GridStep <= 0.0)
        {
            Initialize(in states, state, updateObserverPositionCcf, BaseQuadWidth);
            return true;
        }

        var offsetFromBasisOriginCcf = updateObserverPositionCcf - state.Anchor.BasisOriginCcf;

        // These are continuous cell coordinates on the flat basis plane. For example, 7 m along
        // BasisX with a 2 m step is cell 3.5.
        var vehicleCellX = Ellatix.Numerics.double3.Dot(offsetFromBasisOriginCcf, state.Anchor.BasisX) / state.Anchor.GridStep;
        var vehicleCellY = Ellatix.Numerics.double3.Dot(offsetFromBasisOriginCcf, state.Anchor.BasisY) / state.Anchor.GridStep;

        // This is checked before shifting because shifts only slide along the flat basis plane.
        // They cannot correct divergence between that plane and the curved surface.
        if (ShouldReanchor(in states, in state.Anchor, updateObserverPositionCcf, vehicleCellX, vehicleCellY))
        {
            Initialize(in states, state, updateObserverPositionCcf, state.Anchor.GridStep);
            return true;
        }

        // Shift just far enough to bring the observer back inside the ±1 cell band. With center
        // 10, an observer at 11.3 gives ceil(0.3) = 1 (new center 11), at 13.5 gives 3 (center
        // 13), and at 8.2 gives floor(-0.8) = -1 (center 9).
        var shiftX = 0;
        if (vehicleCellX > (state.Anchor.CenterCellX + centerOffsetTolerance))
        {
            shiftX = (int)Math.Ceiling(vehicleCellX - (state.Anchor.CenterCellX + centerOffsetTolerance));
        }
        else if (vehicleCellX < (state.Anchor.CenterCellX - centerOffsetTolerance))
        {
            shiftX = (int)Math.Floor(vehicleCellX - (state.Anchor.CenterCellX - centerOffsetTolerance));
        }

        var shiftY = 0;
        if (vehicleCellY > (state.Anchor.CenterCellY + centerOffsetTolerance))
        {
            shiftY = (int)Math.Ceiling(vehicleCellY - (state.Anchor.CenterCellY + centerOffsetTolerance));
        }
        else if (vehicleCellY < (state.Anchor.CenterCellY - centerOffsetTolerance))
        {
            shiftY = (int)Math.Floor(vehicleCellY - (state.Anchor.CenterCellY - centerOffsetTolerance));
        }

        // Each shift recomputes a full column or row of surface points, so a jump of more than 128
        // cells rebuilds once instead.
        if (Math.Abs(shiftX) > MaxShiftStepsBeforeReinitialize || Math.Abs(shiftY) > MaxShiftStepsBeforeReinitialize)
        {
            Initialize(in states, state, updateObserverPositionCcf, state.Anchor.GridStep);
            return true;
        }

        // X shifts run before Y shifts, so every row refreshed by a Y shift uses the final
        // CenterCellX.
        while (shiftX > 0)
        {
            ShiftPositiveX(in states, state);
            --shiftX;
        }

        while (shiftX < 0)
        {
            ShiftNegativeX(in states, state);
            ++shiftX;
        }

        while (shiftY > 0)
        {
            ShiftPositiveY(in states, state);
            --shiftY;
        }

        while (shiftY < 0)
        {
            ShiftNegativeY(in states, state);
            ++shiftY;
        }

        return true;
    }
   
    /// <summary>
    /// Indicates the grid-space bounds of the eight guard quads around the patch: four edge bands followed by four corners,
    /// each extending outward by <paramref name="guardExtensionDistance"/>.
    /// </summary>
    public static void GetGuardQuadGridBounds(
        in TerrainPatchAnchor anchor, 
        double guardExtensionDistance, 
        Span<(double minGridX, double minGridY, double maxGridX, double maxGridY)> guardQuads)
    {
        // Converts the extension from meters to cells; 2 m at a 2 m step is one cell. A zero
        // extension gives zero-width guard quads lying on the patch border.
        var guardExtensionGridStep = guardExtensionDistance / anchor.GridStep;
        // This is the half-width in cells; with q = 8 the patch spans center ± 4.
        var lowerBound = anchor.QuadResolution / 2.0;
        // The "Lower/Upper" bounds are on X and the "Left/Right" bounds are on Y. Entries are
        // (minX, minY, maxX, maxY), and the span must hold at least eight of them.
        var centerLowerBound = anchor.CenterCellX - lowerBound;
        var centerUpperBound = anchor.CenterCellX + lowerBound;
        var centerLeftBound = anchor.CenterCellY - lowerBound;
        var centerRightBound = anchor.CenterCellY + lowerBound;
        var innerLowerBound = centerLowerBound - guardExtensionGridStep;
        var innerUpperBound = centerUpperBound + guardExtensionGridStep;
        var innerLeftBound = centerLeftBound - guardExtensionGridStep;
        var innerRightBound = centerRightBound + guardExtensionGridStep;
        // Order: +Y band, -Y band, +X band, -X band, then the corners (+X,+Y), (-X,+Y), (+X,-Y),
        // (-X,-Y). Edge bands span only the patch width, and the corners fill the diagonals.
        guardQuads[0] = (centerLowerBound, centerRightBound, centerUpperBound, innerRightBound);
        guardQuads[1] = (centerLowerBound, innerLeftBound, centerUpperBound, centerLeftBound);
        guardQuads[2] = (centerUpperBound, centerLeftBound, innerUpperBound, centerRightBound);
        guardQuads[3] = (innerLowerBound, centerLeftBound, centerLowerBound, centerRightBound);
        guardQuads[4] = (centerUpperBound, centerRightBound, innerUpperBound, innerRightBound);
        guardQuads[5] = (innerLowerBound, centerRightBound, centerLowerBound, innerRightBound);
        guardQuads[6] = (centerUpperBound, innerLeftBound, innerUpperBound, centerLeftBound);
        guardQuads[7] = (innerLowerBound, innerLeftBound, centerLowerBound, centerLeftBound);
    }

    /// <summary>
    /// Indicates the current honest terrain pose from the live anchor. Returns false when the state has not been initialized yet.
    /// </summary>
    public static bool TryGetPose(in TerrainPatchAnchor anchor, out Ellatix.Numerics.double3 terrainPositionCcf, out Ellatix.Numerics.doubleQuat terrain2Ccf)
    {
        // The out values are always assigned: zero position and identity rotation when the anchor
        // is invalid.
        if (!anchor.IsValid)
        {
            terrainPositionCcf = Ellatix.Numerics.double3.Zero;
            terrain2Ccf = Ellatix.Numerics.doubleQuat.Identity;
            return false;
        }

        terrainPositionCcf = anchor.BasisOriginCcf;
        // The normal is BasisX × BasisY, which completes a right-handed frame.
        var surfaceNormal = Ellatix.Numerics.double3.Normalize(Ellatix.Numerics.double3.Cross(anchor.BasisX, anchor.BasisY));
        // The rows hold the basis vectors, so local X, Y and Z map to BasisX, BasisY and the
        // normal. This is a proper rotation only if BasisX and BasisY are orthonormal.
        terrain2Ccf = Ellatix.Numerics.doubleQuat.CreateFromRotationMatrix(new Ellatix.Numerics.double4x4(
            anchor.BasisX.X, anchor.BasisX.Y, anchor.BasisX.Z, 0.0,
            anchor.BasisY.X, anchor.BasisY.Y, anchor.BasisY.Z, 0.0,
            surfaceNormal.X, surfaceNormal.Y, surfaceNormal.Z, 0.0,
            0.0, 0.0, 0.0, 1.0));
        return true;
    }

    #endregion

    /// <summary>
    /// Indicates the flat vertex position's index at the provided <paramref name="row"/> and <paramref name="column"/> with a
    /// <paramref name="vertexResolution"/>.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int GetVertexIndex(int row, int column, int vertexResolution) => (row * vertexResolution) + column;

    /// <summary>
    /// Shifts the moving patch window in +X by one terrain cell and refreshes only the newly exposed column.
    /// </summary>
    private static void ShiftPositiveX(in ReadOnlyPhysicsStates states, TerrainPatchState state)
    {
        ref var anchor = ref state.Anchor;
        var vertexResolution = state.VertexResolution;
        // With an even q the vertex count is odd, so vertexResolution/2 equals q/2 and local
        // column 0 sits q/2 cells left of center.
        var halfResolution = vertexResolution / 2;

        ++anchor.CenterCellX;
        // Ring buffer: the physical column that held the old logical column 0 becomes the new last
        // logical column. For example, with offset 2→3 and 9 columns, local 8 maps to (8+3)
        // wrapped = 2.
        ++anchor.ColumnOffset;
        if (anchor.ColumnOffset == vertexResolution) anchor.ColumnOffset = 0;

        // Quad offsets wrap on QuadResolution separately because there is one fewer quad column
        // than vertex columns.
        ++anchor.QuadColumnOffset;
        if (anchor.QuadColumnOffset == anchor.QuadResolution) anchor.QuadColumnOffset = 0;

        // Only the newly exposed edge is recomputed. Every other vertex keeps its stored position
        // under the new mapping.
        var localColumn = vertexResolution - 1;
        for (var localRow = 0; localRow < vertexResolution; ++localRow)
        {
            var physicalColumn = GetPhysicalColumn(in anchor, localColumn, vertexResolution);
            var physicalRow = GetPhysicalRow(in anchor, localRow, vertexResolution);
            // For example, center 10 and q = 8: local column 8 is gridX 14.
            var gridX = anchor.CenterCellX + localColumn - halfResolution;
            var gridY = anchor.CenterCellY + localRow - halfResolution;
            state.VertexPositionsCcf[GetVertexIndex(physicalRow, physicalColumn, vertexResolution)] = GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));
        }

        // Marks the quad column beside the new edge; the render side finds it through
        // AnyQuadsDirty.
        state.DirtyQuadColumns[GetPhysicalQuadColumn(in anchor, anchor.QuadResolution - 1)] = true;
        state.AnyQuadsDirty = true;
        ++state.ContentVersion;
    }

    /// <summary>
    /// Shifts the moving patch window in -X by one terrain cell and refreshes only the newly exposed column.
    /// </summary>
    private static void ShiftNegativeX(in ReadOnlyPhysicsStates states, TerrainPatchState state)
    {
        ref var anchor = ref state.Anchor;
        var vertexResolution = state.VertexResolution;
        var halfResolution = vertexResolution / 2;

        --anchor.CenterCellX;
        // Mirror of the +X case: the storage of the old last logical column becomes logical column
        // 0, which is recomputed below.
        --anchor.ColumnOffset;
        if (anchor.ColumnOffset < 0) anchor.ColumnOffset = vertexResolution - 1;

        --anchor.QuadColumnOffset;
        if (anchor.QuadColumnOffset < 0) anchor.QuadColumnOffset = anchor.QuadResolution - 1;

        var localColumn = 0;
        for (var localRow = 0; localRow < vertexResolution; ++localRow)
        {
            var physicalColumn = GetPhysicalColumn(in anchor, localColumn, vertexResolution);
            var physicalRow = GetPhysicalRow(in anchor, localRow, vertexResolution);
            var gridX = anchor.CenterCellX + localColumn - halfResolution;
            var gridY = anchor.CenterCellY + localRow - halfResolution;
            state.VertexPositionsCcf[GetVertexIndex(physicalRow, physicalColumn, vertexResolution)] = GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));
        }

        state.DirtyQuadColumns[GetPhysicalQuadColumn(in anchor, 0)] = true;
        state.AnyQuadsDirty = true;
        ++state.ContentVersion;
    }

    /// <summary>
    /// Shifts the moving patch window in +Y by one terrain cell and refreshes only the newly exposed row.
    /// </summary>
    private static void ShiftPositiveY(in ReadOnlyPhysicsStates states, TerrainPatchState state)
    {
        ref var anchor = ref state.Anchor;
        var vertexResolution = state.VertexResolution;
        var halfResolution = vertexResolution / 2;

        ++anchor.CenterCellY;
        // This is the same ring-buffer scheme as the X shifts, applied to rows.
        ++anchor.RowOffset;
        if (anchor.RowOffset == vertexResolution) anchor.RowOffset = 0;

        ++anchor.QuadRowOffset;
        if (anchor.QuadRowOffset == anchor.QuadResolution) anchor.QuadRowOffset = 0;

        // The new row is resolved through the current column offset, which is why Y shifts follow
        // the X shifts.
        var localRow = vertexResolution - 1;
        for (var localColumn = 0; localColumn < vertexResolution; ++localColumn)
        {
            var physicalColumn = GetPhysicalColumn(in anchor, localColumn, vertexResolution);
            var physicalRow = GetPhysicalRow(in anchor, localRow, vertexResolution);
            var gridX = anchor.CenterCellX + localColumn - halfResolution;
            var gridY = anchor.CenterCellY + localRow - halfResolution;
            state.VertexPositionsCcf[GetVertexIndex(physicalRow, physicalColumn, vertexResolution)] = GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));
        }

        state.DirtyQuadRows[GetPhysicalQuadRow(in anchor, anchor.QuadResolution - 1)] = true;
        state.AnyQuadsDirty = true;
        ++state.ContentVersion;
    }

    /// <summary>
    /// Shifts the moving patch window in -Y by one terrain cell and refreshes only the newly exposed row.
    /// </summary>
    private static void ShiftNegativeY(in ReadOnlyPhysicsStates states, TerrainPatchState state)
    {
        ref var anchor = ref state.Anchor;
        var vertexResolution = state.VertexResolution;
        var halfResolution = vertexResolution / 2;

        --anchor.CenterCellY;
        --anchor.RowOffset;
        if (anchor.RowOffset < 0) anchor.RowOffset = vertexResolution - 1;

        --anchor.QuadRowOffset;
        if (anchor.QuadRowOffset < 0) anchor.QuadRowOffset = anchor.QuadResolution - 1;

        var localRow = 0;
        for (var localColumn = 0; localColumn < vertexResolution; ++localColumn)
        {
            var physicalColumn = GetPhysicalColumn(in anchor, localColumn, vertexResolution);
            var physicalRow = GetPhysicalRow(in anchor, localRow, vertexResolution);
            var gridX = anchor.CenterCellX + localColumn - halfResolution;
            var gridY = anchor.CenterCellY + localRow - halfResolution;
            state.VertexPositionsCcf[GetVertexIndex(physicalRow, physicalColumn, vertexResolution)] = GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));
        }

        state.DirtyQuadRows[GetPhysicalQuadRow(in anchor, 0)] = true;
        state.AnyQuadsDirty = true;
        ++state.ContentVersion;
    }

    /// <summary>
    /// Indicates the physical vertex column corresponding to a logical grid column.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetPhysicalColumn(in TerrainPatchAnchor anchor, int localColumn, int vertexResolution)
        => WrapIndex(localColumn + anchor.ColumnOffset, vertexResolution);

    /// <summary>
    /// Indicates the physical vertex row corresponding to a logical grid row.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetPhysicalRow(in TerrainPatchAnchor anchor, int localRow, int vertexResolution)
        => WrapIndex(localRow + anchor.RowOffset, vertexResolution);

    /// <summary>
    /// Indicates the physical quad column whose cell data needs to be read when resolving a grid cell.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetPhysicalQuadColumn(in TerrainPatchAnchor anchor, int localQuadColumn)
        => WrapIndex(localQuadColumn + anchor.QuadColumnOffset, anchor.QuadResolution);

    /// <summary>
    /// Indicates the physical quad row whose cell data needs to be read when resolving a grid cell.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetPhysicalQuadRow(in TerrainPatchAnchor anchor, int localQuadRow)
        => WrapIndex(localQuadRow + anchor.QuadRowOffset, anchor.QuadResolution);

    /// <summary>
    /// Indicates the flat CCF world position for a logical patch grid coordinate. This is the un-snapped, pre-terrain
    /// "used" position; <see cref="GetTerrainVertexCcf"/> applies the subdivision surface.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Ellatix.Numerics.double3 GetFlatGridPositionCcf(in TerrainPatchAnchor anchor, int gridX, int gridY)
        => anchor.BasisOriginCcf
            + (gridX * anchor.GridStep * anchor.BasisX)
            + (gridY * anchor.GridStep * anchor.BasisY);

    /// <summary>
    /// Indicates the flat CCF world position for a continuous patch grid coordinate. Guard-ring refresh uses this for shared
    /// boundary edges so adjacent guard quads can stay watertight without forcing the patch itself to subdivide that far.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Ellatix.Numerics.double3 GetFlatGridPositionCcf(in TerrainPatchAnchor anchor, double gridX, double gridY)
        => anchor.BasisOriginCcf
            + (gridX * anchor.GridStep * anchor.BasisX)
            + (gridY * anchor.GridStep * anchor.BasisY);

    /// <summary>
    /// Indicates the terrain-following world position for a continuous grid coordinate using the patch's anchored frame.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static Ellatix.Numerics.double3 GetTerrainVertexFromGrid(in ReadOnlyPhysicsStates states, in TerrainPatchAnchor anchor, double gridX, double gridY)
        => GetTerrainVertexCcf(in states, GetFlatGridPositionCcf(in anchor, gridX, gridY));

    /// <summary>
    /// Indicates whether the current patch anchor has drifted far enough from the vehicle that the lightweight shifting policy
    /// is no longer appropriate and the patch should be reinitialized.
    /// </summary>
    private static bool ShouldReanchor(
        in ReadOnlyPhysicsStates states, 
        in TerrainPatchAnchor anchor,
        Ellatix.Numerics.double3 vehicleTerrainPositionCcf, 
        double vehicleCellX, 
        double vehicleCellY)
    {
        // The limit is a quarter of a cell.
        var maxCenterErrorMeters = ReanchorCenterErrorGridStepFactor * anchor.GridStep;
        // Maps the observer's continuous cell back through the flat plane onto the surface and
        // compares the result with the observer itself.
        var vehicleTerrainSurfacePositionCcf = GetTerrainVertexCcf(in states,
            GetFlatGridPositionCcf(in anchor, vehicleCellX, vehicleCellY));
        // Despite the name, this is a squared distance, compared against the squared limit to
        // avoid a square root. A 2 m step gives 0.5 m, or 0.25 m².
        var centerErrorMeters = (vehicleTerrainSurfacePositionCcf - vehicleTerrainPositionCcf).LengthSquared();
        return centerErrorMeters > (maxCenterErrorMeters * maxCenterErrorMeters);
    }

    /// <summary>
    /// Indicates the wrapped index of <paramref name="value"/> in the range [0, <paramref name="length"/>).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static int WrapIndex(int value, int length)
    {
        // Corrects by one length only. Callers add an offset in [0, length) to a local index in
        // [0, length), so the sum stays below 2·length.
        if (value < 0) return value + length;
        if (value >= length) return value - length;
        return value;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetBasisGridResolution(double bodyRadius, double gridStep)
    {
        const double CubeFaceHalfAnglePi = Math.PI / 2.0;
        // π/2 · R is the arc across a face through its center. R = 1000 m at a 2 m step gives
        // ceil(785.4) = 786 cells.
        var facePatchSize = CubeFaceHalfAnglePi * bodyRadius;
        // The step is floored at 1 mm to avoid dividing by zero, and the result is at least one
        // cell.
        return Math.Max(1, (int)Math.Ceiling(facePatchSize / Math.Max(gridStep, 1e-3)));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int GetBasisCellIndex(double uv, int gridResolution)
    {
        // uv = 1.0 would give index gridResolution; the outer clamp maps it to the last cell.
        var clampedUv = double.Clamp(uv, 0.0, 1.0);
        return int.Clamp((int)double.Floor(clampedUv * gridResolution), 0, gridResolution - 1);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Ellatix.Numerics.double3 GetBasisDirectionCcf(int faceId, int cellX, int cellY, int gridResolution)
    {
        // The +0.5 samples the cell center, not its corner.
        var uv = new Ellatix.Numerics.double2((cellX + 0.5) / gridResolution, (cellY + 0.5) / gridResolution);
        return CubeCellGrid.QscUvToDirection(faceId, uv);
    }

    private static Ellatix.Numerics.double3 GetTerrainVertexCcf(
        in ReadOnlyPhysicsStates states, 
        Ellatix.Numerics.double3 flatVertexCcf)
    {
        // Flat points are pushed radially: the direction is kept and the length is replaced by the
        // radius looked up for that direction.
        var terrainDirectionCcf = Double3Ex.NormalizeOrZero(flatVertexCcf);
        // A zero vector has no direction, so the origin is returned rather than NaNs.
        if (Double3Ex.IsExactlyZero(terrainDirectionCcf))
        {
            return Ellatix.Numerics.double3.Zero;
        }

        return terrainDirectionCcf * GetTerrainRadiusCcf(in states, terrainDirectionCcf);
    }
}
