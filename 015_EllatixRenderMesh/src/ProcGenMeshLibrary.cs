/*
 * Builds procedural mesh geometry (triangles, quads, planes, cubes, spheres, tori, disks, cones,
 * cylinders) by appending vertex data to the stride lists held by a ProcGenMesh, then
 * post-processes that data (tangents, axis swizzles, translation, scaling, matrix transforms).
 * Every generator appends at the end of OutPositions and, when present, OutUVs, OutNormals and
 * OutIndices, so several shapes can be stacked into one mesh. The curved shapes and the plane
 * first call GenerateGridTopology to lay out a unit [0,1] grid, which also fixes their UVs. They
 * then rewrite those grid positions in place through a pointer taken at the old vertex count. When
 * OutIndices is null, each triangle gets three vertices of its own; otherwise vertices are shared
 * and indices are appended.
 */
namespace Ellatix.Render.Mesh;
using System;
using System.Runtime.CompilerServices;
using Ellatix.Collections;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;

public static class ProcGenMeshLibrary
{
    /// <summary>
    /// Shared, mutable reference axes read by GetRightUp and by the normal-only CalculateTangents;
    /// changing them changes the basis of every plane, disk, cone and cylinder generated
    /// afterwards.
    /// </summary>
    public static float3 GlobalRight = float3.UnitX;
    public static float3 GlobalUp = float3.UnitY;

    /// <summary>
    /// Grows the list by count elements and returns a typed pointer to the first new element; the
    /// stride check keeps T the same size as one list entry so pointer arithmetic lines up.
    /// </summary>
    public static unsafe T* AllocateAtEnd<T>(INativeList<T> list, int count) where T : unmanaged
    {
        if (list.Stride != ByteSize.Of<T>())
            throw new Exception($"Stride mismatch: {list.Stride} != {ByteSize.Of<T>()}");

        // The byte offset is measured before Count grows, so it lands exactly on the first
        // appended element; Ptr is read after growth so the address refers to the list's storage
        // as it stands once grown.
        var startOffset = ByteSize.Of(list);
        list.Count += count;

        return (T*)((byte*)list.Ptr + startOffset);
    }

    /// <summary>
    /// Same as the INativeList overload, for the untyped NativeStrideList that ProcGenMesh uses for
    /// all its channels.
    /// </summary>
    public static unsafe T* AllocateAtEnd<T>(NativeStrideList list, int count) where T : unmanaged
    {
        if (list.Stride != ByteSize.Of<T>())
            throw new Exception($"Stride mismatch: {list.Stride} != {ByteSize.Of<T>()}");

        var startOffset = ByteSize.Of(list);
        list.Count += count;

        return (T*)((byte*)list.Ptr + startOffset);
    }

    /// <summary>
    /// Reorders elements in fixed-size groups of offsets.Length: within each group, element j
    /// becomes the group's element offsets[j], e.g. offsets [0,2,1] turns (x,y,z) into (x,z,y). The
    /// results are written back through inList's pointer.
    /// </summary>
    public static unsafe void SwizzleVertices<T>(Span<T> inList, Span<T> outList, Span<int> offsets) where T : unmanaged
    {
        if (inList.Length != outList.Length)
            throw new Exception($"Length mismatch: {inList.Length} != {outList.Length}");

        // A stack buffer holds one whole group, so in-place swizzles read all old values before
        // any are overwritten.
        var entryCount = offsets.Length;
        var tmpBuffer = stackalloc T[entryCount];
        // Integer division: trailing elements that do not fill a complete group are left as they
        // were.
        var iterations = inList.Length / entryCount;
        var inPtr = inList.AsPointer();

        for (int i = 0; i < iterations; i++)
        {
            var entryStartIndex = i * entryCount;
            for (int j = 0; j < entryCount; j++)
                tmpBuffer[j] = inPtr[entryStartIndex + offsets[j]];

            for (int j = 0; j < entryCount; j++)
                inPtr[entryStartIndex + j] = tmpBuffer[j];
        }
    }

    /// <summary>
    /// Appends the indices start, start+1, …, start+count-1, i.e. an identity index run for
    /// vertices that were written one per triangle corner; a null list makes it a no-op so
    /// non-indexed meshes can call it unconditionally.
    /// </summary>
    public static unsafe void AddOrderedIndices(NativeStrideList indices, int start, int count)
    {
        if (indices == null)
            return;

        var startOffset = ByteSize.Of(indices);
        indices.Count += count;

        var idxPtr = indices.Ptr.Offset(startOffset);
        // Values are written as 16-bit or 32-bit indices depending on the list's stride; in the
        // 16-bit branch each value is cast to ushort, so it must stay below 65536.
        var sequence = (uint)start;

        if (indices.Stride == ByteSize.Of<ushort>())
        {
            var idxPtr0 = (ushort*)idxPtr;
            for (uint i = 0; i < count; i++)
                idxPtr0[i] = (ushort)(sequence + i);
        }
        else if (indices.Stride == ByteSize.Of<uint>())
        {
            var idxPtr1 = (uint*)idxPtr;
            for (uint i = 0; i < count; i++)
                idxPtr1[i] = (sequence + i);
        }
        else
        {
            throw new Exception($"Unsupported index stride: {indices.Stride}");
        }
    }

