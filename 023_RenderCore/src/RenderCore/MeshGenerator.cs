/*
 * Builds triangle meshes as flat position lists, three vertices per triangle and none shared: grid
 * planes, cubes, a cube-projected sphere with one face refined in nested rings, and, through
 * MeshOutput, planes, cubes, a latitude–longitude sphere, cylinders, discs and cones. Every
 * generator appends to lists the caller owns and never clears them, so several shapes can be
 * combined in one buffer. The MeshOutput overloads append the same number of entries to each
 * non-null UV and normal list as to the positions, which keeps the lists aligned.
 * GenerateSubdividedPlanetMesh drives the rest. GenerateSubdividedPlaneCentred nests
 * GenerateGridWithHoles rings, and GenerateSubdividedStrip stitches their borders.
 * GenerateSubdividedPlaneSide refines the adjoining side faces, and CubeToSphere then bends every
 * appended vertex onto a sphere of the given radius.
 */
using System.Buffers;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace RenderCore;

public static class MeshGenerator
{
    /// <summary>
    /// Builds two in-plane axes for a face with the given normal: right = normal × UnitY and up =
    /// right × normal, neither normalized here. For normal (0,0,1) this gives right (-1,0,0) and up
    /// (0,1,0). The plane, cube, cylinder, circle and cone generators take their orientation from
    /// this basis.
    /// </summary>
    public static void GetRightUp(float3 normal, out float3 right, out float3 up)
    {
        right = float3.Cross(normal, float3.UnitY);
        // When the normal is within about 0.0001 of ±Y, its cross product with UnitY is nearly
        // zero and would collapse the plane. So right falls back to UnitX; for normal (0,1,0), up
        // then becomes UnitX × UnitY = (0,0,1).
        if (System.MathF.Abs(normal.Y) > 0.9999f)
            right = float3.UnitX;
        up = float3.Cross(right, normal);
    }

    /// <summary>
    /// Same grid as the overload below, with right and up derived from the normal by GetRightUp.
    /// </summary>
    public static void GeneratePlane(List<float3> vertices, float3 origin, float3 normal, float size, int resolution)
    {
        GetRightUp(normal, out var right, out var up);
        GeneratePlane(vertices, origin, right, up, size, resolution);
    }

    /// <summary>
    /// Appends a square of resolution × resolution cells centred on origin, two triangles per cell,
    /// giving 6·resolution² vertices. Cells run from -size/2 to +size/2 along right and up. For
    /// example, size 2 and resolution 2 give gridSize 1, and cell (0,0) spans -1..0 on both axes. A
    /// resolution of zero or less emits nothing because the loops never run.
    /// </summary>
    public static void GeneratePlane(List<float3> vertices, float3 origin, float3 right, float3 up, float size, int resolution)
    {
        var halfSize = size / 2f;
        var gridSize = size / resolution;

        for (var y = 0; y < resolution; y++)
        {
            for (var x = 0; x < resolution; x++)
            {
                var p0X = x * gridSize - halfSize;
                var p0Y = y * gridSize - halfSize;

                var p1X = (x + 1) * gridSize - halfSize;
                var p1Y = (y + 1) * gridSize - halfSize;

                // p0..p3 go round the cell starting at its (-right,-up) corner. Both triangles
                // start at p0 and share the p0–p2 diagonal, so they keep the same winding.
                var p0 = origin + right * p0X + up * p0Y;
                var p1 = origin + right * p1X + up * p0Y;
                var p2 = origin + right * p1X + up * p1Y;
                var p3 = origin + right * p0X + up * p1Y;

                vertices.Add(p0);
                vertices.Add(p1);
                vertices.Add(p2);

                vertices.Add(p0);
                vertices.Add(p2);
                vertices.Add(p3);
            }
        }
    }

    /// <summary>
    /// Uses the GeneratePlane grid layout but with a separate cell count per axis, and emits only
    /// the cells inside bounds: columns Offset.X..Offset.X+Width-1 and rows
    /// Offset.Y..Offset.Y+Height-1. Bounds are not clamped to resolution, so cells past it lie
    /// beyond the plane's edge. Example: size (2,2), resolution (4,4), offset (0,2) and extent
    /// (4,2) give gridSize 0.5 and emit the upper two rows, from up 0 to 1.
    /// </summary>
    public static void GenerateRectanglePlane(List<float3> vertices, float3 origin, float3 right, float3 up, float2 size, int2 resolution, VkRect2D bounds)
    {
        // An empty rectangle adds no vertices.
        if (bounds.Extent.Width <= 0 || bounds.Extent.Height <= 0)
            return;

        var halfSize = size / 2f;
        var gridSize = new float2(size.X / resolution.X, size.Y / resolution.Y);

        for (var y = 0; y < bounds.Extent.Height; y++)
        {
            for (var x = 0; x < bounds.Extent.Width; x++)
            {
                // Adding the bounds offset turns the loop index into a grid coordinate, so each
                // cell lands where GeneratePlane would put the same cell.
                var p0X = (x + bounds.Offset.X) * gridSize.X - halfSize.X;
                var p0Y = (y + bounds.Offset.Y) * gridSize.Y - halfSize.Y;

                var p1X = (x + 1 + bounds.Offset.X) * gridSize.X - halfSize.X;
                var p1Y = (y + 1 + bounds.Offset.Y) * gridSize.Y - halfSize.Y;

                var p0 = origin + right * p0X + up * p0Y;
                var p1 = origin + right * p1X + up * p0Y;
                var p2 = origin + right * p1X + up * p1Y;
                var p3 = origin + right * p0X + up * p1Y;

                vertices.Add(p0);
                vertices.Add(p1);
                vertices.Add(p2);

                vertices.Add(p0);
                vertices.Add(p2);
                vertices.Add(p3);
            }
        }
    }

