/*
 * Wraps a native Gli texture handle behind ITexture, turning its properties into the shared types
 * and its memory into byte spans that view native memory instead of copying it. Those spans point
 * into memory held by the handle that Destroy disposes, so they should not be used after Destroy.
 * The implicit conversion hands the same handle back to native calls, which is how Writer saves a
 * GliTexture directly.
 */
using Ellatix.GliApi;
using static Ellatix.GliApi.Gli;
using Ellatix.TextureApi;
using CommunityToolkit.HighPerformance;
using Ellatix.Pointers;

namespace Ellatix.TextureApi.Gli;

public class GliTextureSaveException(string message) : Exception(message);

public class GliTexture : ITexture
{
    private readonly Texture _impl;

    public GliTexture(Texture nativeTexture)
    {
        _impl = nativeTexture;
    }

    public unsafe Span<byte> ImageData(int level, int layer, int faceOrSlice)
    {
        // Gli texture stores slices as part of face
        // So we have to account for slices and faces
        var size = _impl.ImageSize(level) / Math.Max(1, Extent.Z >> level);
        // For 3D textures all slices sit inside face 0, so the requested slice is reached by
        // stepping size bytes per slice index from slice 0.
        if (_impl.Target == Target.Target3d)
        {
            return new Span<byte>(
                (void*)(_impl.ImageData(level, layer, 0) + (nint)(size * faceOrSlice)),
                (int)size);
        }
        return new Span<byte>((void*)_impl.ImageData(level, layer, faceOrSlice), (int)size);
    }
    
    public unsafe Span<byte> Data => new Span<byte>((void*)_impl.Data, (int)_impl.Size);
    
    public TexelCount3 Extent => new(_impl.Extent.X, _impl.Extent.Y, _impl.Extent.Z);
    public TextureFormat Format => _impl.Format.ToTextureFormat();
    public int LayerCount => (int)_impl.Layers;
    public int LevelCount => (int)_impl.Levels;
    public int FaceCount => (int)_impl.Faces;
    public bool IsCubemap => _impl.Target.IsCube();
    public bool IsArray => _impl.Target.IsArray();
    public int DimensionCount => _impl.Target.DimensionCount();

    public ByteSize RowPitch(int level)
    {
        if (level < 0 || level >= LevelCount)
        {
            throw new ArgumentOutOfRangeException($"Level must be in the range [0-{LevelCount-1})");
        }
        return ByteSize.Of(_impl.ImageRowPitch(level));
    }

    /// <summary>
    /// Only the handle is exposed and ownership stays with this wrapper, so the receiver must not
    /// dispose it.
    /// </summary>
    public static implicit operator Texture(GliTexture texture) => texture._impl;

    public void Destroy()
    {
        _impl.Dispose();
    }
}

/// <summary>
/// Exception thrown when texture loading fails
/// </summary>
public class GliTextureException : TextureException
{
    public GliTextureException(string message) : base(message) { }
}