    /// <summary>
    /// Appends two triangles (six indices) per cell for a grid of (resolutionX+1) by
    /// (resolutionY+1) row-major vertices starting at vertex start. Unlike AddOrderedIndices there
    /// is no null check on indices.
    /// </summary>
    public static unsafe void AddGridIndices(NativeStrideList indices, int start, int resolutionX, int resolutionY, bool flip = false)
    {
        var startOffset = ByteSize.Of(indices);
        indices.Count += resolutionX * resolutionY * 6;
        var strideX = resolutionX + 1;
        var idxPtr = indices.Ptr.Offset(startOffset);

        // With flip false, nz=0 and nw=1, giving triangles (li, li+1, li+strideX+1) and (li,
        // li+strideX+1, li+strideX); with flip true the triangles become (li+1, li, li+strideX)
        // and (li+1, li+strideX, li+strideX+1), which splits the cell along the other diagonal.
        var nz = flip ? 1 : 0;
        var nw = 1 - nz;
        var sz = strideX + nz; var sz1 = strideX + nw;

        if (indices.Stride == ByteSize.Of<ushort>())
        {
            var idxPtr0 = (ushort*)idxPtr;

            int idx = 0;

            for (int y = 0; y < resolutionY; y++)
            {
                for (int x = 0; x < resolutionX; x++)
                {
                    // li is the cell's lower-left vertex; e.g. resolutionX=1, start=0 gives
                    // strideX=2 and the triangles (0,1,3) and (0,3,2).
                    int li = start + y * strideX + x;

                    idxPtr0[idx++] = (ushort)(li + nz); idxPtr0[idx++] = (ushort)(li + nw); idxPtr0[idx++] = (ushort)(li + sz1);
                    idxPtr0[idx++] = (ushort)(li + nz); idxPtr0[idx++] = (ushort)(li + sz1); idxPtr0[idx++] = (ushort)(li + sz);
                }
            }
        }
        else if (indices.Stride == ByteSize.Of<uint>())
        {
            var idxPtr1 = (uint*)idxPtr;

            int idx = 0;

            for (int y = 0; y < resolutionY; y++)
            {
                for (int x = 0; x < resolutionX; x++)
                {
                    int li = start + y * strideX + x;

                    idxPtr1[idx++] = (uint)(li + nz); idxPtr1[idx++] = (uint)(li + nw); idxPtr1[idx++] = (uint)(li + sz1);
                    idxPtr1[idx++] = (uint)(li + nz); idxPtr1[idx++] = (uint)(li + sz1); idxPtr1[idx++] = (uint)(li + sz);
                }
            }
        }
        else
        {
            throw new Exception($"Unsupported index stride: {indices.Stride}");
        }
    }

    /// <summary>
    /// Appends count copies of one value, used for flat normals and constant UVs.
    /// </summary>
    private static unsafe void AppendFlatValue<T>(NativeStrideList list, T value, int count) where T : unmanaged
    {
        var valuePtr = AllocateAtEnd<T>(list, count);
        for (int i = 0; i < count; i++)
            valuePtr[i] = value;
    }

    // NOTE: Vertex attributes will be skewed
    public static unsafe void AddTriangle<T>(NativeStrideList positions, T p0, T p1, T p2) where T : unmanaged
    {
        var posPtr = AllocateAtEnd<T>(positions, 3);

        posPtr[0] = p0;
        posPtr[1] = p1;
        posPtr[2] = p2;
    }

    /// <summary>
    /// Non-indexed quad: six vertices forming triangles (p0,p1,p2) and (p0,p2,p3).
    /// </summary>
    public static unsafe void AddQuad<T>(NativeStrideList positions, T p0, T p1, T p2, T p3) where T : unmanaged
    {
        var posPtr = AllocateAtEnd<T>(positions, +6);

        posPtr[0] = p0;
        posPtr[1] = p1;
        posPtr[2] = p2;

        posPtr[3] = p0;
        posPtr[4] = p2;
        posPtr[5] = p3;
    }

    /// <summary>
    /// Indexed quad: four shared vertices plus six indices, producing the same two triangles as the
    /// non-indexed overload.
    /// </summary>
    public static unsafe void AddQuad<T>(NativeStrideList positions, NativeStrideList indices, T p0, T p1, T p2, T p3) where T : unmanaged
    {
        // Captured before the append so the indices point at the four vertices about to be
        // written.
        var startVertexIndex = positions.Count;

        var posPtr = AllocateAtEnd<T>(positions, 4);

        posPtr[0] = p0;
        posPtr[1] = p1;
        // p3 and p2 are stored swapped to match AddGridIndices' row-major 2×2 layout: slots
        // (0,1,2,3) hold (p0,p1,p3,p2), so grid triangles (0,1,3) and (0,3,2) become (p0,p1,p2)
        // and (p0,p2,p3).
        posPtr[2] = p3;
        posPtr[3] = p2;

        AddGridIndices(indices, (int)startVertexIndex, resolutionX: 1, resolutionY: 1, flip: false);
    }

