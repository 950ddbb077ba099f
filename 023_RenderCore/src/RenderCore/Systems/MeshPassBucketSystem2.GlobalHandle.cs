namespace RenderCore.Systems;

/// <summary>
/// A handle to a globally registered mesh bucket that can be sent to multiple passes.
/// </summary>
public struct GlobalMeshBucketHandle {
    public const int MaxPassCount = 16;

    /// <summary>
    /// Bit n set means BucketIds[n] holds a valid bucket id for pass n.
    /// </summary>
    public uint PassMask;  // 16 bits, one per pass

    /// <summary>
    /// Fixed inline array keeps the handle a plain value type with one slot per pass.
    /// </summary>
    internal unsafe fixed int BucketIds[MaxPassCount];
    internal IMeshDrawStorage SourceMesh;
    internal MeshPassRenderer SourceRenderer;
}