    /// <summary>
    /// Builds the six faces of a cube centred on origin, each pushed out by size/2 along its
    /// outward normal. Each edge has resolution cells, giving 36·resolution² vertices in all.
    /// </summary>
    public static void GenerateCube(List<float3> vertices, float3 origin, float size, int resolution)
    {
        GeneratePlane(vertices, origin + new float3(0, 0, size / 2), float3.UnitZ, size, resolution);
        GeneratePlane(vertices, origin + new float3(0, 0, -size / 2), -float3.UnitZ, size, resolution);
        GeneratePlane(vertices, origin + new float3(size / 2, 0, 0), float3.UnitX, size, resolution);
        GeneratePlane(vertices, origin + new float3(-size / 2, 0, 0), -float3.UnitX, size, resolution);
        GeneratePlane(vertices, origin + new float3(0, size / 2, 0), float3.UnitY, size, resolution);
        GeneratePlane(vertices, origin + new float3(0, -size / 2, 0), -float3.UnitY, size, resolution);
    }

    /// <summary>
    /// Scales each coordinate by sqrt(1 - (b²+c²)/2 + b²c²/3), where b and c are the other two
    /// coordinates, so points on the cube [-1,1]³ land on the unit sphere. A face centre (1,0,0)
    /// stays put. The corner (1,1,1) gets 1 - 1 + 1/3 = 1/3 in every component and maps to (0.577,
    /// 0.577, 0.577), of length 1.
    /// </summary>
    public static double3 CubeToSphere(double3 p)
    {
        var p2 = p * p;

        // a and b hold, per component, the squares of the two other coordinates: X pairs with (Y²,
        // Z²), Y with (X², Z²) and Z with (X², Y²).
        var a = new double3(p2.Y, p2.X, p2.X);
        var b = new double3(p2.Z, p2.Z, p2.Y);
        var comp = new double3(1) - (a + b) / 2 + a * b / 3;

        return p * new double3(Math.Sqrt(comp.X), Math.Sqrt(comp.Y), Math.Sqrt(comp.Z));
    }

    /// <summary>
    /// Builds a strip of resolution columns, size.X wide and centred on origin along right,
    /// reaching from origin out to up·size.Y. The edge on origin is split into resolution·subdiv
    /// segments, while the far edge keeps resolution segments. Every vertex of both edges is a
    /// triangle corner, so the strip joins a fine grid edge to a coarse one. Each column emits
    /// subdiv+1 triangles.
    /// </summary>
    public static void GenerateSubdividedStrip(List<float3> vertices, float3 origin, float3 right, float3 up, float2 size, int resolution, int subdiv = 2)
    {
        var halfSize = size / 2f;
        var gridSize = size.X / resolution;
        // halfGrid is gridSize/subdiv, the length of one fine segment on the origin edge; with
        // size.X 2, resolution 2 and subdiv 2 it is 0.5.
        var halfGrid = gridSize / subdiv;

        // For an even subdiv, the first half of the fine segments fan to the column's far-left
        // corner b0. One triangle then joins the middle fine vertex to both far corners, and the
        // second half fan to the far-right corner a0. Example, subdiv 2 on column -1..0: (-1,
        // -0.5, b0), (-0.5, a0, b0), (-0.5, 0, a0).
        if (subdiv % 2 == 0)
        {
            var halfSub = subdiv / 2;

            for (var x = 0; x < resolution; x++)
            {
                var minX = x * gridSize - halfSize.X;
                var maxX = (x + 1) * gridSize - halfSize.X;

                var a0 = origin + right * maxX + up * size.Y;
                var b0 = origin + right * minX + up * size.Y;

                for (var i = 0; i < halfSub; i++)
                {
                    var a1 = origin + right * (minX + i * halfGrid);
                    var b1 = origin + right * (minX + (i + 1) * halfGrid);

                    vertices.Add(a1);
                    vertices.Add(b1);
                    vertices.Add(b0);
                }

                vertices.Add(origin + right * (minX + halfSub * halfGrid));
                vertices.Add(a0);
                vertices.Add(b0);

                for (var i = halfSub; i < subdiv; i++)
                {
                    var a1 = origin + right * (minX + i * halfGrid);
                    var b1 = origin + right * (minX + (i + 1) * halfGrid);

                    vertices.Add(a1);
                    vertices.Add(b1);
                    vertices.Add(a0);
                }
            }
        }
        else
        {
            // For an odd subdiv every fine segment fans to a0. One closing triangle from the
            // column's near-left corner to a0 and b0 then covers the wedge left over.
            for (var x = 0; x < resolution; x++)
            {
                var minX = x * gridSize - halfSize.X;
                var maxX = (x + 1) * gridSize - halfSize.X;

                var a0 = origin + right * maxX + up * size.Y;
                var b0 = origin + right * minX + up * size.Y;

                for (var i = 0; i < subdiv; i++)
                {
                    var a1 = origin + right * (minX + i * halfGrid);
                    var b1 = origin + right * (minX + (i + 1) * halfGrid);

                    vertices.Add(a1);
                    vertices.Add(b1);
                    vertices.Add(a0);
                }

                vertices.Add(origin + right * minX);
                vertices.Add(a0);
                vertices.Add(b0);
            }
        }
    }