    /// <summary>
    /// Appends one flat triangle to every channel the mesh has: three positions, zero UVs, and the
    /// same face normal on all three corners, plus an ordered index run when indices exist.
    /// </summary>
    public static unsafe void AddTriangle(in ProcGenMesh output, float3 p0, float3 p1, float3 p2)
    {
        // Read before the positions are appended so the index run starts at the new triangle's
        // first vertex.
        var start = output.VertexCount;

        AddTriangle(output.OutPositions, p0, p1, p2);

        if (output.OutUVs != null)
            AppendFlatValue(output.OutUVs, float2.Zero, 3);

        if (output.OutNormals != null)
        {
            // Face normal from the winding p0→p1→p2; a degenerate triangle gives a zero cross
            // product before normalising.
            var normal = float3.Normalize(float3.Cross(p1 - p0, p2 - p0));
            AppendFlatValue(output.OutNormals, normal, count: 3);
        }

        AddOrderedIndices(output.OutIndices!, start, 3);
    }

    /// <summary>
    /// Picks the indexed or non-indexed quad path depending on OutIndices, and appends UVs and
    /// normals whose counts match the positions written (4 or 6).
    /// </summary>
    public static unsafe void AddQuad(in ProcGenMesh output, float3 p0, float3 p1, float3 p2, float3 p3)
    {
        if (output.OutIndices != null)
        {
            AddQuad(output.OutPositions, output.OutIndices, p0, p1, p2, p3);

            // Four UVs, one per stored slot in the order (p0,p1,p3,p2).
            if (output.OutUVs != null)
                output.OutUVs.AddRange<float2>([
                    float2.Zero with { },
                    new float2(0, 1),
                    new float2(1, 0),
                    new float2(1, 1),
                ]);
        }
        else
        {
            AddQuad(output.OutPositions, p0, p1, p2, p3);

            // Six UVs, one per corner of the triangles (p0,p1,p2) and (p0,p2,p3).
            if (output.OutUVs != null)
                output.OutUVs.AddRange<float2>([
                    float2.Zero with { },
                    new float2(0, 1),
                    new float2(1, 1),

                    float2.Zero with { },
                    new float2(1, 1),
                    new float2(1, 0),
                ]);
        }

        // One flat normal from the first three corners is used for the whole quad, so a non-planar
        // quad gets the first triangle's normal everywhere.
        if (output.OutNormals != null)
        {
            var normal = float3.Normalize(float3.Cross(p1 - p0, p2 - p0));
            AppendFlatValue(output.OutNormals, normal, count: output.OutIndices != null ? 4 : 6);
        }
    }

    /// <summary>
    /// Computes per-vertex tangents for an indexed mesh from positions, UVs and normals. For each
    /// triangle it accumulates UV-space direction vectors onto its three vertices, then
    /// orthogonalises against the normal and stores handedness in w. The result is appended to
    /// outTangents, one float4 per position.
    /// </summary>
    public static unsafe void CalculateTangents(NativeStrideList outTangents, Span<float3> positions, Span<int> indices, Span<float3> normals, Span<float2> uvs)
    {
        var vertexCount = positions.Length;

        var outData = AllocateAtEnd<float4>(outTangents, vertexCount);

        // Per-vertex accumulators: tan1 collects the direction of increasing U, tan2 the direction
        // of increasing V, summed over every triangle that uses the vertex.
        using var tan1 = new NativeList<float3>(0); tan1.Count = vertexCount;
        using var tan2 = new NativeList<float3>(0); tan2.Count = vertexCount;

        var triangleCount = indices.Length;
        // Steps three indices at a time; the loop variable counts indices, not triangles.
        for (int triangle = 0; triangle < triangleCount; triangle += 3)
        {
            var index0 = indices[triangle + 0];
            var index1 = indices[triangle + 1];
            var index2 = indices[triangle + 2];

            var vertex0 = positions[index0]; var uv0 = uvs[index0];
            var vertex1 = positions[index1]; var uv1 = uvs[index1];
            var vertex2 = positions[index2]; var uv2 = uvs[index2];

            var edge1X = vertex1.X - vertex0.X;
            var edge2X = vertex2.X - vertex0.X;
            var edge1Y = vertex1.Y - vertex0.Y;
            var edge2Y = vertex2.Y - vertex0.Y;
            var edge1Z = vertex1.Z - vertex0.Z;
            var edge2Z = vertex2.Z - vertex0.Z;

            var dUVx1 = uv1.X - uv0.X;
            var dUVx2 = uv2.X - uv0.X;
            var dUVy1 = uv1.Y - uv0.Y;
            var dUVy2 = uv2.Y - uv0.Y;

            // r is the determinant of the 2×2 UV edge matrix; sdir and tdir solve edge = dU·S +
            // dV·T for the S and T directions.
            var r = dUVx1 * dUVy2 - dUVx2 * dUVy1;
            // A triangle with collinear or repeated UVs has r of 0; its factor becomes 0, so it
            // adds nothing instead of producing infinities.
            var tan00 = r == 0 ? 0 : 1 / r;

            var sdirX = (dUVy2 * edge1X - dUVy1 * edge2X) * tan00;
            var sdirY = (dUVy2 * edge1Y - dUVy1 * edge2Y) * tan00;
            var sdirZ = (dUVy2 * edge1Z - dUVy1 * edge2Z) * tan00;

            var tdirX = (dUVx1 * edge2X - dUVx2 * edge1X) * tan00;
            var tdirY = (dUVx1 * edge2Y - dUVx2 * edge1Y) * tan00;
            var tdirZ = (dUVx1 * edge2Z - dUVx2 * edge1Z) * tan00;

            tan1[index0] += new float3(sdirX, sdirY, sdirZ);
            tan1[index1] += new float3(sdirX, sdirY, sdirZ);
            tan1[index2] += new float3(sdirX, sdirY, sdirZ);

            tan2[index0] += new float3(tdirX, tdirY, tdirZ);
            tan2[index1] += new float3(tdirX, tdirY, tdirZ);
            tan2[index2] += new float3(tdirX, tdirY, tdirZ);
        }

        for (int i = 0; i < vertexCount; i++)
        {
            var n = normals[i];
            var t = tan1[i];

            // Removes the component of the accumulated tangent along the normal, then normalises,
            // so the tangent lies in the surface plane.
            var tangent = t - n * float3.Dot(n, t);
            tangent = float3.Normalize(tangent);

            // Handedness
            var w = float3.Dot(float3.Cross(n, t), tan2[i]) < 0.0 ? -1.0f : 1.0f;

            outData[i] = new float4(tangent, w);
        }
    }

