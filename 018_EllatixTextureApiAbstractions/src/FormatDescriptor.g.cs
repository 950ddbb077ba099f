using System;

namespace Ellatix.TextureApi.Abstractions;

public class FormatDescriptor(
    FormatDescriptor.DescriptorFlags flags,
    uint blockSizeInBits,
    uint blockWidth,
    uint blockHeight,
    uint blockDepth,
    uint minBlockX,
    uint minBlockY)
{
    public DescriptorFlags Flags { get; } = flags;
    public uint BlockSizeInBits { get; } = blockSizeInBits;
    public uint BlockWidth { get; } = blockWidth;
    public uint BlockHeight { get; } = blockHeight;
    public uint BlockDepth { get; } = blockDepth;
    public uint MinBlocksX { get; } = minBlockX;
    public uint MinBlocksY { get; } = minBlockY;

    public bool IsBlockCompressed => (Flags & DescriptorFlags.CompressedBit) != 0;
    public bool IsPacked => (Flags & DescriptorFlags.PackedBit) != 0;
    public bool IsDepth => (Flags & DescriptorFlags.DepthBit) != 0;
    public bool IsStencil => (Flags & DescriptorFlags.StencilBit) != 0;
    public bool IsPlanar => (Flags & DescriptorFlags.PlanarBit) != 0;

    public Ellatix.ByteSize BlockSizeInBytes => (Ellatix.ByteSize)(BlockSizeInBits >> 3);
    public TexelCount3 BlockExtent => new TexelCount3((int)BlockWidth, (int)BlockHeight, (int)BlockDepth);

    [Flags]
    public enum DescriptorFlags
    {
        None = 0,
        PackedBit = 1,
        CompressedBit = 2,
        DepthBit = 4,
        StencilBit = 8,
        PlanarBit = 16,
    }
}