    /// <summary>
    /// Appends a square grid of 2·halfResolution cells per side and leaves its central holeSize ×
    /// holeSize cells empty for a finer level. A one-cell ring around the hole stitches to that
    /// level: four subdivided strips along the hole edges and four single-cell corner quads.
    /// Example: size 8, halfResolution 4 and holeHalfSize 1 give gridSize 1, hole cells 3..4 and
    /// ring cells 2 and 5 on each axis, leaving 48 plain cells.
    /// </summary>
    static void GenerateGridWithHoles(List<float3> vertices, float3 origin, float3 right, float3 up, float size, int halfResolution, int holeHalfSize, int ratio)
    {
        // A hole as wide as the whole grid leaves nothing to emit, so the call adds no vertices.
        if (holeHalfSize >= halfResolution)
        {
            return;
        }

        var resolution = halfResolution * 2;
        var holeSize = holeHalfSize * 2;
        
        var halfSize = size / 2f;
        
        var gridSize = size / resolution;
        var halfGridSize = gridSize / 2;
        
        // startPiece is the first hole cell and endPiece the first cell past the hole. The same
        // indices apply on both axes because the grid is symmetric about origin.
        var startPiece = halfResolution - holeHalfSize;
        var endPiece = halfResolution + holeHalfSize;

        // The skipped range startPieceInner..endPieceInner, inclusive, covers the hole plus the
        // ring cells on either side, which the strips and corners fill instead.
        var startPieceInner = startPiece - 1;
        var endPieceInner = endPiece;

        // Left and right strips
        GenerateSubdividedStrip(vertices, origin + right * (startPiece * gridSize - halfSize), up, -right,
            new float2(gridSize * holeSize, gridSize), holeSize, ratio);
        // Each strip is holeSize cells long and one cell deep, centred along a hole edge. Its
        // second axis points away from the hole. So the fine edge, with holeSize·ratio segments,
        // lies on the hole boundary, and the coarse edge meets the plain cells outside.
        GenerateSubdividedStrip(vertices, origin + right * (endPiece * gridSize - halfSize), -up, right,
            new float2(gridSize * holeSize, gridSize), holeSize, ratio);

        // Up and down strips
        GenerateSubdividedStrip(vertices, origin + up * (startPiece * gridSize - halfSize), -right, -up,
            new float2(gridSize * holeSize, gridSize), holeSize, ratio);
        GenerateSubdividedStrip(vertices, origin + up * (endPiece * gridSize - halfSize), right, up,
            new float2(gridSize * holeSize, gridSize), holeSize, ratio);

        // Corners
        GeneratePlane(vertices, origin + right * (startPiece * gridSize - halfGridSize - halfSize) + up * (startPiece * gridSize - halfGridSize - halfSize), right, up, gridSize, 1);
        // Each corner quad is one cell centred at (startPiece - 0.5)·gridSize - halfSize on both
        // axes, the centre of cell startPiece-1. The three sign-flipped copies land on cell
        // endPiece by symmetry.
        GeneratePlane(vertices, origin + right * (startPiece * gridSize - halfGridSize - halfSize) - up * (startPiece * gridSize - halfGridSize - halfSize), right, up, gridSize, 1);
        GeneratePlane(vertices, origin - right * (startPiece * gridSize - halfGridSize - halfSize) - up * (startPiece * gridSize - halfGridSize - halfSize), right, up, gridSize, 1);
        GeneratePlane(vertices, origin - right * (startPiece * gridSize - halfGridSize - halfSize) + up * (startPiece * gridSize - halfGridSize - halfSize), right, up, gridSize, 1);

        // Center strip
        for (var y = 0; y < resolution; y++)
        {
            // True when row y lies in the hole or its ring; only in such rows can a cell be
            // skipped.
            var xInVerticalHole = y >= startPieceInner && y <= endPieceInner;

            for (var x = 0; x < resolution; x++)
            {
                var xInHorizontalHole = xInVerticalHole && x >= startPieceInner && x <= endPieceInner;

                if (xInHorizontalHole)
                {
                    continue;
                }

                var p0X = x * gridSize - halfSize;
                var p0Y = y * gridSize - halfSize;

                var p1X = (x + 1) * gridSize - halfSize;
                var p1Y = (y + 1) * gridSize - halfSize;

                var p0 = origin + right * p0X + up * p0Y;
                var p1 = origin + right * p1X + up * p0Y;
                var p2 = origin + right * p1X + up * p1Y;
                var p3 = origin + right * p0X + up * p1Y;

                vertices.Add(p0);
                vertices.Add(p1);
                vertices.Add(p2);

                vertices.Add(p0);
                vertices.Add(p2);
                vertices.Add(p3);
            }
        }
    }

    /// <summary>
    /// Builds a square face as nested grids. subdivisions[0].Offset is the outer half-resolution,
    /// and each later entry cuts a hole of half-width Offset cells in the current grid and refines
    /// it Ratio times. A plain plane fills the innermost hole. Throws when subdivisions is empty.
    /// </summary>
    static void GenerateSubdividedPlaneCentred(List<float3> vertices, float3 origin, float3 right, float3 up, IReadOnlyList<Subdivision> subdivisions, float scale)
    {
        if (subdivisions.Count == 0)
            throw new ArgumentException("Subdivisions must have at least one element");

        var baseSize = subdivisions[0].Offset;

        if (subdivisions.Count < 2)
        {
            GeneratePlane(vertices, origin, right, up, scale, baseSize * 2);
            return;
        }

        GenerateGridWithHoles(vertices, origin, right, up, scale, baseSize, subdivisions[1].Offset, subdivisions[1].Ratio);

        // The hole spans 2·Offset cells of size scale/(2·baseSize), so its side length is
        // scale·Offset/baseSize, and that becomes the next level's scale. Example: scale 1,
        // baseSize 8 and Offset 2 give 0.25.
        scale *= (float)subdivisions[1].Offset / baseSize;

        for (var i = 1; i < subdivisions.Count - 1; i++)
        {
            // The inner grid has Offset·Ratio half-cells, so its cells are Ratio times smaller and
            // match the fine edge of the ring strips just generated.
            var resolution = subdivisions[i].Offset * subdivisions[i].Ratio;
            
            GenerateGridWithHoles(vertices, origin, right, up, scale, resolution, subdivisions[i + 1].Offset, subdivisions[i + 1].Ratio);

            scale *= (float)subdivisions[i + 1].Offset / resolution;
        }
        
        // The innermost fill has 2·Offset·Ratio cells across the last hole. Continuing the example
        // with Ratio 2, it places 8 cells of 1/32 in the 0.25 hole, half the outer 1/16 cell.
        var lastResolution = subdivisions[^1].Offset * subdivisions[^1].Ratio;

        GeneratePlane(vertices, origin, right, up, scale, lastResolution * 2);
    }