    /// <summary>
    /// Tangents from normals alone: tangent = normalize(cross(n, cross(n, GlobalUp))). For example
    /// n=(0,0,1) gives cross(n, up)=(-1,0,0) and tangent (0,-1,0), with w fixed at 1.
    /// </summary>
    public static unsafe void CalculateTangents(NativeStrideList outTangents, Span<float3> normals)
    {
        var vertexCount = normals.Length;
        var outData = AllocateAtEnd<float4>(outTangents, vertexCount);

        for (int i = 0; i < vertexCount; i++)
        {
            var normal = normals[i];

            // For a normal along +GlobalUp or -GlobalUp the cross product below would be a zero
            // vector, so a fixed X tangent is used instead.
            if (MathF.Abs(normal.Y) >= 1.0f)
            {
                outData[i] = new float4(1.0f, 0.0f, 0.0f, 1.0f);
                continue;
            }

            var bitangent = float3.Cross(normal, GlobalUp);
            outData[i] = new float4(float3.Normalize(float3.Cross(normal, bitangent)), 1.0f);
        }
    }

    /// <summary>
    /// Dispatches to the UV-based tangent calculation when indices, UVs and normals are all
    /// present, otherwise to the normal-only version. It throws when there are no normals.
    /// </summary>
    public static void CalculateTangents(in ProcGenMesh mesh, NativeStrideList outTangents)
    {
        var inMesh = mesh;
        if (inMesh.OutIndices != null && inMesh.OutUVs != null && inMesh.OutNormals != null)
        {
            CalculateTangents(outTangents,
                mesh.OutPositions.ToSpan<float3>(),
                mesh.OutIndices.ToSpan<int>(),
                mesh.OutNormals.ToSpan<float3>(),
                mesh.OutUVs.ToSpan<float2>());
            return;
        }
        else if (inMesh.OutNormals != null)
        {
            CalculateTangents(outTangents, mesh.OutNormals.ToSpan<float3>());
            return;
        }

        throw new Exception("Insufficient data to calculate tangents");
    }

    /// <summary>
    /// Permutes the x, y, z components of every position and, when present, every normal. The
    /// channels are viewed as flat float spans, so offsets index within each 3-float vertex; e.g.
    /// [0,2,1] swaps Y and Z.
    /// </summary>
    public static unsafe void SwizzleWorldCoords(in ProcGenMesh mesh, Span<int> offsets)
    {
        if (offsets.Length != 3)
            throw new Exception("Insufficient data to calculate world coords");

        {
            var posBuffer = mesh.OutPositions.AsSpan<float>();
            SwizzleVertices(posBuffer, posBuffer, offsets);
        }

        if (mesh.OutNormals != null)
        {
            var nrmBuffer = mesh.OutNormals.AsSpan<float>();
            SwizzleVertices(nrmBuffer, nrmBuffer, offsets);
        }
    }

    /// <summary>
    /// Translates positions only; normals are directions and are left unchanged.
    /// </summary>
    public static unsafe void OffsetWorldCoords(in ProcGenMesh mesh, float3 translation)
    {
        var vertBuffer = mesh.OutPositions.ToSpan<float3>();
        {
            var vertexCount = vertBuffer.Length;
            var ptr = vertBuffer.AsPointer();
            for (int i = 0; i < vertexCount; i++)
                *(ptr + i) += translation;
        }
    }

    /// <summary>
    /// Multiplies positions and, when present, normals component-wise by the same scale vector.
    /// </summary>
    public static unsafe void ScaleWorldCoords(in ProcGenMesh mesh, float3 scale)
    {
        {
            var vertBuffer = mesh.OutPositions.ToSpan<float3>();
            var vertexCount = vertBuffer.Length;
            var ptr = vertBuffer.AsPointer();
            for (int i = 0; i < vertexCount; i++)
                *(ptr + i) *= scale;
        }

        if (mesh.OutNormals != null)
        {
            var vertBuffer = mesh.OutNormals.ToSpan<float3>();
            var vertexCount = vertBuffer.Length;
            var ptr = vertBuffer.AsPointer();
            for (int i = 0; i < vertexCount; i++)
                *(ptr + i) *= scale;
        }
    }

