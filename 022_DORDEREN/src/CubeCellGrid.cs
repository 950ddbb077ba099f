using Ellatix.Numerics;
using DORDEREN;
using System;
using System.Collections.Generic;

namespace DORDEREN;
/// <summary>
/// Divides a sphere into six cube faces of GridResolution × GridResolution cells, and tracks which
/// cells around a focus point enter or leave a box of KernelSize cells each way. Init must run
/// before EvaluateCells, ReInit or the draw methods, because the per-face lists are only created
/// there.
/// </summary>
public class CubeCellGrid : IDisposable
{
    public const int CUBE_FACE_COUNT = 6;
    /// <summary>
    /// Caps cell edge length at this many object separations, so each cell holds 16 × 16 objects.
    /// </summary>
    public const int NUM_OBJECTS_PER_CELL_EDGE = 16;

    /// <summary>
    /// Both start as default(Cell), i.e. cell (0, 0) on face 0. A first EvaluateCells landing on
    /// that cell without forceUpdate therefore changes nothing.
    /// </summary>
    public Cell CurrentCell;
    public Cell PreviousCell;

    //AABB bounds for rendering cells
    readonly int2[,] _currentFaceBounds = new int2[CUBE_FACE_COUNT, 2];
    /// <summary>
    /// A face's bounds are [lo, hi] inclusive. lo = (GridResolution, GridResolution) with hi = (0,
    /// 0) marks an empty face, since every loop from lo to hi then runs zero times.
    /// </summary>
    readonly int2[,] _previousFaceBounds = new int2[CUBE_FACE_COUNT, 2];

    //Holds all cells which are currently being rendered. Not really going to affect anything, since the cell data will still be stored in memory.
    public readonly HashSet<Cell>[] LoadedCells = new HashSet<Cell>[CUBE_FACE_COUNT];
    public readonly List<int>[] LoadedCellBufferIds = new List<int>[CUBE_FACE_COUNT];

    public readonly List<Cell>[] CellsToLoad = new List<Cell>[CUBE_FACE_COUNT];
    public readonly List<Cell>[] CellsToUnload = new List<Cell>[CUBE_FACE_COUNT];

    /// <summary>
    /// Cells along one face edge; a face holds GridResolution squared cells.
    /// </summary>
    public int GridResolution; //The number of cells per face
    public int KernelSize = 1; //The width of the "generation kernel", in cells, centered around the focus point.
    public int NumCells = 1; //Total number of cells to generate data for.
    public int NumObjectsPerCell = 1; //How many objects to generate in each cell

    public double SphereRadius;
    public double SphereCircumference;
    public double ObjectSeparation;
    public double GenerationRange;

    public CubeCellGrid(double sphereRadius, double objectSeparation, double generationRange)
    {
        SphereRadius = sphereRadius;
        ObjectSeparation = objectSeparation;
        GenerationRange = generationRange;
        // Sets only the derived sizes; the lists stay null until Init.
        UpdateGridProperties();
    }

    /// <summary>
    /// Equality and hashing use X, Y and FaceId only, so a hashed lookup finds a cell whatever its
    /// buffer id. Cell is a mutable struct: SetBufferId on a copy, such as a foreach variable or a
    /// value read from a set, does not reach the stored element.
    /// </summary>
    public struct Cell : IEquatable<Cell>
    {
        public readonly int X, Y;
        public readonly int FaceId;
        int _bufferId;

        public Cell(int posX, int posY, int gridFaceId)
        {
            X = posX;
            Y = posY;
            FaceId = gridFaceId;
            // -1 means no buffer assigned. A default(Cell) holds 0 instead.
            _bufferId = -1;
        }

        public void SetBufferId(int newId)
        {
            _bufferId = newId;
        }
        public int GetBufferId()
        {
            return _bufferId;
        }

        public int2 HashPosition() => new int2(X, Y);

        /// <summary>
        /// Equality check for cells. Cells are equal if they share the same (x, y) coordinates within a grid, and also are located on the same face.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(Cell other) =>
            X == other.X && Y == other.Y && FaceId == other.FaceId;

        public override bool Equals(object? obj) => obj is Cell c && Equals(c);
        public override string ToString() { return $"Cell: {X}, {Y}, Face: {FaceId}"; }
        public static bool operator ==(Cell lhs, Cell rhs) => lhs.Equals(rhs);
        public static bool operator !=(Cell lhs, Cell rhs) => !lhs.Equals(rhs);