    /// <summary>
    /// Builds a side face whose rows get finer toward its -up edge; in GenerateSubdividedPlanetMesh
    /// that edge is the one shared with the refined -Z face. Rows are counted from -up. Entry 0
    /// sets 2·Offset rows and columns. Each later entry keeps Offset rows of the current level open
    /// for refinement by Ratio, and a subdivided strip stitches them upward. Throws when
    /// subdivisions is empty.
    /// </summary>
    static void GenerateSubdividedPlaneSide(List<float3> vertices, float3 origin, float3 right, float3 up, IReadOnlyList<Subdivision> subdivisions, float scale)
    {
        if (subdivisions.Count == 0)
            throw new ArgumentException("Subdivisions must have at least one element");

        var res = subdivisions[0].Offset * 2;
        var tileScale = scale;
        
        if (subdivisions.Count < 2)
        {
            GeneratePlane(vertices, origin, right, up, scale, res);
            return;
        }

        var halfScale = scale / 2f;
        
        var splitOffset = subdivisions[1].Offset;
        
        // Coarse rows splitOffset+1 to res-1 are plain cells; rows 0..splitOffset stay open for
        // the strip and the finer levels.
        GenerateRectanglePlane(vertices, origin, right, up, new float2(scale, tileScale), new int2(res), new VkRect2D
        {
            Offset = new VkOffset2D(0, splitOffset + 1),
            Extent = new VkExtent2D(res, res - splitOffset - 1)
        });
        
        var tileSizeBottom = scale / res;
        
        // A one-row strip at row splitOffset with its fine edge downward turns res coarse columns
        // into res·Ratio columns for the level below.
        GenerateSubdividedStrip(vertices, origin + up * (-halfScale + tileSizeBottom * splitOffset), right, up, new float2(scale, tileSizeBottom), res, subdivisions[1].Ratio);

        for (var i = 1; i < subdivisions.Count; i++)
        {
            // res becomes the column count of this level. resCentral counts the rows the previous
            // level left open: Offset of those coarser rows times Ratio.
            res *= subdivisions[i].Ratio;
            var resCentral = subdivisions[i].Offset * subdivisions[i].Ratio;

            var isLast = i + 1 == subdivisions.Count;
            // colStart is the next level's Offset, the rows left open for it. holeHeight reserves
            // one more row for the transition strip unless nothing finer follows.
            var colStart = isLast ? 0 : subdivisions[i + 1].Offset;
            var holeHeight = colStart <= 0 && (isLast || subdivisions[i + 1].Ratio <= 0) ? 0 : 1;

            var addEnd = colStart > 0 || holeHeight > 0;
            
            GenerateRectanglePlane(vertices, origin, right, up, new float2(scale, tileScale), new int2(res), new VkRect2D
            {
                Offset = new VkOffset2D(0, colStart + holeHeight),
                Extent = new VkExtent2D(res, resCentral - colStart - holeHeight)
            });
            
            // Because the strip will be further subdivided and this doesn't know further resolution values, we can't subdivide the exact distance between each subdivision
            // To compensate for this, we let the strip fill areas that will later be filled by the central rectangular plane
            // Therefore, we need to offset the strip by the height of the plane to avoid overlapping with the central plane
            if (addEnd)
            {
                var tileSizeTop = scale / res;

                GenerateSubdividedStrip(vertices, origin + up * (-halfScale + tileSizeTop * colStart), right, up, new float2(scale, tileSizeTop), res, subdivisions[i + 1].Ratio);
            }
        }
    }

