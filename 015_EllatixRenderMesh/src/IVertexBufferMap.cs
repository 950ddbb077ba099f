/*
 * Maps keys of a caller-chosen type to vertex lists, with lookup, replacement, removal, key
 * enumeration and a vertex count.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Ellatix.Collections;

namespace Ellatix.Render.Mesh;

public interface IVertexBufferMap<TKey>
{
    NativeStrideList GetVertexList(TKey key);
    void SetVertexList(TKey key, NativeStrideList vertexList);
    bool RemoveVertexList(TKey key);
    bool ContainsKey(TKey key);
    /// <summary>
    /// The out value may be null when this returns false, as the attribute declares.
    /// </summary>
    bool TryGetVertexList(TKey key, [MaybeNullWhen(false)] out NativeStrideList value);
    IEnumerable<TKey> GetVertexKeys();
    int VertexCount { get; }
}