        // (Recommended if you plan to use Cell in hashed collections)
        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 31 + X.GetHashCode();
            hash = hash * 31 + Y.GetHashCode();
            hash = hash * 31 + FaceId.GetHashCode();
            return hash;
        }
    }

    // -----------------------------------------------------------------------
    // Cube-face adjacency LUT
    //
    // Faces: 0 = +X, 1 = -X, 2 = +Y, 3 = -Y, 4 = +Z, 5 = -Z
    // Direction index convention: NegU=0, PosU=1, NegV=2, PosV=3
    // (NegU = X-1 → left,  PosU = X+1 → right,
    //  NegV = Y-1 → bottom, PosV = Y+1 → top)
    //
    //   Adjacency[face, dir]: dir 0=NegU (X<0), 1=PosU (X>=resolution),
    //                         2=NegV (Y<0),     3=PosV (Y>=resolution)
    // -----------------------------------------------------------------------
    public struct FaceAdjacency
    {
        public int Face;         // neighbour face id
        public bool FlipX;          // invert the neighbour's X index
        public bool FlipY;          // invert the neighbour's Y index
        /// <summary>
        /// Swapping happens before the flips, so the flips act on the swapped axes.
        /// </summary>
        public bool Transpose;      // swap X↔Y before flip
    }
    // Indexed [face][dir]:
    //   [0]=NegU (X<0), [1]=PosU (X>=resolution),
    //   [2]=NegV (Y<0), [3]=PosV (Y>=resolution)
    static readonly FaceAdjacency[,] Adjacency = {
        // Face 0 (+X)
        { new() { Face=5, FlipX=false, FlipY=true,  Transpose=false } ,  // NegU → face 5
          new() { Face=4, FlipX=true,  FlipY=false, Transpose=false } ,  // PosU → face 4
          new() { Face=3, FlipX=true,  FlipY=true,  Transpose=true  } , // NegV → face 3
          new() { Face=2, FlipX=true,  FlipY=true,  Transpose=true  } ,  // PosV → face 2
        },
        // Face 1 (-X)
        { new() { Face=5, FlipX=true,  FlipY=false, Transpose=false } ,  // NegU → face 5
          new() { Face=4, FlipX=false, FlipY=true,  Transpose=false } ,  // PosU → face 4
          new() { Face=2, FlipX=true,  FlipY=true,  Transpose=true  } ,  // NegV → face 2
          new() { Face=3, FlipX=true,  FlipY=true,  Transpose=true  } ,  // PosV → face 3
        },
        // Face 2 (+Y)
        { new() { Face=1, FlipX=true,  FlipY=true,  Transpose=true  } ,  // NegU → face 1
          new() { Face=0, FlipX=true,  FlipY=true,  Transpose=true  } ,  // PosU → face 0
          new() { Face=4, FlipX=false, FlipY=false, Transpose=false } ,  // NegV → face 4
          new() { Face=5, FlipX=false, FlipY=false, Transpose=false } ,  // PosV → face 5
        },
        // Face 3 (-Y)
        { new() { Face=0, FlipX=true,  FlipY=true,  Transpose=true  } ,  // NegU → face 0
          new() { Face=1, FlipX=true,  FlipY=true,  Transpose=true  } ,  // PosU → face 1
          new() { Face=4, FlipX=true,  FlipY=true, Transpose=false } ,  // NegV → face 4
          new() { Face=5, FlipX=true,  FlipY=true, Transpose=false } ,  // PosV → face 5
        },
        // Face 4 (+Z)
        { new() { Face=1, FlipX=false, FlipY=true,  Transpose=false } ,  // NegU → face 1
          new() { Face=0, FlipX=true,  FlipY=false, Transpose=false } ,  // PosU → face 0
          new() { Face=3, FlipX=true,  FlipY=true,  Transpose=false } ,  // NegV → face 3
          new() { Face=2, FlipX=false, FlipY=false, Transpose=false } ,  // PosV → face 2
        },
        // Face 5 (-Z)
        { new() { Face=1, FlipX=true,  FlipY=false, Transpose=false } ,  // NegU → face 1
          new() { Face=0, FlipX=false, FlipY=true,  Transpose=false } ,  // PosU → face 0
          new() { Face=2, FlipX=false, FlipY=false, Transpose=false } ,  // NegV → face 2
          new() { Face=3, FlipX=true,  FlipY=true,  Transpose=false } ,  // PosV → face 3
        },
    };
    /// <summary>
    /// Attempt to resolve a Cell that may ba off of the mesh, by wrapping it around into an adjacent cube face
    /// </summary>
    /// <param name="cell"></param>
    /// <param name="gridResolution"></param>
    /// <param name="resolvedCell"></param>
    /// <returns></returns>
    static bool WrapCell(Cell cell, int gridResolution, out Cell resolvedCell)
    {
        resolvedCell = cell;

        // Identify which boundary was crossed (or none).
        int dir = -1;
        // Only the first crossed axis is unwrapped, X before Y. A cell past a cube corner, with
        // both X and Y off the face, keeps an out-of-range Y and is rejected by the range check
        // below.
        if (cell.X < 0) dir = 0; // NegU
        else if (cell.X >= gridResolution) dir = 1; // PosU
        else if (cell.Y < 0) dir = 2; // NegV
        else if (cell.Y >= gridResolution) dir = 3; // PosV

        // Callers must pass a cell that is off the face; an in-range cell leaves dir at -1, which
        // is not a valid index here.
        FaceAdjacency adj = Adjacency[cell.FaceId, dir];

        // Step onto the neighbour by one cell.
        int nx = cell.X;
        int ny = cell.Y;
        switch (dir)
        {
            // Shift by one face width to get the index on the neighbour. Example with
            // GridResolution 8: X = -1 becomes 7, and X = 8 becomes 0.
            case 0: nx += gridResolution; break; // NegU
            case 1: nx -= gridResolution; break; // PosU
            case 2: ny += gridResolution; break; // NegV
            case 3: ny -= gridResolution; break; // PosV
        }

        if (adj.Transpose)
        {
            (nx, ny) = (ny, nx);    // swap axes
        }
        if (adj.FlipX) { nx = gridResolution - 1 - nx; }  // mirror X
        if (adj.FlipY) { ny = gridResolution - 1 - ny; }  // mirror Y

        // Returned even when out of range; the bool tells whether it can be used.
        resolvedCell = new Cell(nx, ny, adj.Face);

        // Confirm the result is in-range on its declared face.
        return nx >= 0 && nx < gridResolution &&
               ny >= 0 && ny < gridResolution;
    }

    public static bool ResolveAdjacentCell(Cell cell, int gridResolution, out Cell resolvedCell)
    {
        // On failure the input cell comes back unchanged, not the partly wrapped one.
        if (!WrapCell(cell, gridResolution, out resolvedCell))
        {
            resolvedCell = cell;
            return false;
        }
        return true;
    }


    /// <summary>
    /// Returns face UV in [0, 1]. Ties between axes go to the X faces, then the Y faces.
    /// </summary>
    public static double2 DirectionToQscUv(double3 dir, out int face)
    {
        dir = double3.Normalize(dir);

        double x = dir.X, y = dir.Y, z = dir.Z;
        double ax = double.Abs(x), ay = double.Abs(y), az = double.Abs(z);
        double uu = 0, vv = 0;

        if (ax >= ay && ax >= az) { face = x > 0 ? 0 : 1; }
        else if (ay >= ax && ay >= az) { face = y > 0 ? 2 : 3; }
        else { face = z > 0 ? 4 : 5; }

        switch (face)
        {
            case 0: uu = z / x; vv = y / x; break;  // +X
            case 1: uu = -z / x; vv = y / x; break;  // -X
            case 2: uu = x / y; vv = -z / y; break;  // +Y
            case 3: uu = x / y; vv = z / y; break;  // -Y
            case 4: uu = x / z; vv = y / z; break;  // +Z
            case 5: uu = -x / z; vv = y / z; break;  // -Z
        }
        // Atan over pi/4 maps the face ratio in [-1, 1] back to [-1, 1], spreading cells more
        // evenly than the raw ratio. Example: a ratio of tan(22.5°) ≈ 0.414 gives 0.5, which
        // becomes UV 0.75.
        uu = double.Atan(uu) / (Math.PI / 4.0);
        vv = double.Atan(vv) / (Math.PI / 4.0);

        double2 uv = new double2(uu, vv);
        uv = (uv + double2.One) * 0.5; // transform [-1,1] to [0,1]
        return uv;
    }

    /// <summary>
    /// Per face, this is the inverse of DirectionToQscUv. A face outside 0 to 5 leaves dir as the
    /// zero vector before normalizing.
    /// </summary>
    public static double3 QscUvToDirection(int face, double2 uv)
    {
        double u = (uv.X * 2.0 - 1.0); // transform [0,1] to [-1,1]
        double v = (uv.Y * 2.0 - 1.0); // transform [0,1] to [-1,1]
        double uu = double.Tan(u * (Math.PI / 4.0));
        double vv = double.Tan(v * (Math.PI / 4.0));

        double3 dir = new double3(0.0, 0.0, 0.0);
        switch (face)
        {
            case 0: dir = new double3(1.0, vv, uu); break;  // +X
            case 1: dir = new double3(-1.0, -vv, uu); break;  // -X
            case 2: dir = new double3(uu, 1.0, -vv); break;  // +Y
            case 3: dir = new double3(-uu, -1.0, -vv); break;  // -Y
            case 4: dir = new double3(uu, vv, 1.0); break;  // +Z
            case 5: dir = new double3(uu, -vv, -1.0); break;  // -Z
        }

        return double3.Normalize(dir);
    }

    public const double QUARTER_PI = Math.PI / 4.0;

    /// <summary>
    /// Rounds the cell count up, so cells are at most 16 separations wide. Example: circumference
    /// 40000 and separation 10 give a face length of 10000, ceil(10000 / 160) = 63 cells, and a
    /// width of about 158.7.
    /// </summary>
    public static double GetCellWidth(double sphereCircumference, double objectSeparation)
    {
        double cubeLength = sphereCircumference / 4.0;
        double geometricResolution = NUM_OBJECTS_PER_CELL_EDGE * objectSeparation;
        int _gridResolution = (int)Math.Ceiling(cubeLength / geometricResolution);

        return cubeLength / _gridResolution;
    }

    /// <summary>
    /// Initializes the cell lists and face bounds from the current grid parameters.
    /// </summary>
    public virtual void Init()
    {
        UpdateGridProperties();

        for (int faceId = 0; faceId < CUBE_FACE_COUNT; faceId++)
        {
            // Sized for a full kernel box, (2K + 1)² cells.
            CellsToLoad[faceId] = new List<Cell>(NumCells);
            CellsToUnload[faceId] = new List<Cell>(NumCells);
            LoadedCells[faceId] = new HashSet<Cell>(NumCells);
        }
        for (int i = 0; i < CUBE_FACE_COUNT; ++i)
        {
            _currentFaceBounds[i, 0] = new int2(GridResolution, GridResolution);
            _currentFaceBounds[i, 1] = new int2(0, 0);
        }
    }

    public virtual void ReInit(
        double sphereRadius,
        double objectSeparation,
        double generationRange)
    {
        // Clears without recreating, so Init must already have run. The bounds are reset with the
        // old GridResolution, because UpdateGridProperties runs only afterwards.
        for (int faceId = 0; faceId < CUBE_FACE_COUNT; faceId++)
        {
            CellsToLoad[faceId].Clear();
            CellsToUnload[faceId].Clear();
            LoadedCells[faceId].Clear();
        }
        for (int i = 0; i < CUBE_FACE_COUNT; ++i)
        {
            _currentFaceBounds[i, 0] = new int2(GridResolution, GridResolution);
            _currentFaceBounds[i, 1] = new int2(0, 0);
        }

        SphereRadius = sphereRadius;
        ObjectSeparation = objectSeparation;
        GenerationRange = generationRange;
        UpdateGridProperties();
        PreviousCell = new Cell(-1, -1, -1);
    }

    /// <summary>
    /// Updates the grid properties based on sphere radius, object separation and generation range.
    /// </summary>
    public void UpdateGridProperties()
    {
        // A face edge is taken as a quarter of the circumference.
        SphereCircumference = 2 * double.Pi * SphereRadius;
        double cubeLength = SphereCircumference / 4.0;
        double geometricResolution = NUM_OBJECTS_PER_CELL_EDGE * ObjectSeparation;

        GridResolution = (int)Math.Ceiling(cubeLength / geometricResolution);
        // Example: a range of 300 with 160 per cell gives K = 2, so 5 × 5 = 25 cells.
        KernelSize = (int)Math.Ceiling(GenerationRange / geometricResolution);
        NumCells = (2 * KernelSize + 1) * (2 * KernelSize + 1);
        NumObjectsPerCell = NUM_OBJECTS_PER_CELL_EDGE * NUM_OBJECTS_PER_CELL_EDGE;
    }

    public virtual void EvaluateCells(double3 sphereDirection, bool forceUpdate = false)
    {
        // record indices of cells we will be generating

        double2 newFaceUV = DirectionToQscUv(sphereDirection, out int faceId);
        double3 newCellCenter = sphereDirection / 2;
        int2 cellIndex = GetCellOnFace(newFaceUV);

        Cell newCell = new(cellIndex.X, cellIndex.Y, faceId);

        // Lists are rebuilt only when the focus moves into another cell, or when forced.
        if (newCell != PreviousCell || forceUpdate)
        {
            for (int i = 0; i < CellsToLoad.Length; i++)
            {
                CellsToLoad[i].Clear();
                CellsToUnload[i].Clear();
            }
            // Update the cell generation lists.

            // Cache previous face bounds.
            for (int i = 0; i < CUBE_FACE_COUNT; ++i)
            {
                // The old box must be saved before the reset below, because GetCellsToUpdate
                // compares old with new.
                _previousFaceBounds[i, 0] = _currentFaceBounds[i, 0];
                _previousFaceBounds[i, 1] = _currentFaceBounds[i, 1];
            }

            // Reset current face bounds.
            for (int i = 0; i < CUBE_FACE_COUNT; ++i)
            {
                _currentFaceBounds[i, 0] = new int2(GridResolution, GridResolution);
                _currentFaceBounds[i, 1] = new int2(0, 0);
            }
            UpdateCells(sphereDirection, newCell, newCellCenter, forceUpdate);

            PreviousCell = newCell;
            CurrentCell = newCell;
        }
    }

    /// <summary>
    /// Grows each face's box to cover every kernel cell that lands on it, including cells wrapped
    /// onto neighbouring faces. Kernel cells that cannot be wrapped, past a cube corner, are left
    /// out.
    /// </summary>
    public void UpdateCells(double3 sphereDirection, Cell cell, double3 cellCenter, bool forceUpdate = false)
    {
        int gridSize = GridResolution;
        int halfBox = KernelSize;

        // Iterate over the kernel (box) around cell1 and mark indices in range.

        for (int x = -halfBox; x <= halfBox; x++)
        {
            for (int y = -halfBox; y <= halfBox; y++)
            {
                Cell candidateCell = new(cell.X + x, cell.Y + y, cell.FaceId);

                // In-range cells are used as they are; only off-face cells go through wrapping.
                if (candidateCell.X >= 0 && candidateCell.X < gridSize && candidateCell.Y >= 0 && candidateCell.Y < gridSize)
                {

                }
                else if (ResolveAdjacentCell(candidateCell, GridResolution, out Cell resolvedCell))
                {

                    candidateCell = resolvedCell;
                }
                else
                {
                    continue;
                }

                int faceId = candidateCell.FaceId;

                // Update DEM bounding box limits.
                if (candidateCell.X < _currentFaceBounds[faceId, 0].X) _currentFaceBounds[faceId, 0].X = candidateCell.X;
                if (candidateCell.Y < _currentFaceBounds[faceId, 0].Y) _currentFaceBounds[faceId, 0].Y = candidateCell.Y;
                if (candidateCell.X > _currentFaceBounds[faceId, 1].X) _currentFaceBounds[faceId, 1].X = candidateCell.X;
                if (candidateCell.Y > _currentFaceBounds[faceId, 1].Y) _currentFaceBounds[faceId, 1].Y = candidateCell.Y;
            }
        }
        // The load and unload lists span the whole rectangle of each box, which can include cells
        // that were not in the kernel.
        GetCellsToUpdate(forceUpdate);
    }

    /// <summary>
    /// Updates the cells to load and unload based on the current and previous cell bounds. Avoids generating the same cells multiple times and unloading cells that are still in range.
    /// </summary>
    /// <param name="forceUpdate"></param>
    public void GetCellsToUpdate(bool forceUpdate)
    {
        // Develop optimized masks for generating the grid and loading the grid.
        for (int faceId = 0; faceId < CUBE_FACE_COUNT; faceId++)
        {
            int2 prevLo = _previousFaceBounds[faceId, 0];
            int2 prevHi = _previousFaceBounds[faceId, 1];
            int2 currLo = _currentFaceBounds[faceId, 0];
            int2 currHi = _currentFaceBounds[faceId, 1];

            // Unchanged boxes, including faces that stay empty, produce no work.
            if (!forceUpdate && prevLo == currLo && prevHi == currHi) continue;

            // Forced: the full new box is loaded and the full old box unloaded, so a cell in both
            // boxes appears in both lists.
            if (forceUpdate)
            {
                for (int yi = currLo.Y; yi <= currHi.Y; yi++)
                {
                    for (int xi = currLo.X; xi <= currHi.X; xi++)
                    {
                        Cell newCell = new(xi, yi, faceId);
                        CellsToLoad[faceId].Add(newCell);
                    }
                }
                for (int yi = prevLo.Y; yi <= prevHi.Y; yi++)
                {
                    for (int xi = prevLo.X; xi <= prevHi.X; xi++)
                    {
                        Cell newCell = new(xi, yi, faceId);
                        CellsToUnload[faceId].Add(newCell);
                    }
                }
            }
            else
            {
                // Otherwise the lists hold only the difference. Example: old X range 2..4 and new
                // 3..5 on the same rows load column 5 and unload column 2.
                for (int yi = currLo.Y; yi <= currHi.Y; yi++)
                {
                    for (int xi = currLo.X; xi <= currHi.X; xi++)
                    {
                        Cell newCell = new(xi, yi, faceId);
                        if (!(xi >= prevLo.X && xi <= prevHi.X && yi >= prevLo.Y && yi <= prevHi.Y))
                        {
                            // Cell lies outside the previous tile bounds, so it needs to be generated.
                            CellsToLoad[faceId].Add(newCell);
                        }
                    }
                }

                // Check for cells that shouldn't be rendered anymore.
                for (int yi = prevLo.Y; yi <= prevHi.Y; yi++)
                {
                    for (int xi = prevLo.X; xi <= prevHi.X; xi++)
                    {
                        Cell unusedCell = new(xi, yi, faceId);
                        // Cell lies outside the current tile bounds, signaling we don't need it anymore.
                        if (!(xi >= currLo.X && xi <= currHi.X && yi >= currLo.Y && yi <= currHi.Y))
                        {
                            CellsToUnload[faceId].Add(unusedCell);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Get the face-local UV of the cell's left edge
    /// </summary>
    /// <param name="cellIndex"></param>
    /// <returns></returns>
    public double2 CellIndexToFaceUv(int2 cellIndex)
    {
        // Example with GridResolution 8: index 3 gives 0.375.
        double2 faceUv = new(
            (double)cellIndex.X / GridResolution,
            (double)cellIndex.Y / GridResolution
        );
        return faceUv;
    }

    /// <summary>
    /// Coarse floor (no offset) — identifies which cell contains the given face UV.
    /// </summary>
    /// <param name="faceUv"></param>
    /// <returns></returns>
    public int2 GetCellOnFace(double2 faceUv)
    {
        // A UV of exactly 1 gives GridResolution, one past the last cell, and negative UVs give
        // negative indices.
        int cellPosX = (int)double.Floor(faceUv.X * GridResolution);
        int cellPosY = (int)double.Floor(faceUv.Y * GridResolution);
        return new int2(cellPosX, cellPosY);
    }

    /// <summary>
    /// Returns a unit-sphere direction from cell center.
    /// </summary>
    /// <param name="cell"></param>
    /// <returns></returns>
    public double3 GetCellAnchorDirection(Cell cell)
    {
        // The +0.5 moves to the cell centre. Example with GridResolution 8: cell 0 gives UV
        // 0.0625.
        double2 cellUv = new((cell.X + 0.5) / GridResolution, (cell.Y + 0.5) / GridResolution);
        return QscUvToDirection(cell.FaceId, cellUv);
    }

    /// <summary>
    /// Gets the mean sphere direction of a tile, normalized.
    /// </summary>
    /// <param name="cell"></param>
    /// <returns></returns>
    public double3 GetCellSphereDirection(Cell cell)
    {
        // Evaluate the sphere position
        int2 upperLeftIndices = new int2(cell.X + 0, cell.Y + 0);
        int2 upperRightIndices = new int2(cell.X + 1, cell.Y + 0);
        int2 lowerLeftIndices = new int2(cell.X + 0, cell.Y + 1);
        int2 lowerRightIndices = new int2(cell.X + 1, cell.Y + 1);
        double2 upperLeftUV = new(upperLeftIndices.X / (double)GridResolution, upperLeftIndices.Y / (double)GridResolution);
        double2 upperRightUV = new(upperRightIndices.X / (double)GridResolution, upperRightIndices.Y / (double)GridResolution);
        double2 lowerLeftUV = new(lowerLeftIndices.X / (double)GridResolution, lowerLeftIndices.Y / (double)GridResolution);
        double2 lowerRightUV = new(lowerRightIndices.X / (double)GridResolution, lowerRightIndices.Y / (double)GridResolution);
        double3 upperLeftDirection = QscUvToDirection(cell.FaceId, upperLeftUV);
        double3 upperRightDirection = QscUvToDirection(cell.FaceId, upperRightUV);
        double3 lowerLeftDirection = QscUvToDirection(cell.FaceId, lowerLeftUV);
        double3 lowerRightDirection = QscUvToDirection(cell.FaceId, lowerRightUV);

        // Because the UV-to-direction mapping is not linear, this can differ slightly from
        // GetCellAnchorDirection.
        double3 avgDirection = (upperLeftDirection + upperRightDirection + lowerLeftDirection + lowerRightDirection) / 4.0;

        return avgDirection.Normalized();
    }

    /// <summary>
    /// Gets the position of the cell from its sphere direction.
    /// </summary>
    /// <param name="cell"></param>
    /// <returns></returns>
    public double3 GetCellPosition(Cell cell)
    {
        // Scales the unit direction to length 0.5.
        return GetCellSphereDirection(cell) / 2;
    }

    public void DrawCell(Cell cell, Camera camera, float4x4 meshMatrix, float4x4 localMeshMatrix, CubeMesh lowestLod, float4x4 textureMatrix, Celestial nearbyCelestial, float radius)
    {
        //useful so we index asymmetric tiles right
        double heightReference = nearbyCelestial.BodyTemplate.HeightReference?.Maximum is { } maxHeight ? (double)maxHeight : 0;

        //Find indices of the corners:
        int2 upperLeftIndices = new int2(cell.X + 0, cell.Y + 0);
        int2 upperRightIndices = new int2(cell.X + 1, cell.Y + 0);
        int2 lowerLeftIndices = new int2(cell.X + 0, cell.Y + 1);
        int2 lowerRightIndices = new int2(cell.X + 1, cell.Y + 1);

        //Convert indices to UVs
        double2 upperLeftUV = new(upperLeftIndices.X / (double)GridResolution, upperLeftIndices.Y / (double)GridResolution);
        double2 upperRightUV = new(upperRightIndices.X / (double)GridResolution, upperRightIndices.Y / (double)GridResolution);
        double2 lowerLeftUV = new(lowerLeftIndices.X / (double)GridResolution, lowerLeftIndices.Y / (double)GridResolution);
        double2 lowerRightUV = new(lowerRightIndices.X / (double)GridResolution, lowerRightIndices.Y / (double)GridResolution);

        //Project to sphere surface

        double3 upperLeftDirection = QscUvToDirection(cell.FaceId, upperLeftUV);
        double3 upperRightDirection = QscUvToDirection(cell.FaceId, upperRightUV);
        double3 lowerLeftDirection = QscUvToDirection(cell.FaceId, lowerLeftUV);
        double3 lowerRightDirection = QscUvToDirection(cell.FaceId, lowerRightUV);

        double3 upperLeftCCE = upperLeftDirection.Transform(nearbyCelestial.GetCcf2Cce());
        double3 upperLeftMSL = nearbyCelestial.GetPositionEclFromCce(upperLeftCCE * (nearbyCelestial.MeanRadius + heightReference));
        double3 upperLeftEGO = camera.EclToEgo(upperLeftMSL);

        double3 upperRightCCE = upperRightDirection.Transform(nearbyCelestial.GetCcf2Cce());
        double3 upperRightMSL = nearbyCelestial.GetPositionEclFromCce(upperRightCCE * (nearbyCelestial.MeanRadius + heightReference));
        double3 upperRightEGO = camera.EclToEgo(upperRightMSL);

        double3 lowerLeftCCE = lowerLeftDirection.Transform(nearbyCelestial.GetCcf2Cce());
        double3 lowerLeftMSL = nearbyCelestial.GetPositionEclFromCce(lowerLeftCCE * (nearbyCelestial.MeanRadius + heightReference));
        double3 lowerLeftEGO = camera.EclToEgo(lowerLeftMSL);

        double3 lowerRightCCE = lowerRightDirection.Transform(nearbyCelestial.GetCcf2Cce());
        double3 lowerRightMSL = nearbyCelestial.GetPositionEclFromCce(lowerRightCCE * (nearbyCelestial.MeanRadius + heightReference));
        double3 lowerRightEGO = camera.EclToEgo(lowerRightMSL);

        for (int y = 0; y < NUM_OBJECTS_PER_CELL_EDGE; y++)
        {
            for (int x = 0; x < NUM_OBJECTS_PER_CELL_EDGE; x++)
            {
                //Get the cell interior coordinates
                double xCellUV = ((double)x / (NUM_OBJECTS_PER_CELL_EDGE - 1));
                double yCellUV = ((double)y / (NUM_OBJECTS_PER_CELL_EDGE - 1));

                // Interpolates in camera space, so these points lie on the flat quad between the
                // corners, not on the sphere.
                double3 finalPos = double3.Lerp(double3.Lerp(upperLeftEGO, upperRightEGO, xCellUV), double3.Lerp(lowerLeftEGO, lowerRightEGO, xCellUV), yCellUV);
            }
        }
    }

    public void DrawCellBasic(Cell cell, Celestial celestial, Camera camera, double altitude)
    {
        int2 upperLeftIndices = new int2(cell.X + 0, cell.Y + 0);
        int2 upperRightIndices = new int2(cell.X + 1, cell.Y + 0);
        int2 lowerLeftIndices = new int2(cell.X + 0, cell.Y + 1);
        int2 lowerRightIndices = new int2(cell.X + 1, cell.Y + 1);

        //Convert indices to UVs
        double2 upperLeftUV = new(upperLeftIndices.X / (double)GridResolution, upperLeftIndices.Y / (double)GridResolution);
        double2 upperRightUV = new(upperRightIndices.X / (double)GridResolution, upperRightIndices.Y / (double)GridResolution);
        double2 lowerLeftUV = new(lowerLeftIndices.X / (double)GridResolution, lowerLeftIndices.Y / (double)GridResolution);
        double2 lowerRightUV = new(lowerRightIndices.X / (double)GridResolution, lowerRightIndices.Y / (double)GridResolution);

        double3 upperLeftDirection = QscUvToDirection(cell.FaceId, upperLeftUV);
        double3 upperRightDirection = QscUvToDirection(cell.FaceId, upperRightUV);
        double3 lowerLeftDirection = QscUvToDirection(cell.FaceId, lowerLeftUV);
        double3 lowerRightDirection = QscUvToDirection(cell.FaceId, lowerRightUV);

        //Project to sphere surface at the given altitude
        double3 upperLeftCCE = upperLeftDirection.Transform(celestial.GetCcf2Cce());
        double3 upperLeftMSL = celestial.GetPositionEclFromCce(upperLeftCCE * (celestial.MeanRadius + altitude));
        double3 upperLeftEGO = camera.EclToEgo(upperLeftMSL);

        double3 upperRightCCE = upperRightDirection.Transform(celestial.GetCcf2Cce());
        double3 upperRightMSL = celestial.GetPositionEclFromCce(upperRightCCE * (celestial.MeanRadius + altitude));
        double3 upperRightEGO = camera.EclToEgo(upperRightMSL);

        double3 lowerLeftCCE = lowerLeftDirection.Transform(celestial.GetCcf2Cce());
        double3 lowerLeftMSL = celestial.GetPositionEclFromCce(lowerLeftCCE * (celestial.MeanRadius + altitude));
        double3 lowerLeftEGO = camera.EclToEgo(lowerLeftMSL);

        double3 lowerRightCCE = lowerRightDirection.Transform(celestial.GetCcf2Cce());
        double3 lowerRightMSL = celestial.GetPositionEclFromCce(lowerRightCCE * (celestial.MeanRadius + altitude));
        double3 lowerRightEGO = camera.EclToEgo(lowerRightMSL);

        // Draws the cell's four edges. Neighbouring cells each draw their shared edge.
        Program.GizmosRenderer.DrawLine(upperLeftEGO, upperRightEGO, float4.One);
        Program.GizmosRenderer.DrawLine(upperLeftEGO, lowerLeftEGO, float4.One);

        Program.GizmosRenderer.DrawLine(upperRightEGO, lowerRightEGO, float4.One);
        Program.GizmosRenderer.DrawLine(lowerLeftEGO, lowerRightEGO, float4.One);
    }

    public void DrawGrid(Camera camera, float4x4 meshMatrix, float4x4 localMeshMatrix, CubeMesh lowestLod, float4x4 textureMatrix, Celestial nearbyCelestial, float radius)
    {
        for (int i = 0; i < CUBE_FACE_COUNT; i++)
        {
            foreach (Cell cell in LoadedCells[i])
            {
                DrawCell(cell, camera, meshMatrix, localMeshMatrix, lowestLod, textureMatrix, nearbyCelestial, radius);
            }
        }
    }

    public void DrawGridBasic(Celestial nearbyCelestial, Camera camera)
    {
        for (int i = 0; i < CUBE_FACE_COUNT; i++)
        {
            foreach (Cell cell in LoadedCells[i])
            {
                DrawCellBasic(cell, nearbyCelestial, camera, nearbyCelestial.BodyTemplate.HeightReference?.Maximum is { } maxHeight ? (double)maxHeight : 0);
            }
        }
    }

    public int GetLoadedCellCount()
    {
        int count = 0;
        for (int i = 0; i < CUBE_FACE_COUNT; i++)
            count += LoadedCells[i]?.Count ?? 0;
        return count;
    }


    public virtual void Dispose()
    {
    }
}