    /// <summary>
    /// Builds a sphere of the given radius from a unit cube whose -Z face is refined in nested
    /// rings, appends it to vertices and sets snapDistance. When the first ring is at least as wide
    /// as the face, the refinement continues past the -Z edges, so GenerateSubdividedPlaneSide
    /// refines the four side faces near that edge. Otherwise those faces and +Z are plain grids of
    /// 2·baseResolution cells. inSubdivisions must hold at least one entry.
    /// </summary>
    public static void GenerateSubdividedPlanetMesh(List<float3> vertices, IReadOnlyList<Subdivision> inSubdivisions, float radius, out float snapDistance)
    {
        const float size = 1;

        // Only vertices from this index onward are projected, so earlier contents of the list keep
        // their positions.
        var vertexStart = vertices.Count;
        var baseResolution = inSubdivisions[0].Offset;

        int snapStart;
        int snapEnd;

        // If only one subdivision or first inner is outside of base subdivision, don't shift the plane
        // Otherwise, we need to shift the entire plane inwards by the first subdivision and regenerate the middle subdivisions
        // If we leave it as is, the subdivided plane will clash with the side plane generation because we don't have the perfectly affine seam.
        // We could calculate the correct tangents for the subdivided plane that would intersect the side planes, but I don't know how to choose a proper minimum height
        // If we choose too low of a height, the seam will be visible and if we choose too high of a height, the triangles will be too stretched out

        // For the oversplit version
        // If inSubdivisions[1].Offset >= baseResolution, we need to shift the plane inwards
        if (inSubdivisions.Count > 1 && inSubdivisions[1].Offset >= inSubdivisions[0].Offset)
        {
            // Shift the plane inwards
            // The subdivision length of the central plane is baseResolution
            // It gets split into 2 parts by inSubdivisions[1].Offset and then will continue as usual
            // Therefore, we need to subdivide the shifted plane
            // The shifted plane is split into 3 parts by inSubdivisions[0].Offset, then will continue as usual

            // Generate plane will have resolution shifted by the subdivision beginning from the center of central plane grid
            // I.e., the shift will be at -0.5 * (subdivisions[0].Offset - (inSubdivisions[1].Offset - inSubdivisions[0].Offset))

            List<Subdivision> subSubdivisions = [];
            
            var subOffset = inSubdivisions[0].Offset;
            var itr = inSubdivisions.Count;
            
            // subSubdivisions describe the side faces. Each ring wider than the face, in current
            // cells, contributes its excess Offset - subOffset as refined rows next to the -Z
            // edge. subOffset is then multiplied by Ratio so it stays in the finer level's cells.
            subSubdivisions.Add(new Subdivision { Ratio = 1, Offset = inSubdivisions[0].Offset });

            // Example with entries (1,4), (2,6), (2,5). Ring 1 exceeds 4 cells, so the sides get
            // (2,2) and subOffset becomes 8. Ring 2, at 5, fits inside 8, so the loop stops with
            // itr 2. The sides become (1,4),(2,2) and the face (1,8),(2,5): 16 face cells per
            // edge, matching the side's 16 columns after its Ratio 2.
            for (var i = 1; i < inSubdivisions.Count; i++)
            {
                if (inSubdivisions[i].Offset > subOffset)
                {
                    subSubdivisions.Add(new Subdivision { Ratio = inSubdivisions[i].Ratio, Offset = inSubdivisions[i].Offset - subOffset });
                    subOffset *= inSubdivisions[i].Ratio;
                }
                else
                {
                    // A ring exactly as wide as the face adds a zero-offset side entry carrying
                    // only its Ratio, and the ring itself still goes to the face list from itr.
                    if (inSubdivisions[i].Offset == subOffset)
                    {
                        subSubdivisions.Add(new Subdivision { Ratio = inSubdivisions[i].Ratio, Offset = 0 });
                    }

                    itr = i;
                    break;
                }
            }

            List<Subdivision> mainSubdivisions = [];
            
            // The face starts at subOffset half-cells, its resolution after all the rings that
            // continue onto the sides, followed by the rings that fit inside it. If none fit, itr
            // stays at Count and the face is one plain grid.
            mainSubdivisions.Add(new Subdivision { Ratio = 1, Offset = subOffset });

            for (var i = itr; i < inSubdivisions.Count; i++)
            {
                mainSubdivisions.Add(inSubdivisions[i]);
            }

            // Split in three parts to accommodate the shift
            GenerateSubdividedPlaneCentred(vertices, new float3(0, 0, -size / 2), float3.UnitX, float3.UnitY, mainSubdivisions, size);
            
            // The snap vertices will always be the last two before the shifted faces
            snapStart = vertices.Count - 2;

            // +Z meets only the sides' coarse top rows, so it stays a plain grid at the base
            // resolution.
            GeneratePlane(vertices, new float3(0, 0, size / 2), float3.UnitZ, size, baseResolution * 2);

            // Each side's up is UnitZ, so its refined -up rows run along the edge shared with the
            // -Z face.
            GenerateSubdividedPlaneSide(vertices, new float3(size / 2, 0, 0), -float3.UnitY, float3.UnitZ, subSubdivisions, size);
            GenerateSubdividedPlaneSide(vertices, new float3(-size / 2, 0, 0), float3.UnitY, float3.UnitZ, subSubdivisions, size);

            GenerateSubdividedPlaneSide(vertices, new float3(0, size / 2, 0), float3.UnitX, float3.UnitZ, subSubdivisions, size);
            GenerateSubdividedPlaneSide(vertices, new float3(0, -size / 2, 0), -float3.UnitX, float3.UnitZ, subSubdivisions, size);
        }
        else
        {
            GenerateSubdividedPlaneCentred(vertices, new float3(0, 0, -size / 2), float3.UnitX, float3.UnitY, inSubdivisions, size);
            
            // The snap vertices will always be the last two before the shifted faces
            snapStart = vertices.Count - 2;

            // With no rings continuing onto the sides, the other five faces are plain
            // 2·baseResolution grids, matching the unrefined outer grid of the -Z face.
            GeneratePlane(vertices, new float3(size / 2, 0, 0), float3.UnitX, size, baseResolution * 2);
            GeneratePlane(vertices, new float3(-size / 2, 0, 0), -float3.UnitX, size, baseResolution * 2);
            GeneratePlane(vertices, new float3(0, size / 2, 0), float3.UnitY, size, baseResolution * 2);
            GeneratePlane(vertices, new float3(0, -size / 2, 0), -float3.UnitY, size, baseResolution * 2);
            GeneratePlane(vertices, new float3(0, 0, size / 2), float3.UnitZ, size, baseResolution * 2);
        }
        
        snapEnd = vertices.Count;

        // Each point is widened to double3, bent by CubeToSphere, then normalized and scaled by
        // radius. The normalize is what puts each point at exactly radius, since this cube spans
        // only ±0.5.
        for (var i = vertexStart; i < snapEnd; i++)
        {
            var vertex = vertices[i];

            var pos = CubeToSphere(double3.Unpack(ref vertex));
            pos = double3.Normalize(pos) * radius;

            vertices[i] = double3.Pack(ref pos);
        }

        // snapStart and snapStart+1 are the last two vertices of the innermost fill plane, forming
        // the top edge of its final cell. So snapDistance is one finest-level cell width, measured
        // after projection.
        snapDistance = float3.Distance(vertices[snapStart], vertices[snapStart + 1]);
    }

    /// <summary>
    /// Destination lists for the MeshOutput overloads. OutPositions is required. A null normal, UV
    /// or index list is skipped, and each non-null list gets one entry per appended position.
    /// </summary>
    public struct MeshOutput
    {
        public List<float3> OutPositions;
        public List<float3>? OutNormals;
        public List<float2>? OutUVs;
        public List<int>? OutIndices;

        public int VertexCount => OutPositions.Count;
        public int IndexCount => OutIndices?.Count ?? 0;
    }

    /// <summary>
    /// One refinement level for the subdivided planet mesh: Offset is a half-width in cells of the
    /// enclosing level, and Ratio is how many times finer the next cells are.
    /// </summary>
    public struct Subdivision
    {
        public int Ratio;
        public int Offset;
    }

    /// <summary>
    /// Appends the indices start..start+count-1, one per newly added vertex, because the generators
    /// emit unshared triangle vertices. A null list is skipped.
    /// </summary>
    static void AddOrderedIndices(List<int>? indices, int start, int count)
    {
        if (indices == null)
            return;
        
        indices.EnsureCapacity(start + count);
        
        for (var i = 0; i < count; i++)
        {
            indices.Add(start + i);
        }
    }

