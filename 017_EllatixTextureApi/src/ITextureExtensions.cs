namespace Ellatix.TextureApi;

public static class ITextureExtensions
{
    /// <summary>
    /// Returns a handle that allows scoped usage for unloading, so that one can use `using var _ = texture.Using();`
    /// to keep texture alive until the using scope ends. Alternatively one can call <see cref="TextureLoader.Unload"/>
    /// manually.
    /// </summary>
    public static ScopedTexture Using(this ITexture texture) => new(texture);

    /// <summary>
    /// A ref struct cannot be boxed or stored on the heap, so the handle lives only within the
    /// scope that created it.
    /// </summary>
    public ref struct ScopedTexture(ITexture texture) : IDisposable
    {
        public ITexture Texture { get; private set; } = texture;

        public void Dispose()
        {
            // A second Dispose throws instead of unloading the same texture twice.
            if (Texture == null) throw new NullReferenceException("Texture already disposed");
            TextureLoader.Unload(Texture);
            // Cleared only after Unload returns, so if Unload throws the handle still holds the
            // texture.
            Texture = null!;
        }
    }
}