    /// <summary>
    /// Positions go through float3.Transform and normals through float3.TransformNormal with the
    /// same matrix.
    /// </summary>
    public static unsafe void TransformWorldCoords(in ProcGenMesh mesh, float4x4 matrix)
    {
        {
            var vertBuffer = mesh.OutPositions.ToSpan<float3>();
            var vertexCount = vertBuffer.Length;
            var ptr = vertBuffer.AsPointer();
            for (int i = 0; i < vertexCount; i++)
                *(ptr + i) = float3.Transform(*(ptr + i), matrix);
        }

        if (mesh.OutNormals != null)
        {
            var vertBuffer = mesh.OutNormals.ToSpan<float3>();
            var vertexCount = vertBuffer.Length;
            var ptr = vertBuffer.AsPointer();
            for (int i = 0; i < vertexCount; i++)
                *(ptr + i) = float3.TransformNormal(*(ptr + i), matrix);
        }
    }

    /// <summary>
    /// Builds a right/up basis perpendicular to normal. Example: normal=(0,0,1) gives
    /// right=normalize(cross(n, GlobalUp))=(-1,0,0) and up=normalize(cross(right, n))=(0,1,0).
    /// </summary>
    private static void GetRightUp(float3 normal, out float3 right, out float3 up)
    {
        right = float3.Normalize(float3.Cross(normal, GlobalUp));
        var dot = float3.Dot(normal, GlobalUp);
        // Near-parallel to GlobalUp the cross product degenerates, so right falls back to
        // GlobalRight, signed by whether normal points along or against GlobalUp.
        if (MathF.Abs(dot) > 0.9999f)
            right = GlobalRight * MathF.Sign(dot);

        up = float3.Normalize(float3.Cross(right, normal));
    }

    /// <summary>
    /// Generates a size×size grid centred on origin spanning right and up, with resolution cells
    /// per side.
    /// </summary>
    public static void GeneratePlane(in ProcGenMesh output, float3 origin, float3 right, float3 up, float size, int resolution)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        // The grid is laid out in unit coordinates [0,1]² at z=0; UVs are copied from it here,
        // before the positions below are remapped, so they stay in [0,1].
        GenerateGridTopology(output, resolution, resolution);

        var vertBuffer = posList.Ptr.Cast<float3>().Offset(vertexStart);
        var vertCount = posList.Count - vertexStart;

        // Moves origin to the grid's corner so unit coordinate (0.5,0.5) maps back onto the given
        // centre.
        origin = origin - (right * size / 2.0f) - (up * size / 2.0f);

        for (int i = 0; i < (int)vertCount; i++)
        {
            var vert = vertBuffer[i];
            vertBuffer[i] = origin + right * vert.X * size + up * vert.Y * size;
        }