    /// <summary>
    /// Emits the same cells and positions as the list overload, plus per-vertex UVs running 0 to 1
    /// across the whole plane and one flat normal.
    /// </summary>
    public static void GeneratePlane(ref MeshOutput output, float3 origin, float3 right, float3 up, float size, int resolution)
    {
        var halfSize = size / 2f;
        var gridSize = size / resolution;
        var startVertex = output.VertexCount;

        var outPositions = output.OutPositions;
        outPositions.EnsureCapacity(outPositions.Count + resolution * resolution * 6);
        
        for (var y = 0; y < resolution; y++)
        {
            for (var x = 0; x < resolution; x++)
            {
                var p0X = x * gridSize - halfSize;
                var p0Y = y * gridSize - halfSize;

                var p1X = (x + 1) * gridSize - halfSize;
                var p1Y = (y + 1) * gridSize - halfSize;

                var p0 = origin + right * p0X + up * p0Y;
                var p1 = origin + right * p1X + up * p0Y;
                var p2 = origin + right * p1X + up * p1Y;
                var p3 = origin + right * p0X + up * p1Y;

                outPositions.Add(p0);
                outPositions.Add(p1);
                outPositions.Add(p2);

                outPositions.Add(p0);
                outPositions.Add(p2);
                outPositions.Add(p3);
            }
        }

        if (output.OutUVs != null)
        {
            var outUVs = output.OutUVs;
            outUVs.EnsureCapacity(outUVs.Count + resolution * resolution * 6);
            
            var gridUV = 1f / resolution;

            for (var y = 0; y < resolution; y++)
            {
                for (var x = 0; x < resolution; x++)
                {
                    var p0U = x * gridUV;
                    var p0V = y * gridUV;

                    var p1U = (x + 1) * gridUV;
                    var p1V = (y + 1) * gridUV;

                    var uv0 = new float2(p0U, p0V);
                    var uv1 = new float2(p1U, p0V);
                    var uv2 = new float2(p1U, p1V);
                    var uv3 = new float2(p0U, p1V);

                    outUVs.Add(uv0);
                    outUVs.Add(uv1);
                    outUVs.Add(uv2);

                    outUVs.Add(uv0);
                    outUVs.Add(uv2);
                    outUVs.Add(uv3);
                }
            }
        }

        if (output.OutNormals != null)
        {
            var outNormals = output.OutNormals;
            outNormals.EnsureCapacity(outNormals.Count + resolution * resolution * 6);
            
            // The face normal is up × right. For right (-1,0,0) and up (0,1,0) from
            // GetRightUp(UnitZ), this gives (0,0,1), the requested normal.
            var normal = float3.Normalize(float3.Cross(up, right));

            for (var i = 0; i < resolution * resolution * 6; i++)
            {
                outNormals.Add(normal);
            }
        }
        
        AddOrderedIndices(output.OutIndices, startVertex, resolution * resolution * 6);
    }

    public static void GeneratePlane(ref MeshOutput output, float3 origin, float3 normal, float size, int resolution)
    {
        GetRightUp(normal, out var right, out var up);
        GeneratePlane(ref output, origin, right, up, size, resolution);
    }

    public static void GenerateCube(ref MeshOutput output, float3 origin, float size, int resolution)
    {
        GeneratePlane(ref output, origin + new float3(0, 0, size / 2), float3.UnitZ, size, resolution);
        GeneratePlane(ref output, origin + new float3(0, 0, -size / 2), -float3.UnitZ, size, resolution);
        GeneratePlane(ref output, origin + new float3(size / 2, 0, 0), float3.UnitX, size, resolution);
        GeneratePlane(ref output, origin + new float3(-size / 2, 0, 0), -float3.UnitX, size, resolution);
        GeneratePlane(ref output, origin + new float3(0, size / 2, 0), float3.UnitY, size, resolution);
        GeneratePlane(ref output, origin + new float3(0, -size / 2, 0), -float3.UnitY, size, resolution);
    }

    /// <summary>
    /// Latitude is asin(Y), so cartesian is expected at unit length. Longitude is atan2(X, Z): 0
    /// for (0,0,1) and π/2 for (1,0,0).
    /// </summary>
    static float2 CartesianToSphere(float3 cartesian)
    {
        var latitude = MathF.Asin(cartesian.Y);
        var longitude = MathF.Atan2(cartesian.X, cartesian.Z);

        return new float2(latitude, longitude);
    }

    /// <summary>
    /// Latitude is measured from +Y: 0 gives (0,1,0), and π/2 gives a point on the XZ circle,
    /// turned from +Z toward +X by longitude.
    /// </summary>
    static float3 SphereToCartesian(float latitude, float longitude)
    {
        var xz = MathF.Sin(latitude); 
        var cartesianX = xz * MathF.Sin(longitude);
        var cartesianY = MathF.Cos(latitude);
        var cartesianZ = xz * MathF.Cos(longitude);

        return new float3(cartesianX, cartesianY, cartesianZ);
    }

