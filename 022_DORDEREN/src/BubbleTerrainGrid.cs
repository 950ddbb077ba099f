/*
 * Projects a flat tangent-plane grid onto a body's terrain and caches the sampled radius for each
 * integer grid vertex. Callers configure the parent body, call BeginStep once per step and call
 * EnsureBasis before querying vertices. Grid coordinates only have meaning relative to the current
 * basis, an origin snapped to a cube-sphere cell centre with two tangent axes. A rebase,
 * invalidation or body change therefore flushes every cached tile back to a pool. Radii are stored
 * in 16x16 tiles with a bitset of sampled slots, and BeginStep periodically trims tiles by age and
 * by a residency cap.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed class BubbleTerrainGrid
{
    public const int TileSize = 16;
    const int TileVertexCount = TileSize * TileSize;
    /// <summary>
    /// 256 vertices per tile fit in 4 words of 64 sampled-flag bits.
    /// </summary>
    const int TileMaskWords = TileVertexCount / 64;
    /// <summary>
    /// Allowed drift is 2% of body radius, clamped to [128, 4000] m: a 600 km body gets 4000 m, a 1
    /// km body gets 128 m.
    /// </summary>
    const double BasisDriftRadiusFraction = 0.02d;
    const double MinBasisDriftMeters = 128.0d;
    const double MaxBasisDriftMeters = 4000.0d;
    /// <summary>
    /// During Trim, tiles untouched for more than this many steps count as stale.
    /// </summary>
    const int TileRetainSteps = 900;
    const int TrimInterval = 256;
    const int MaxResidentTiles = 4096;

    /// <summary>
    /// Keys pack tile X into the high 32 bits and tile Y into the low 32 bits.
    /// </summary>
    readonly Dictionary<long, Tile> _tiles = new(TileVertexCount);
    /// <summary>
    /// Tiles removed by flush or trim wait here for reuse and are only released by Clear.
    /// </summary>
    readonly Stack<Tile> _tilePool = new();
    readonly List<long> _evictionScratch = new();

    BubbleTerrainBasis _basis;
    Celestial? _celestial;
    double _fallbackRadius;
    double _maxBasisDrift;

    /// <summary>
    /// One-entry cache in front of the dictionary, reset whenever its tile leaves _tiles.
    /// </summary>
    long _lastTileKey = long.MinValue;
    Tile? _lastTile;

    int _step;
    int _lastTrimStep;

    public int TileCount => _tiles.Count;
    public int BasisVersion => _basis.Version;
    public bool HasBasis => _basis.IsValid;
    public double Step => _basis.Step;

    public void Configure(IParentBody? parent, double fallbackTerrainRadius)
    {
        // A parent that is not a Celestial is treated as no body, and radii fall back to the fixed
        // radius.
        var celestial = parent as Celestial;
        // Cached radii and the basis belong to the old body, so a body change discards both.
        if (!ReferenceEquals(celestial, _celestial))
        {
            _celestial = celestial;
            Invalidate();
        }

        if (celestial is null)
        {
            _fallbackRadius = fallbackTerrainRadius;
        }
    }

    public void BeginStep()
    {
        _step++;
        // Trim runs at most once every 256 steps, not every step.
        if (_step - _lastTrimStep >= TrimInterval)
        {
            _lastTrimStep = _step;
            Trim();
        }
    }

    /// <summary>
    /// Anchors the basis to <paramref name="referenceDirCcf"/> when there is none yet,
    /// when the step has changed, or when the vehicle has drifted farther than the allowed
    /// basis drift. Between re-anchors the basis stays unchanged.
    /// </summary>
    public bool EnsureBasis(double3 referenceDirCcf, double gridStep)
    {
        if (referenceDirCcf.IsExactlyZero())
        {
            return false;
        }

        var referenceDir = referenceDirCcf.NormalizeOrZero();
        if (referenceDir.IsExactlyZero())
        {
            return false;
        }

        // Any change in step, compared by exact equality, skips the drift check and forces a
        // rebase.
        if (_basis.IsValid && _basis.Step == gridStep)
        {
            // Chord length of two unit vectors times radius approximates the ground distance: a
            // chord of 0.01 on a 600 km body is 6000 m, beyond the 4000 m limit, so it rebases.
            var driftMeters = (referenceDir - _basis.OriginDirCcf).Length() * GetBodyRadius();
            if (driftMeters <= _maxBasisDrift)
            {
                // False means the basis and all cached grid coordinates remain valid.
                return false;
            }
        }

        Rebase(referenceDir, gridStep);
        return true;
    }

    void Rebase(double3 referenceDirCcf, double gridStep)
    {
        var bodyRadius = GetBodyRadius();
        // Cell count per cube face, so the origin snaps to discrete cells roughly one grid step
        // wide.
        var basisGridResolution = GetBasisGridResolution(bodyRadius, gridStep);
        var qsc = CubeCellGrid.DirectionToQscUv(referenceDirCcf, out var faceId);
        var cellX = GetBasisCellIndex(qsc.X, basisGridResolution);
        var cellY = GetBasisCellIndex(qsc.Y, basisGridResolution);
        // The origin is the cell centre, not the reference direction, so every reference inside
        // one cell yields the same basis.
        var originDirCcf = GetBasisDirectionCcf(faceId, cellX, cellY, basisGridResolution);
        // X and Y are orthonormal and perpendicular to the origin direction, spanning the tangent
        // plane.
        originDirCcf.GetOrthonormalBasis(out var basisX, out var basisY);
        _basis = new BubbleTerrainBasis
        {
            IsValid = true,
            Version = _basis.Version + 1,
            FaceId = faceId,
            CellX = cellX,
            CellY = cellY,
            CellGridResolution = basisGridResolution,
            OriginDirCcf = originDirCcf,
            OriginCcf = originDirCcf * SampleRadius(originDirCcf),
            X = basisX,
            Y = basisY,
            Step = gridStep,
        };

        // The limit is recomputed from the current body radius at each rebase.
        _maxBasisDrift = Math.Clamp(bodyRadius * BasisDriftRadiusFraction, MinBasisDriftMeters, MaxBasisDriftMeters);

        // Tile keys are grid coordinates relative to the old origin, so every cached radius is now
        // wrong.
        FlushTiles();
    }

    public void Invalidate()
    {
        // Fields are kept but marked invalid; the version bump lets holders of old grid
        // coordinates detect the change.
        _basis.IsValid = false;
        _basis.Version++;
        FlushTiles();
    }

    public void Clear()
    {
        Invalidate();
        // Unlike Invalidate, this also drops pooled tiles, so later tiles are newly allocated.
        _tilePool.Clear();
    }

    /// <summary>
    /// World position of the flat grid at the given fractional grid coordinates. This is the
    /// node position, not the body surface: the terrain radius is sampled along the direction
    /// from the body centre to here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetFlatPositionCcf(double gridX, double gridY) =>
        _basis.OriginCcf + (gridX * _basis.Step * _basis.X) + (gridY * _basis.Step * _basis.Y);

    public double3 GetVertexCcf(int gridX, int gridY)
    {
        var positionCcf = GetFlatPositionCcf(gridX, gridY);
        var dirCcf = positionCcf.NormalizeOrZero();
        if (dirCcf.IsExactlyZero())
        {
            return double3.Zero;
        }

        // The radius comes from the tile cache, which is only correct because integer coordinates
        // map to one direction per basis.
        return dirCcf * GetRadius(gridX, gridY, dirCcf);
    }

    /// <summary>
    /// Fractional coordinates have no tile slot, so each call samples the terrain.
    /// </summary>
    public double3 GetVertexCcfUncached(double gridX, double gridY)
    {
        var positionCcf = GetFlatPositionCcf(gridX, gridY);
        var dirCcf = positionCcf.NormalizeOrZero();
        if (dirCcf.IsExactlyZero())
        {
            return double3.Zero;
        }

        return dirCcf * SampleRadius(dirCcf);
    }

    public double3 GetVertexCcfFromDir(double3 dirCcf)
    {
        var resolvedDir = dirCcf.NormalizeOrZero();
        if (resolvedDir.IsExactlyZero())
        {
            return double3.Zero;
        }

        return resolvedDir * SampleRadius(resolvedDir);
    }

    /// <summary>
    /// Inverts GetFlatPositionCcf by projecting onto the orthonormal axes, ignoring any offset
    /// along the origin direction.
    /// </summary>
    public bool TryGetGridCoords(double3 positionCcf, out double gridX, out double gridY)
    {
        gridX = 0.0d;
        gridY = 0.0d;
        if (!_basis.IsValid || _basis.Step <= 0.0d)
        {
            return false;
        }

        var local = positionCcf - _basis.OriginCcf;
        gridX = local.Dot(_basis.X) / _basis.Step;
        gridY = local.Dot(_basis.Y) / _basis.Step;
        return true;
    }

    double GetRadius(int gridX, int gridY, double3 dirCcf)
    {
        // Floor division keeps negative coordinates in the correct tile: -1 goes to tile -1, not
        // tile 0.
        var tileX = FloorDiv(gridX, TileSize);
        var tileY = FloorDiv(gridY, TileSize);
        // tileY is cast to uint so a negative Y does not sign-extend over the X bits.
        var tileKey = ((long)tileX << 32) | (uint)tileY;

        Tile tile;
        // Neighbouring vertices usually share a tile, so this skips the dictionary lookup.
        if (tileKey == _lastTileKey && _lastTile is not null)
        {
            tile = _lastTile;
        }
        else
        {
            if (!_tiles.TryGetValue(tileKey, out var created))
            {
                created = _tilePool.TryPop(out var pooled) ? pooled : new Tile();
                // Only the sampled bits are cleared; stale radii stay but are unreachable until
                // their bit is set.
                created.Recycle();
                _tiles[tileKey] = created;
            }

            tile = created;
            _lastTileKey = tileKey;
            _lastTile = created;
        }

        // Stamped on every read so Trim keeps tiles that are still in use.
        tile.LastTouchedStep = _step;

        var local = gridX - tileX * TileSize;
        // Example: gridX -1, gridY 17 gives tile (-1, 1), local 15, index 1*16+15 = 31, so word 0,
        // bit 31.
        var index = (gridY - tileY * TileSize) * TileSize + local;
        var wordIndex = index >> 6;
        var mask = 1UL << (index & 63);
        if ((tile.Sampled[wordIndex] & mask) != 0UL)
        {
            return tile.Radii[index];
        }

        var radius = SampleRadius(dirCcf);
        tile.Radii[index] = radius;
        tile.Sampled[wordIndex] |= mask;
        return radius;
    }

    double SampleRadius(double3 dirCcf)
    {
        var celestial = _celestial;
        if (celestial is null)
        {
            return _fallbackRadius;
        }

        return celestial.MeanRadius + celestial.GetTerrainHeightFromDirCcf(dirCcf, true);
    }

    /// <summary>
    /// The fallback is floored at 1 m so the drift limit and face resolution stay positive.
    /// </summary>
    double GetBodyRadius() => _celestial?.MeanRadius ?? Math.Max(_fallbackRadius, 1.0d);

    void FlushTiles()
    {
        foreach (var tile in _tiles.Values)
        {
            _tilePool.Push(tile);
        }

        _tiles.Clear();
        // Clears the one-entry cache so it cannot return a tile that is now pooled.
        _lastTileKey = long.MinValue;
        _lastTile = null;
    }

    void Trim()
    {
        if (_tiles.Count == 0)
        {
            return;
        }

        // Negative when under the cap; then only stale tiles are evicted.
        var overflow = _tiles.Count - MaxResidentTiles;
        _evictionScratch.Clear();
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        foreach (var (key, tile) in _tiles)
        {
            if (_step - tile.LastTouchedStep > TileRetainSteps)
            {
                _evictionScratch.Add(key);
            }
        }

        // Not enough stale tiles to get back under the cap: also drop tiles not touched this step.
        if (overflow > 0 && _evictionScratch.Count < overflow)
        {
            // This pass picks tiles in dictionary order and never evicts tiles touched this step,
            // so the count can stay above the cap.
            foreach (var (key, tile) in _tiles)
            {
                if (_evictionScratch.Count >= overflow)
                {
                    break;
                }

                if (_step - tile.LastTouchedStep > 0)
                {
                    _evictionScratch.Add(key);
                }
            }
        }

        foreach (var key in _evictionScratch)
        {
            // A key listed by both passes reaches the pool only once, because its second Remove
            // fails.
            if (_tiles.Remove(key, out var tile))
            {
                _tilePool.Push(tile);
                if (key == _lastTileKey)
                {
                    _lastTileKey = long.MinValue;
                    _lastTile = null;
                }
            }
        }

        _evictionScratch.Clear();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int FloorDiv(int value, int divisor) => value < 0 ? -((-value + divisor - 1) / divisor) : value / divisor;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int GetBasisGridResolution(double bodyRadius, double gridStep)
    {
        var sideLengthMeters = (0.5d * Math.PI) * bodyRadius;
        // One face edge is a quarter great circle, πR/2; a 600 km body with a 2 m step gives
        // 471,239 cells. The step is floored at 1 mm and the result at 1.
        return Math.Max(1, (int)Math.Ceiling(sideLengthMeters / Math.Max(gridStep, 0.001d)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int GetBasisCellIndex(double uv, int gridResolution) =>
        int.Clamp((int)Math.Floor(double.Clamp(uv, 0.0d, 1.0d) * gridResolution), 0, gridResolution - 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double3 GetBasisDirectionCcf(int faceId, int cellX, int cellY, int gridResolution)
    {
        // The +0.5 offset selects the cell centre.
        var qscUv = new double2(
            (cellX + 0.5d) / gridResolution,
            (cellY + 0.5d) / gridResolution);
        return CubeCellGrid.QscUvToDirection(faceId, qscUv);
    }

    sealed class Tile
    {
        /// <summary>
        /// Row-major by local coordinate: index = y * 16 + x.
        /// </summary>
        public readonly double[] Radii = new double[TileVertexCount];
        public readonly ulong[] Sampled = new ulong[TileMaskWords];
        public int LastTouchedStep;

        public void Recycle()
        {
            Array.Clear(Sampled);
            LastTouchedStep = 0;
        }
    }
}
