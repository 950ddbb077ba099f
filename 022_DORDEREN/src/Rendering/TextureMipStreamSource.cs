using Ellatix.TextureApi;

namespace DORDEREN.Rendering;

/// <summary>
/// The full mip chain of a source texture that streamed images are filled from, level by level;
/// a lazily loaded texture reads a level's bytes only when an upload asks for them.
/// </summary>
public sealed class TextureMipStreamSource(ITexture texture)
{
    public ITexture Texture { get; } = texture;
}
