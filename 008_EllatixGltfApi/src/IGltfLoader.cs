namespace Ellatix.GltfApi;

/// <summary>
/// A loaded glTF document and the bytes of its buffer views.
/// </summary>
public interface IGltfLoader
{
    Gltf GltfJson { get; }

    ReadOnlySpan<byte> GetBufferView(int bufferViewIndex);
}

/// <summary>
/// A loader that keeps the buffers and images it loaded until it is disposed.
/// </summary>
public interface IGltfCachedLoader : IGltfLoader, IDisposable;