    /// <summary>
    /// Appends a UV sphere of resolution × resolution quads, 6·resolution² vertices, with UVs and
    /// radial normals when requested. The column angle steps by 2π/resolution and is passed as
    /// SphereToCartesian's first, from-+Y angle, so each column sweeps a full circle through both
    /// poles. The row angle steps by π/resolution around Y, and half a turn of these circles covers
    /// the sphere.
    /// </summary>
    public static void GenerateSphere(ref MeshOutput output, float3 origin, float radius, int resolution)
    {
        var outPositions = output.OutPositions;
        var startVertex = outPositions.Count;
        
        outPositions.EnsureCapacity(startVertex + resolution * resolution * 6);

        var grid = new float2(2 * MathF.PI / resolution, MathF.PI / resolution);
        var halfResolution = resolution / 2;
        for (var y = 0; y < resolution; y++)
        {
            var minLat = y * grid.Y;
            var maxLat = (y + 1) * grid.Y;
            
            for (var x = 0; x < halfResolution; x++)
            {
                var minLong = x * grid.X;
                var maxLong = (x + 1) * grid.X;

                var vTL = origin + SphereToCartesian(minLong, minLat) * radius;
                var vTR = origin + SphereToCartesian(maxLong, minLat) * radius;
                var vBR = origin + SphereToCartesian(maxLong, maxLat) * radius;
                var vBL = origin + SphereToCartesian(minLong, maxLat) * radius;
                
                outPositions.Add(vTL);
                outPositions.Add(vBR);
                outPositions.Add(vTR);

                outPositions.Add(vTL);
                outPositions.Add(vBL);
                outPositions.Add(vBR);
            }
            
            // Past halfResolution the from-+Y angle exceeds π for an even resolution. Its sine
            // turns negative and mirrors X and Z, so these quads list their corners in the
            // opposite order to face the same way as the first half.
            for (var x = halfResolution; x < resolution; x++)
            {
                var minLong = x * grid.X;
                var maxLong = (x + 1) * grid.X;
                
                var vTL = origin + SphereToCartesian(minLong, minLat) * radius;
                var vTR = origin + SphereToCartesian(maxLong, minLat) * radius;
                var vBR = origin + SphereToCartesian(maxLong, maxLat) * radius;
                var vBL = origin + SphereToCartesian(minLong, maxLat) * radius;

                outPositions.Add(vTL);
                outPositions.Add(vTR);
                outPositions.Add(vBR);

                outPositions.Add(vTL);
                outPositions.Add(vBR);
                outPositions.Add(vBL);
            }
        }

        // UVs follow the same cells and corner order as the positions, with u = column/resolution
        // and v = row/resolution, so each UV lines up with its position entry.
        if (output.OutUVs != null)
        {
            var outUVs = output.OutUVs;
            outUVs.EnsureCapacity(outUVs.Count + resolution * resolution * 6);
            
            var gridUV = 1f / resolution;

            for (var y = 0; y < resolution; y++)
            {
                var minV = y * gridUV;
                var maxV = (y + 1) * gridUV;
                
                for (var x = 0; x < halfResolution; x++)
                {
                    var minU = x * gridUV;
                    var maxU = (x + 1) * gridUV;
                    
                    var uvTL = new float2(minU, minV);
                    var uvTR = new float2(maxU, minV);
                    var uvBR = new float2(maxU, maxV);
                    var uvBL = new float2(minU, maxV);
                    
                    outUVs.Add(uvTL);
                    outUVs.Add(uvBR);
                    outUVs.Add(uvTR);

                    outUVs.Add(uvTL);
                    outUVs.Add(uvBL);
                    outUVs.Add(uvBR);
                }
                
                for (var x = halfResolution; x < resolution; x++)
                {
                    var minU = x * gridUV;
                    var maxU = (x + 1) * gridUV;
                    
                    var uvTL = new float2(minU, minV);
                    var uvTR = new float2(maxU, minV);
                    var uvBR = new float2(maxU, maxV);
                    var uvBL = new float2(minU, maxV);
                    
                    outUVs.Add(uvTL);
                    outUVs.Add(uvTR);
                    outUVs.Add(uvBR);
                    
                    outUVs.Add(uvTL);
                    outUVs.Add(uvBR);
                    outUVs.Add(uvBL);
                }
            }
        }

        if (output.OutNormals != null)
        {
            var outNormals = output.OutNormals;
            outNormals.EnsureCapacity(outNormals.Count + resolution * resolution * 6);

            // Each normal is the direction from origin to the position just appended, so positions
            // must be written before this loop.
            for (var i = 0; i < resolution * resolution * 6; i++)
            {
                outNormals.Add(float3.Normalize(outPositions[startVertex + i] - origin));
            }
        }
        
        AddOrderedIndices(output.OutIndices, startVertex, resolution * resolution * 6);
    }

    /// <summary>
    /// Side walls give six vertices per segment, and caps add three per segment each. The bottom
    /// cap faces -axis, and both caps are wound outward.
    /// </summary>
    public static void GenerateCylinder(ref MeshOutput output, float3 origin, float3 axis, float radius, float height, int resolution, bool addCaps = true)
    {
        var outPositions = output.OutPositions;
        var startVertex = outPositions.Count;

        outPositions.EnsureCapacity(startVertex + resolution * 6);
        
        // Both rings lie in planes perpendicular to axis. The top ring sits at axis·height, so a
        // non-unit axis changes the cylinder's length.
        GetRightUp(axis, out var right, out var up);

        var grid = 2 * MathF.PI / resolution;

        for (var x = 0; x < resolution; x++)
        {
            var angleMin = x * grid;
            var angleMax = (x + 1) * grid;
            
            var minPos = origin + right * MathF.Cos(angleMin) * radius + up * MathF.Sin(angleMin) * radius;
            var maxPos = origin + right * MathF.Cos(angleMax) * radius + up * MathF.Sin(angleMax) * radius;
            var minPosTop = minPos + axis * height;
            var maxPosTop = maxPos + axis * height;

            outPositions.Add(minPos);
            outPositions.Add(maxPos);
            outPositions.Add(minPosTop);

            outPositions.Add(maxPos);
            outPositions.Add(maxPosTop);
            outPositions.Add(minPosTop);
        }

        if (output.OutUVs != null)
        {
            var outUVs = output.OutUVs;
            outUVs.EnsureCapacity(outUVs.Count + resolution * 6);
            
            var gridUV = 1f / resolution;
            
            for (var x = 0; x < resolution; x++)
            {
                var minU = x * gridUV;
                var maxU = (x + 1) * gridUV;
                
                var uvBL = new float2(minU, 0);
                var uvBR = new float2(maxU, 0);
                var uvTL = new float2(minU, 1);
                var uvTR = new float2(maxU, 1);

                outUVs.Add(uvBL);
                outUVs.Add(uvBR);
                outUVs.Add(uvTL);

                outUVs.Add(uvBR);
                outUVs.Add(uvTR);
                outUVs.Add(uvTL);
            }
        }

        if (output.OutNormals != null)
        {
            var outNormals = output.OutNormals;
            outNormals.EnsureCapacity(outNormals.Count + resolution * 6);
            
            // All six normals of a segment share the radial direction at its starting angle, so
            // shading is flat per segment.
            for (var i = 0; i < resolution; i++)
            {
                var angle = i * grid;
                var normal = right * MathF.Cos(angle) + up * MathF.Sin(angle);

                outNormals.Add(normal);
                outNormals.Add(normal);
                outNormals.Add(normal);
                
                outNormals.Add(normal);
                outNormals.Add(normal);
                outNormals.Add(normal);
            }
        }
        
        AddOrderedIndices(output.OutIndices, startVertex, resolution * 6);
        
        // The caps are appended after the side, so their vertices and indices follow the
        // 6·resolution side vertices.
        if (addCaps)
        {
            GenerateCircle(ref output, origin, -axis, radius, resolution, false);
            GenerateCircle(ref output, origin + axis * height, axis, radius, resolution, false);
        }
    }

