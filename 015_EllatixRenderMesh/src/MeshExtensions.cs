/*
 * Extension methods that build, fill and read mesh buffers through the vertex-buffer-map and
 * index-buffer-storage interfaces. The Ensure methods make sure a buffer with the wanted stride
 * exists and set its Count, the Set methods replace a buffer with a new list copied from a span,
 * and the Add methods append to an existing buffer or create one. Every generic overload turns a
 * Span<T> into a NativeStrideSpan and calls the non-generic version. The Try methods view a buffer
 * as a span of T and return false only when the buffer is missing.
 */
using System;
using Ellatix.Collections;

namespace Ellatix.Render.Mesh;

public static class MeshExtensions
{
    /// <summary>
    /// An existing list with the same stride is reused as is. A stride change gives a new, empty
    /// list with the old capacity, and SetVertexList disposes the old one, so its contents are lost
    /// either way. In every path Count is then set to size.
    /// </summary>
    public static NativeStrideList EnsureVertexBuffer<TKey>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        ElementCount size,
        ByteSize stride)
    {
        if (mesh.TryGetVertexList(key, out var vertexBuffer))
        {
            // Example: an existing buffer of stride 12 asked for stride 16 is replaced, not
            // converted.
            if (stride != vertexBuffer.Stride)
            {
                vertexBuffer = new NativeStrideList(stride, vertexBuffer.Capacity);
                mesh.SetVertexList(key, vertexBuffer);
            }
        }
        else
        {
            vertexBuffer = new NativeStrideList(stride, size);
            mesh.SetVertexList(key, vertexBuffer);
        }

        vertexBuffer.Count = size;

        return vertexBuffer;
    }

    /// <summary>
    /// Follows the same rules as EnsureVertexBuffer, but for the single index buffer.
    /// </summary>
    public static NativeStrideList EnsureIndexBuffer(
        this IIndexBufferStorage mesh,
        ElementCount size,
        ByteSize stride)
    {
        if (mesh.IndexBuffer != null)
        {
            if (stride != mesh.IndexBuffer.Stride)
            {
                mesh.SetIndexBuffer(new NativeStrideList(stride, mesh.IndexBuffer.Capacity));
            }

            // Reads mesh.IndexBuffer again so that, after a stride change, this uses the
            // replacement list that SetIndexBuffer stored.
            mesh.IndexBuffer.Count = size;

            return mesh.IndexBuffer;
        }

        var indexBuffer = new NativeStrideList(stride, size);
        indexBuffer.Count = size;
        mesh.SetIndexBuffer(indexBuffer);

        return indexBuffer;
    }

    /// <summary>
    /// Always builds a new list from the data. With Mesh as the storage, the previous index buffer
    /// is disposed.
    /// </summary>
    public static void SetIndicesFromData(
        this IIndexBufferStorage mesh,
        NativeStrideSpan data)
    {
        mesh.SetIndexBuffer(NativeStrideList.FromSpan(data));
    }

    public static void SetIndicesFromData<T>(
        this IIndexBufferStorage mesh,
        Span<T> data)
        where T : unmanaged
    {
        SetIndicesFromData(mesh, NativeStrideSpan.FromSpan(data));
    }

    public static void SetVerticesFromData<TKey>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        NativeStrideSpan data)
    {
        mesh.SetVertexList(key, NativeStrideList.FromSpan(data));
    }

    public static void SetVerticesFromData<TKey, T>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        Span<T> data) where T : unmanaged
    {
        SetVerticesFromData(mesh, key, NativeStrideSpan.FromSpan<T>(data));
    }

    /// <summary>
    /// Appending needs the new data's stride to match the existing list, or AddData throws
    /// ArgumentException. A missing key starts a new list from the data.
    /// </summary>
    public static void AddVerticesFromData<TKey>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        NativeStrideSpan data)
    {
        if (mesh.TryGetVertexList(key, out var existing))
        {
            existing.AddData(data);
        }
        else
        {
            mesh.SetVertexList(key, NativeStrideList.FromSpan(data));
        }
    }

    public static void AddVerticesFromData<TKey, T>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        Span<T> data)
        where T : unmanaged
    {
        AddVerticesFromData(mesh, key, NativeStrideSpan.FromSpan<T>(data));
    }

    /// <summary>
    /// Same append-or-create rule as AddVerticesFromData, applied to the index buffer.
    /// </summary>
    public static void AddIndicesFromData(
        this IIndexBufferStorage mesh,
        NativeStrideSpan data)
    {
        if (mesh.IndexBuffer != null)
        {
            mesh.IndexBuffer.AddData(data);
        }
        else
        {
            mesh.SetIndexBuffer(NativeStrideList.FromSpan(data));
        }
    }

    public static void AddIndicesFromData<T>(
        this IIndexBufferStorage mesh,
        Span<T> data)
        where T : unmanaged
    {
        AddIndicesFromData(mesh, NativeStrideSpan.FromSpan<T>(data));
    }

    /// <summary>
    /// A false result means only that the key is missing. A stride that does not match the size of
    /// T throws from ToSpan instead.
    /// </summary>
    public static bool TryGetVertexSpan<TKey, T>(
        this IVertexBufferMap<TKey> mesh,
        TKey key,
        out Span<T> data)
        where T : unmanaged
    {
        if (mesh.TryGetVertexList(key, out var list))
        {
            data = list.ToSpan<T>();
            return true;
        }

        data = default;
        return false;
    }

    public static bool TryGetIndexSpan<T>(
        this IIndexBufferStorage mesh,
        out Span<T> data)
        where T : unmanaged
    {
        if (mesh.IndexBuffer != null)
        {
            data = mesh.IndexBuffer.ToSpan<T>();
            return true;
        }

        data = default;
        return false;
    }
}
