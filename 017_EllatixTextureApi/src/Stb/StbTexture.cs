/*
 * Base for single-image textures decoded by Stb, always 2D with one level, one layer and one face.
 * Subclasses supply the native pixel pointer, the format and the freeing. The constructor
 * precomputes the total byte size and row pitch from extent, channels and bytes per channel. Data
 * and ImageData wrap the native buffer in spans of that size.
 */
namespace Ellatix.TextureApi.Stb;

using Ellatix.Numerics;
using Ellatix.Pointers.Extensions;
using Ellatix.StbApi;

public abstract class StbTexture : ITexture
{
    public abstract TextureFormat Format { get; }
    protected abstract unsafe byte* GetDataPointer();

    protected abstract void FreeNativeResources();

    public unsafe Span<byte> Data => new(GetDataPointer(), (int)ElementCount.Of(_dataSize));

    public TexelCount3 Extent => new(NativeInfo.Extent.X, NativeInfo.Extent.Y, 1);

    public int LayerCount => 1;
    public int LevelCount => 1;
    public int FaceCount => 1;
    public bool IsCubemap => false;
    public bool IsArray => false;
    public int DimensionCount => 2;

    public ByteSize RowPitch(int level)
    {
        // Only level 0 passes, since LevelCount is 1.
        if (level < 0 || level >= LevelCount)
            throw new ArgumentOutOfRangeException($"Level must be in the range [0-{LevelCount - 1})");

        return _rowPitch;
    }

    public unsafe Span<byte> ImageData(int level, int layer, int face)
    {
        if (level != 0 || layer != 0 || face != 0)
            throw new TextureException("level, layer and face must all be 0 for STB textures");

        return new Span<byte>(Data.AsPointer(), Data.Length);
    }

    public int Channels => NativeInfo.Channels;

    public void Destroy() => FreeNativeResources();

    internal struct CreateInfo
    {
        internal required int2 Extent;
        internal required int Channels;
        internal required int BytesPerChannel;
    }

    internal readonly CreateInfo NativeInfo;

    private readonly ByteSize _dataSize;
    private readonly ByteSize _rowPitch;

    internal StbTexture(CreateInfo info)
    {
        NativeInfo = info;
        // For example, 4 by 2 pixels with 4 channels of 1 byte each give a data size of 32 bytes
        // and a row pitch of 16 bytes.
        _dataSize = ByteSize.Of(NativeInfo.Extent.X * NativeInfo.Extent.Y * NativeInfo.Channels * NativeInfo.BytesPerChannel);
        _rowPitch = ByteSize.Of(NativeInfo.Extent.X * NativeInfo.Channels * NativeInfo.BytesPerChannel);
    }
}