    /// <summary>
    /// Appends a disc as a fan of resolution triangles around origin, in the plane perpendicular to
    /// axis, giving 3·resolution vertices. flip swaps the last two vertices of each triangle, which
    /// reverses its winding.
    /// </summary>
    public static void GenerateCircle(ref MeshOutput output, float3 origin, float3 axis, float radius, int resolution, bool flip)
    {
        var outPositions = output.OutPositions;
        var startVertex = outPositions.Count;
        
        outPositions.EnsureCapacity(startVertex + resolution * 3);
        
        GetRightUp(axis, out var right, out var up);
        var grid = 2 * MathF.PI / resolution;
        
        for (var i = 0; i < resolution; i++)
        {
            var angleMin = i * grid;
            var angleMax = (i + 1) * grid;
            
            var minPos = origin + right * MathF.Cos(angleMin) * radius + up * MathF.Sin(angleMin) * radius;
            var maxPos = origin + right * MathF.Cos(angleMax) * radius + up * MathF.Sin(angleMax) * radius;
            var center = origin;

            if (flip)
            {
                outPositions.Add(minPos);
                outPositions.Add(center);
                outPositions.Add(maxPos);
            }
            else
            {
                outPositions.Add(minPos);
                outPositions.Add(maxPos);
                outPositions.Add(center);
            }
        }

        if (output.OutUVs != null)
        {
            var outUVs = output.OutUVs;
            outUVs.EnsureCapacity(outUVs.Count + resolution * 3);

            // UVs map the disc into the unit square, centred at (0.5, 0.5) with radius 0.5, using
            // the same angles as the positions.
            var origin2D = new float2(0.5f, 0.5f);
            
            for (var i = 0; i < resolution; i++)
            {
                var angleMin = i * grid;
                var angleMax = (i + 1) * grid;
                
                var minUV = origin2D + new float2(MathF.Cos(angleMin), MathF.Sin(angleMin)) * 0.5f;
                var maxUV = origin2D + new float2(MathF.Cos(angleMax), MathF.Sin(angleMax)) * 0.5f;
                var center = origin2D;

                if (flip)
                {
                    outUVs.Add(minUV);
                    outUVs.Add(center);
                    outUVs.Add(maxUV);
                }
                else
                {
                    outUVs.Add(minUV);
                    outUVs.Add(maxUV);
                    outUVs.Add(center);
                }
            }
        }

        if (output.OutNormals != null)
        {
            var outNormals = output.OutNormals;
            outNormals.EnsureCapacity(outNormals.Count + resolution * 3);
            
            for (var i = 0; i < resolution; i++)
            {
                // Every vertex takes axis as given, without normalizing it here.
                outNormals.Add(axis);
                outNormals.Add(axis);
                outNormals.Add(axis);
            }
        }
        
        AddOrderedIndices(output.OutIndices, startVertex, resolution * 3);
    }

    /// <summary>
    /// Appends a cone side as resolution triangles, each joining a base segment to the apex at
    /// origin + axis·height, giving 3·resolution vertices. An optional base disc faces -axis.
    /// </summary>
    public static void GenerateCone(ref MeshOutput output, float3 origin, float3 axis, float radius, float height, int resolution, bool addCap = true)
    {
        var outPositions = output.OutPositions;
        var startVertex = outPositions.Count;
        
        outPositions.EnsureCapacity(startVertex + resolution * 6);
        
        GetRightUp(axis, out var right, out var up);

        var grid = 2 * MathF.PI / resolution;

        for (var x = 0; x < resolution; x++)
        {
            var angleMin = x * grid;
            var angleMax = (x + 1) * grid;
            
            var minPos = origin + right * MathF.Cos(angleMin) * radius + up * MathF.Sin(angleMin) * radius;
            var maxPos = origin + right * MathF.Cos(angleMax) * radius + up * MathF.Sin(angleMax) * radius;
            var top = origin + axis * height;

            outPositions.Add(minPos);
            outPositions.Add(maxPos);
            outPositions.Add(top);
        }

        if (output.OutUVs != null)
        {
            var outUVs = output.OutUVs;
            outUVs.EnsureCapacity(outUVs.Count + resolution * 6);
            
            var gridUV = 1f / resolution;
            
            for (var x = 0; x < resolution; x++)
            {
                var minU = x * gridUV;
                var maxU = (x + 1) * gridUV;
                
                var uvMin = new float2(minU, 0);
                var uvMax = new float2(maxU, 0);
                var uvTop = new float2(0.5f, 1);

                outUVs.Add(uvMin);
                outUVs.Add(uvMax);
                outUVs.Add(uvTop);
            }
        }

        if (output.OutNormals != null)
        {
            var outNormals = output.OutNormals;
            outNormals.EnsureCapacity(outNormals.Count + resolution * 6);

            for (var i = 0; i < resolution; i++)
            {
                var angle = i * grid;
                // Base vertices take the radial direction at the segment's starting angle, and the
                // apex takes axis.
                var normal = right * MathF.Cos(angle) + up * MathF.Sin(angle);

                outNormals.Add(normal);
                outNormals.Add(normal);
                outNormals.Add(axis);
            }
        }
        
        // Three indices per segment, one for each side vertex actually added.
        AddOrderedIndices(output.OutIndices, startVertex, resolution * 3);
        
        if (addCap)
        {
            GenerateCircle(ref output, origin, -axis, radius, resolution, false);
        }
    }
}
