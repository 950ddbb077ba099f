using System;
using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A cube-sphere cell grid loaded around several focus directions at once (one per vessel), each
/// with its own range. Loaded cells carry a buffer id from a pool of NumCells slots; when more
/// cells are wanted than the pool holds, Update asks for a resize, and after Grow the cells still
/// waiting get their ids from UpdateAfterResize.
/// </summary>
public class MultiCubeCellGrid : CubeCellGrid
{
    /// <summary>
    /// Every loaded cell with its buffer id; lookups match on position only.
    /// </summary>
    public readonly HashSet<Cell> loadedCells = [];
    public readonly Stack<int> AvailableBufferBlockIDs = new();

    private readonly HashSet<Cell> _wantedCells = [];
    private readonly List<Cell> _cellsWaitingForIds = [];
    private readonly HashSet<Cell> _scratchCells = [];

    public MultiCubeCellGrid(double sphereRadius, double objectSeparation, double generationRange)
        : base(sphereRadius, objectSeparation, generationRange)
    {
    }

    public override void Init()
    {
        base.Init();
        for (var i = NumCells - 1; i >= 0; --i)
            AvailableBufferBlockIDs.Push(i);
    }

    public int GetBufferId(Cell cell) => loadedCells.TryGetValue(cell, out var loadedCell) ? loadedCell.GetBufferId() : -1;

    /// <summary>
    /// Loads the cells within bounds[i] meters of each planetDirs[i] and unloads the others. The
    /// unloaded cells come back with the ids they held, already returned to the pool. Returns true
    /// when the wanted cells (newCellCount) outnumber the pool: the new cells then wait, unloaded
    /// and without ids, for Grow and UpdateAfterResize.
    /// </summary>
    public bool Update(ReadOnlySpan<double3> planetDirs, ReadOnlySpan<double> bounds,
        out List<Cell> newCells, out List<Cell> cellsToUnload, out int newCellCount)
    {
        _wantedCells.Clear();
        for (var i = 0; i < planetDirs.Length; ++i)
        {
            CollectCells(planetDirs[i], bounds[i], _scratchCells);
            _wantedCells.UnionWith(_scratchCells);
        }

        cellsToUnload = [];
        foreach (var cell in loadedCells)
        {
            if (!_wantedCells.Contains(cell)) cellsToUnload.Add(cell);
        }
        foreach (var cell in cellsToUnload)
        {
            loadedCells.Remove(cell);
            AvailableBufferBlockIDs.Push(cell.GetBufferId());
        }

        _cellsWaitingForIds.Clear();
        foreach (var cell in _wantedCells)
        {
            if (!loadedCells.Contains(cell)) _cellsWaitingForIds.Add(cell);
        }

        newCellCount = _wantedCells.Count;
        if (newCellCount > NumCells)
        {
            newCells = [];
            return true;
        }

        newCells = AssignWaitingCells();
        return false;
    }

    /// <summary>
    /// The loaded cells within radius meters of the direction, with their buffer ids.
    /// </summary>
    public List<Cell> GetOverlappingCellsLoaded(double3 directionCcf, double radius)
    {
        List<Cell> overlapping = [];
        CollectCells(directionCcf, radius, _scratchCells);
        foreach (var cell in _scratchCells)
        {
            if (loadedCells.TryGetValue(cell, out var loaded)) overlapping.Add(loaded);
        }
        return overlapping;
    }

    /// <summary>
    /// Gives the cells left waiting by Update their ids from the grown pool; nothing is unloaded.
    /// </summary>
    public void UpdateAfterResize(out List<Cell> newCells, out List<Cell> cellsToUnload)
    {
        newCells = AssignWaitingCells();
        cellsToUnload = [];
    }

    /// <summary>
    /// Adds the ids from NumCells up to newCellCount to the pool.
    /// </summary>
    public void Grow(int newCellCount)
    {
        for (var i = newCellCount - 1; i >= NumCells; --i)
            AvailableBufferBlockIDs.Push(i);
        NumCells = Math.Max(NumCells, newCellCount);
    }

    /// <summary>
    /// Fills cells with those whose box around the direction's cell reaches radius meters, wrapped
    /// onto the neighbouring faces.
    /// </summary>
    private void CollectCells(double3 direction, double radius, HashSet<Cell> cells)
    {
        cells.Clear();
        double cellWidth = SphereCircumference / 4.0 / GridResolution;
        double2 faceUv = DirectionToQscUv(direction, out int faceId);
        int2 center = GetCellOnFace(faceUv);
        int kernel = (int)Math.Ceiling(radius / cellWidth);
        for (var x = -kernel; x <= kernel; ++x)
        {
            for (var y = -kernel; y <= kernel; ++y)
            {
                Cell candidate = new(center.X + x, center.Y + y, faceId);
                bool onFace = candidate.X >= 0 && candidate.X < GridResolution && candidate.Y >= 0 && candidate.Y < GridResolution;
                if (!onFace && !ResolveAdjacentCell(candidate, GridResolution, out candidate)) continue;
                cells.Add(candidate);
            }
        }
    }

    private List<Cell> AssignWaitingCells()
    {
        List<Cell> assigned = new(_cellsWaitingForIds.Count);
        foreach (var cell in _cellsWaitingForIds)
        {
            var loaded = cell;
            loaded.SetBufferId(AvailableBufferBlockIDs.Pop());
            loadedCells.Add(loaded);
            assigned.Add(loaded);
        }
        _cellsWaitingForIds.Clear();
        return assigned;
    }
}