        if (output.OutNormals != null)
        {
            // cross(up, right) is the facing side; with the basis from GetRightUp for normal
            // (0,0,1), right=(-1,0,0) and up=(0,1,0) give (0,0,1), matching the requested normal.
            var normal = float3.Normalize(float3.Cross(up, right));
            AppendFlatValue(output.OutNormals, normal, (int)vertCount);
        }
    }

    /// <summary>
    /// Derives right and up from the desired normal via GetRightUp, so the plane faces that normal.
    /// </summary>
    public static void GeneratePlane(in ProcGenMesh output, float3 origin, float3 normal, float size, int resolution)
    {
        GetRightUp(normal, out var right, out var up);
        GeneratePlane(output, origin, right, up, size, resolution);
    }

    /// <summary>
    /// Six planes, each pushed out half a size along its outward normal; every face has its own
    /// vertices, so the cube has hard edges with flat normals.
    /// </summary>
    public static void GenerateCube(in ProcGenMesh output, float3 origin, float size, int resolution)
    {
        GeneratePlane(output, origin + new float3(0, 0, +size / 2), float3.UnitZ, size, resolution);
        GeneratePlane(output, origin + new float3(0, 0, -size / 2), -float3.UnitZ, size, resolution);

        GeneratePlane(output, origin + new float3(+size / 2, 0, 0), float3.UnitX, size, resolution);
        GeneratePlane(output, origin + new float3(-size / 2, 0, 0), -float3.UnitX, size, resolution);

        GeneratePlane(output, origin + new float3(0, +size / 2, 0), float3.UnitY, size, resolution);
        GeneratePlane(output, origin + new float3(0, -size / 2, 0), -float3.UnitY, size, resolution);
    }

    /// <summary>
    /// Maps a unit vector to (asin(Y), atan2(X, Z)); Y must lie in [-1, 1] for Asin to return a
    /// number.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    // https://en.wikipedia.org/wiki/Spherical_coordinate_system
    private static float2 CartesianToSphere(in float3 cartesian)
    {
        var theta = MathF.Asin(cartesian.Y); // [-Pi/2, Pi/2]
        var phi = MathF.Atan2(cartesian.X, cartesian.Z); // [-Pi, Pi]

        return new float2(theta, phi);
    }

    /// <summary>
    /// Maps the first angle around the XZ circle and the second to height: y=sin(longitude), with
    /// the XZ radius scaled by cos(longitude). Example: (latitude=π, longitude=0) gives (-1,0,0),
    /// and longitude=-π/2 gives (0,-1,0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    // https://stackoverflow.com/questions/7199263/how-to-evenly-generate-a-sphere-mesh
    private static float3 SphereToCartesian(in float latitude, in float longitude)
    {
        var xz = float.Cos(longitude);
        var x = xz * float.Cos(latitude);
        var y = float.Sin(longitude);
        var z = xz * float.Sin(latitude);

        return new float3(x, y, z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    // https://en.wikipedia.org/wiki/Torus
    private static float3 ToroidialToCartesian(in float latitude, in float longitude, float radiusA = 1, float radiusB = 0.5f)
    {
        // Azimuth lat - [0, 2 * Pi], Elevation lng - [0, 2 * Pi]

        var elevationXZ = radiusA + radiusB * MathF.Cos(latitude);
        // The first angle (latitude) runs around the tube of radius radiusB, and the second
        // (longitude) runs around the ring of radius radiusA in the XZ plane.
        var x = elevationXZ * MathF.Cos(longitude);
        var y = radiusB * MathF.Sin(latitude);
        var z = elevationXZ * MathF.Sin(longitude);

        return new float3(x, y, z);
    }

    /// <summary>
    /// Appends a unit-square grid in [0,1]² at z=0 with its UVs (equal to each vertex's XY), plus
    /// indices when OutIndices exists. The callers then remap these positions into their final
    /// shapes.
    /// </summary>
    public static unsafe void GenerateGridTopology(in ProcGenMesh output, int resolutionX, int resolutionY)
    {
        // Taken before positions are appended so grid indices reference the new vertices.
        var startIndex = output.VertexCount;

        // Non-indexed path: each cell gets six vertices of its own, e.g. resolutionX=2,
        // resolutionY=1 yields 12 vertices.
        if (output.OutIndices == null)
        {
            var strideX = 1.0f / resolutionX;
            var strideY = 1.0f / resolutionY;

            var pointCount = resolutionX * resolutionY * 6;

            var posPtr = AllocateAtEnd<float3>(output.OutPositions, pointCount);

            var posIndex = 0;
            for (int y = 0; y < resolutionY; y++)
            {
                for (int x = 0; x < resolutionX; x++)
                {
                    var xLo = x * strideX;
                    var yLo = y * strideY;

                    var xHi = (x + 1) * strideX;
                    var yHi = (y + 1) * strideY;

                    // Corner order: v00 bottom-left, v01 bottom-right, v10 top-right, v11
                    // top-left; the triangles are (v00,v01,v10) and (v00,v10,v11), matching
                    // AddGridIndices' unflipped winding.
                    float3 v00 = new(xLo, yLo, 0);
                    float3 v01 = new(xHi, yLo, 0);
                    float3 v10 = new(xHi, yHi, 0);
                    float3 v11 = new(xLo, yHi, 0);

                    posPtr[posIndex++] = v00;
                    posPtr[posIndex++] = v01;
                    posPtr[posIndex++] = v10;

                    posPtr[posIndex++] = v00;
                    posPtr[posIndex++] = v10;
                    posPtr[posIndex++] = v11;
                }
            }

            if (output.OutUVs != null)
            {
                var uvPtr = AllocateAtEnd<float2>(output.OutUVs, pointCount);
                posIndex = 0;
                for (int i = 0; i < pointCount; i++)
                    uvPtr[posIndex++] = posPtr[i].XY;
            }
        }
        else
        {
            var strideX = 1.0f / resolutionX;
            var strideY = 1.0f / resolutionY;

            // Indexed path: one vertex per grid point, row-major, e.g. resolutionX=2,
            // resolutionY=1 gives 6 vertices and 12 indices.
            var pointCount = (resolutionX + 1) * (resolutionY + 1);
            var posPtr = AllocateAtEnd<float3>(output.OutPositions, pointCount);

            var posIndex = 0;
            for (int y = 0; y <= resolutionY; y++)
            {
                for (int x = 0; x <= resolutionX; x++)
                {
                    var xLo = x * strideX;
                    var yLo = y * strideY;
                    posPtr[posIndex++] = new float3(xLo, yLo, 0);
                }
            }

            if (output.OutUVs != null)
            {
                var uvPtr = AllocateAtEnd<float2>(output.OutUVs, pointCount);
                posIndex = 0;
                for (int i = 0; i < pointCount; i++)
                    uvPtr[posIndex++] = posPtr[i].XY;
            }

            AddGridIndices(output.OutIndices, startIndex, resolutionX, resolutionY);
        }
    }

    /// <summary>
    /// Maps the unit grid onto a sphere: grid X spans 0..2π around the axis, grid Y spans -π/2..π/2
    /// from bottom pole to top. Normals point radially outward.
    /// </summary>
    public static unsafe void GenerateSphere(in ProcGenMesh output, float3 origin, float radius, int resolutionA, int resolutionB)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        // uvMax holds the span, not the upper bound: angle = grid * uvMax + uvMin, so grid Y
        // 0→-π/2 and 1→-π/2+π=π/2.
        var uvMin = new float2(0, -MathF.PI / 2);
        var uvMax = new float2(2 * MathF.PI, +MathF.PI);

        GenerateGridTopology(output, resolutionA, resolutionB);

        var vertBuffer = posList.Ptr.Cast<float3>().Offset(vertexStart);
        var vertCount = posList.Count - vertexStart;

        for (int i = 0; i < (int)vertCount; i++)
        {
            var vert = vertBuffer[i];
            // Example: grid (0.5, 0.5) gives lat=π, lng=0, i.e. the point (-1,0,0)·radius from
            // origin.
            var lat = vert.X * uvMax.X + uvMin.X;
            var lng = vert.Y * uvMax.Y + uvMin.Y;
            vertBuffer[i] = SphereToCartesian(lat, lng) * radius + origin;
        }

        if (output.OutNormals != null)
        {
            var nrmPtr = AllocateAtEnd<float3>(output.OutNormals, (int)vertCount);

            var posIndex = 0;
            for (int i = 0; i < (int)vertCount; i++)
            {
                // On a sphere the outward normal is the normalised offset from the centre.
                var n = vertBuffer[i] - origin;
                var n_n = float3.Normalize(n);
                nrmPtr[posIndex++] = n_n;
            }
        }
    }

    /// <summary>
    /// Uses half as many rings as segments around, since the sphere spans π vertically but 2π
    /// around.
    /// </summary>
    public static void GenerateSphere(in ProcGenMesh output, float3 origin, float radius, int resolution)
    {
        GenerateSphere(output, origin, radius, resolution, resolution / 2);
    }

    /// <summary>
    /// Maps the unit grid onto a torus: grid X goes around the tube (0..2π) and grid Y around the
    /// ring (0..-2π). Normals point away from the ring's centre circle.
    /// </summary>
    public static unsafe void GenerateTorus(in ProcGenMesh output, float3 origin, float radiusA, float radiusB, int resolutionA, int resolutionB)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        var uvMin = new float2(0, 0);
        // The negative Y span makes the ring angle run backwards as grid Y increases.
        var uvMax = new float2(2 * +MathF.PI, 2 * -MathF.PI);

        GenerateGridTopology(output, resolutionA, resolutionB);

        var vertBuffer = posList.Ptr.Cast<float3>().Offset(vertexStart);
        var vertCount = posList.Count - vertexStart;

        for (int i = 0; i < (int)vertCount; i++)
        {
            var vert = vertBuffer[i];
            var lat = vert.X * uvMax.X + uvMin.X;
            var lng = vert.Y * uvMax.Y + uvMin.Y;
            vertBuffer[i] = ToroidialToCartesian(lat, lng, radiusA, radiusB) + origin;
        }

        if (output.OutNormals != null)
        {
            var nrmPtr = AllocateAtEnd<float3>(output.OutNormals, (int)vertCount);

            var posIndex = 0;
            for (int i = 0; i < (int)vertCount; i++)
            {
                var p = vertBuffer[i];
                var d = p - origin;
                // Subtracts the nearest point on the centre circle of radius radiusA. Example:
                // A=1, B=0.5, d=(1.5,0,0) gives n=(0.5,0,0), normalised to (1,0,0).
                var n = d - float3.Normalize(new float3(d.X, 0, d.Z)) * radiusA;
                var n_n = float3.Normalize(n);
                nrmPtr[posIndex++] = n_n;
            }
        }
    }

    /// <summary>
    /// Appends a triangle fan with resolution slices around origin in the plane perpendicular to
    /// axis. Each slice has three vertices of its own: current rim point, next rim point, centre.
    /// An ordered index run is added when indices exist.
    /// </summary>
    public static unsafe void GenerateDisk(in ProcGenMesh output, float3 origin, float3 axis, float radius, int resolution, bool flip = false)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        GetRightUp(axis, out var right, out var up);

        var stride = 2 * MathF.PI / resolution;

        var posPtr = AllocateAtEnd<float3>(posList, resolution * 3);

        int posIndex = 0;
        for (int i = 0; i < resolution; i++)
        {
            var curAngle = i * stride;
            var nxtAngle = (i + 1) * stride;

            var point1 = origin + right * MathF.Cos(curAngle) * radius + up * MathF.Sin(curAngle) * radius;
            var point2 = origin + right * MathF.Cos(nxtAngle) * radius + up * MathF.Sin(nxtAngle) * radius;
            var point3 = origin;

            // flip swaps the last two vertices, reversing the winding so the disk faces the other
            // way.
            if (flip)
            {
                posPtr[posIndex++] = point1;
                posPtr[posIndex++] = point3;
                posPtr[posIndex++] = point2;
            }
            else
            {
                posPtr[posIndex++] = point1;
                posPtr[posIndex++] = point2;
                posPtr[posIndex++] = point3;
            }
        }

        if (output.OutUVs != null)
        {
            var uvList = output.OutUVs;
            uvList.EnsureCapacity(uvList.Count + resolution * 3);
            var uvPtr = AllocateAtEnd<float2>(uvList, resolution * 3);
            posIndex = 0;

            var uvOrigin = new float2(0.5f, 0.5f);
            for (int i = 0; i < resolution; i++)
            {
                var curAngle = i * stride;
                var nxtAngle = (i + 1) * stride;

                uvPtr[posIndex++] = uvOrigin + new float2(MathF.Cos(curAngle), MathF.Sin(curAngle)) * 0.5f;
                // posIndex already advanced past the rim UV, so +0/+1 pick the two remaining slots
                // in the same order the positions used for this flip setting.
                uvPtr[posIndex + (flip ? 1 : 0)] = uvOrigin + new float2(MathF.Cos(nxtAngle), MathF.Sin(nxtAngle)) * 0.5f;
                uvPtr[posIndex + (flip ? 0 : 1)] = uvOrigin;
                posIndex += 2;
            }
        }

        // axis is written as the normal for every vertex; an axis that is not unit length stays
        // unnormalised.
        if (output.OutNormals != null)
            AppendFlatValue(output.OutNormals, axis, count: resolution * 3);

        AddOrderedIndices(output.OutIndices, (int)vertexStart, resolution * 3);
    }

    /// <summary>
    /// Appends the cone's side as resolution triangles from the rim at origin to the apex at
    /// origin+axis*height, optionally closing the base with a disk facing -axis.
    /// </summary>
    public static unsafe void GenerateCone(in ProcGenMesh output, float3 origin, float3 axis, float radius, float height, int resolution, bool addCap = true)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        var posPtr = AllocateAtEnd<float3>(posList, resolution * 3);

        var posIndex = 0;
        GetRightUp(axis, out var right, out var up);

        var stride = 2 * MathF.PI / resolution;
        for (int i = 0; i < resolution; i++)
        {
            var curAngle = i * stride;
            var nxtAngle = (i + 1) * stride;

            var point1 = origin + right * MathF.Cos(curAngle) * radius + up * MathF.Sin(curAngle) * radius;
            var point2 = origin + right * MathF.Cos(nxtAngle) * radius + up * MathF.Sin(nxtAngle) * radius;
            var point3 = origin + (axis * height);

            posPtr[posIndex++] = point1;
            posPtr[posIndex++] = point2;
            posPtr[posIndex++] = point3;
        }

        if (output.OutUVs != null)
        {
            var uvList = output.OutUVs;

            var uvPtr = AllocateAtEnd<float2>(uvList, resolution * 3);

            posIndex = 0;

            var strideNrm = 1.0f / resolution;
            for (int i = 0; i < resolution; i++)
            {
                var curX = i * strideNrm;
                var nxtX = (i + 1) * strideNrm;

                uvPtr[posIndex++] = new float2(curX, 0);
                uvPtr[posIndex++] = new float2(nxtX, 0);
                uvPtr[posIndex++] = new float2(0.5f, 1);
            }
        }

        if (output.OutNormals != null)
        {
            var normList = output.OutNormals;
            var nrmPtr = AllocateAtEnd<float3>(normList, resolution * 3);

            posIndex = 0;
            // Slant normal in (radial, axial) form: weights height/len radially and radius/len
            // along the axis; e.g. radius=1, height=1 gives 0.707 for both.
            var normal = float2.Normalize(new float2(radius, height));

            var tmpY = normal.Y;
            var tmpP = axis * normal.X;

            // Each slice reuses the previous slice's next-rim normal as its current one, so shared
            // rim directions match exactly between neighbouring slices.
            var curNrm = (right * MathF.Cos(0) + up * MathF.Sin(0)) * tmpY + tmpP;
            for (int i = 1; i <= resolution; i++)
            {
                var curAngle = i * stride;
                var nxtNrm = (right * MathF.Cos(curAngle) + up * MathF.Sin(curAngle)) * tmpY + tmpP;

                nrmPtr[posIndex++] = curNrm;
                nrmPtr[posIndex++] = nxtNrm;
                // The apex gets the average of the slice's two rim normals, so its normal is not
                // renormalised.
                nrmPtr[posIndex++] = (curNrm + nxtNrm) * 0.5f;

                curNrm = nxtNrm;
            }
        }

        // AddOrderedIndices returns early on a null list, so this also works for non-indexed
        // meshes.
        AddOrderedIndices(output.OutIndices!, (int)vertexStart, resolution * 3);

        if (addCap)
            GenerateDisk(output, origin, -axis, radius, resolution);
    }

    /// <summary>
    /// Wraps a resolution×2 grid around axis: grid X becomes the angle 0..2π and grid Y the height
    /// 0..height, giving three rings at 0, height/2 and height. Caps are optional disks at both
    /// ends.
    /// </summary>
    public static unsafe void GenerateCylinder(in ProcGenMesh output, float3 origin, float3 axis, float radius, float height, int resolution, bool addCaps = true)
    {
        var posList = output.OutPositions;
        var vertexStart = posList.Count;

        // The grid and its UVs are generated before the basis is chosen; the positions are then
        // overwritten in place below.
        GenerateGridTopology(output, resolution, 2);

        GetRightUp(axis, out var right, out var up);

        var vertBuffer = posList.Ptr.Cast<float3>().Offset(vertexStart);
        var vertCount = posList.Count - vertexStart;

        if (output.OutNormals != null)
        {
            var normList = output.OutNormals;
            var nrmPtr = AllocateAtEnd<float3>(normList, (int)vertCount);

            for (int i = 0; i < (int)vertCount; i++)
            {
                var vert = vertBuffer[i];
                // Grid X maps to angle and grid Y to distance along the axis; the radial unit
                // direction doubles as the vertex normal.
                var lat = vert.X * 2 * MathF.PI;
                var lng = vert.Y * height;
                var nrm = right * MathF.Cos(lat) + up * MathF.Sin(lat);
                nrmPtr[i] = nrm;
                vertBuffer[i] = origin + nrm * radius + axis * lng;
            }
        }
        else
        {
            for (int i = 0; i < (int)vertCount; i++)
            {
                var vert = vertBuffer[i];
                var lat = vert.X * 2 * MathF.PI;
                var lng = vert.Y * height;
                vertBuffer[i] = origin + right * MathF.Cos(lat) * radius + up * MathF.Sin(lat) * radius + axis * lng;
            }
        }

        if (addCaps)
        {
            // Bottom cap faces -axis at origin, top cap faces +axis at the far end, so both face
            // outward.
            GenerateDisk(output, origin, -axis, radius, resolution);
            GenerateDisk(output, origin + axis * height, axis, radius, resolution);
        }
    }
}
