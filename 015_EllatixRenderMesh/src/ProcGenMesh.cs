/*
 * Groups the output lists a procedural mesh generator writes into. Positions are required;
 * indices, normals and UVs are optional.
 */
using Ellatix.Collections;
using Ellatix.Numerics;

namespace Ellatix.Render.Mesh;

public readonly struct ProcGenMesh(
    NativeStrideList outPositions,
    NativeStrideList? outIndices = null,
    NativeStrideList? outNormals = null,
    NativeStrideList? outUVs = null)
{
    public readonly NativeStrideList OutPositions = outPositions;
    public readonly NativeStrideList? OutNormals = outNormals;
    public readonly NativeStrideList? OutUVs = outUVs;
    public readonly NativeStrideList? OutIndices = outIndices;

    /// <summary>
    /// The vertex count comes from the positions list only. Normals and UVs are not checked against
    /// it.
    /// </summary>
    public int VertexCount => (int)OutPositions.Count;
    public int IndexCount => (int?)OutIndices?.Count ?? 0;

    /// <summary>
    /// Both flags are false when there are no indices or when the index stride is neither ushort
    /// nor uint.
    /// </summary>
    public bool Indices16Bit => OutIndices?.Stride == ByteSize.Of<ushort>();
    public bool Indices32Bit => OutIndices?.Stride == ByteSize.Of<uint>();
}
