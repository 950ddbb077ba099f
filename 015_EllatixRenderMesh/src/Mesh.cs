/*
 * Mesh storage that owns a set of vertex buffers, each a NativeStrideList kept under a
 * caller-chosen key, plus an optional index buffer. Mesh takes ownership of the lists it is given:
 * replacing, removing or releasing a buffer disposes the old one. Clear calls Clear on every list
 * but keeps the lists and their keys, while Release and Dispose dispose every list and drop them.
 * VertexCount is a plain settable value that the code never derives from the buffers, so callers
 * must keep it in step themselves.
 */
using System;
using System.Collections.Generic;
using Ellatix.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Ellatix.Render.Mesh;

public class Mesh<TKey> : IDisposable, IMeshStorage<TKey>
    where TKey : unmanaged
{
    public Dictionary<TKey, NativeStrideList> VertexBufferMap { get; protected set; } = new();
    public NativeStrideList? IndexBuffer { get; protected set; }
    public int VertexCount { get; set; }
    /// <summary>
    /// Null when no index buffer is set, which the nullable cast turns into 0.
    /// </summary>
    public int IndexCount => (int?)IndexBuffer?.Count ?? 0;

    public bool TryGetVertexList(TKey key, [MaybeNullWhen(false)] out NativeStrideList value) =>
        VertexBufferMap.TryGetValue(key, out value);

    public bool ContainsKey(TKey key) => VertexBufferMap.ContainsKey(key);

    public IEnumerable<TKey> GetVertexKeys() => VertexBufferMap.Keys;

    /// <summary>
    /// Disposes the previous index buffer before storing the new one, so the mesh owns exactly one
    /// index list at a time.
    /// </summary>
    public void SetIndexBuffer(NativeStrideList indexList)
    {
        IndexBuffer?.Dispose();
        IndexBuffer = indexList;
    }

    public void RemoveIndexBuffer()
    {
        IndexBuffer?.Dispose();
        IndexBuffer = null;
    }

    /// <summary>
    /// A missing key gives an empty span rather than an error. A key whose stride differs from the
    /// size of T still throws, from ToSpan.
    /// </summary>
    public Span<T> GetVertexSpan<T>(TKey key) where T : unmanaged
    {
        bool success = VertexBufferMap.TryGetValue(key, out var list);
        if (!success)
        {
            return [];
        }

        return list!.ToSpan<T>();
    }

    /// <summary>
    /// Unlike TryGetVertexList and GetVertexSpan, a missing key here throws.
    /// </summary>
    public NativeStrideList GetVertexList(TKey key)
    {
        bool success = VertexBufferMap.TryGetValue(key, out var value);
        if (!success)
        {
            throw new Exception($"Vertex list for key {key} not found");
        }

        return value!;
    }

    public bool RemoveVertexList(TKey key)
    {
        // The list is disposed before its entry is removed, so callers must not keep using a list
        // after removing it.
        if (VertexBufferMap.TryGetValue(key, out var list))
        {
            list.Dispose();
            VertexBufferMap.Remove(key);
            return true;
        }

        return false;
    }

    public void SetVertexList(TKey key, NativeStrideList vertexList)
    {
        // The reference check stops a list from being disposed when it is set again under its own
        // key, which would leave the map holding a disposed list.
        if (VertexBufferMap.TryGetValue(key, out var existing) && !ReferenceEquals(existing, vertexList))
        {
            existing.Dispose();
        }

        VertexBufferMap[key] = vertexList;
    }

    /// <summary>
    /// Keeps every key and list in place; only the mesh's VertexCount is reset directly, and each
    /// list's contents are emptied through its own Clear.
    /// </summary>
    public void Clear()
    {
        VertexCount = 0;
        IndexBuffer?.Clear();

        foreach (var entry in VertexBufferMap)
        {
            entry.Value.Clear();
        }
    }

    public void Release()
    {
        VertexCount = 0;
        IndexBuffer?.Dispose();
        IndexBuffer = null;

        foreach (var entry in VertexBufferMap)
        {
            entry.Value.Dispose();
        }

        VertexBufferMap.Clear();
    }

    public void Dispose()
    {
        Release();
    }
}
