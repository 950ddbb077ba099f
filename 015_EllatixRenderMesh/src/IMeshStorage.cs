namespace Ellatix.Render.Mesh;

/// <summary>
/// Storage of a mesh: its vertex lists by key and its index list.
/// </summary>
public interface IMeshStorage<TKey> : IVertexBufferMap<TKey>, IIndexBufferStorage;
