using System;

namespace Ellatix.TextureApi.Abstractions;

public static class TextureFormatExtensions
{
    public static FormatDescriptor Descriptor(this TextureFormat format)
    {
        FormatDescriptor.DescriptorFlags flags = FormatDescriptor.DescriptorFlags.None;
        uint blockSizeInBits = 0U;
        uint blockWidth = 1U;
        uint blockHeight = 1U;
        uint blockDepth = 1U;
        uint minBlockX = 1U;
        uint minBlockY = 1U;

        switch (format)
        {
            case TextureFormat.R4G4_UNorm_Pack8:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A8_UNormKHR:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R4G4B4A4_UNorm_Pack16:
            case TextureFormat.B4G4R4A4_UNorm_Pack16:
            case TextureFormat.R5G6B5_UNorm_Pack16:
            case TextureFormat.B5G6R5_UNorm_Pack16:
            case TextureFormat.R5G5B5A1_UNorm_Pack16:
            case TextureFormat.B5G5R5A1_UNorm_Pack16:
            case TextureFormat.A1R5G5B5_UNorm_Pack16:
            case TextureFormat.A1B5G5R5_UNorm_Pack16KHR:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8_UNorm:
            case TextureFormat.R8_SNorm:
            case TextureFormat.R8_UScaled:
            case TextureFormat.R8_SScaled:
            case TextureFormat.R8_UInt:
            case TextureFormat.R8_SInt:
            case TextureFormat.R8_SRGB:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8_UNorm:
            case TextureFormat.R8G8_SNorm:
            case TextureFormat.R8G8_UScaled:
            case TextureFormat.R8G8_SScaled:
            case TextureFormat.R8G8_UInt:
            case TextureFormat.R8G8_SInt:
            case TextureFormat.R8G8_SRGB:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8B8_UNorm:
            case TextureFormat.R8G8B8_SNorm:
            case TextureFormat.R8G8B8_UScaled:
            case TextureFormat.R8G8B8_SScaled:
            case TextureFormat.R8G8B8_UInt:
            case TextureFormat.R8G8B8_SInt:
            case TextureFormat.R8G8B8_SRGB:
            case TextureFormat.B8G8R8_UNorm:
            case TextureFormat.B8G8R8_SNorm:
            case TextureFormat.B8G8R8_UScaled:
            case TextureFormat.B8G8R8_SScaled:
            case TextureFormat.B8G8R8_UInt:
            case TextureFormat.B8G8R8_SInt:
            case TextureFormat.B8G8R8_SRGB:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8B8A8_UNorm:
            case TextureFormat.R8G8B8A8_SNorm:
            case TextureFormat.R8G8B8A8_UScaled:
            case TextureFormat.R8G8B8A8_SScaled:
            case TextureFormat.R8G8B8A8_UInt:
            case TextureFormat.R8G8B8A8_SInt:
            case TextureFormat.R8G8B8A8_SRGB:
            case TextureFormat.B8G8R8A8_UNorm:
            case TextureFormat.B8G8R8A8_SNorm:
            case TextureFormat.B8G8R8A8_UScaled:
            case TextureFormat.B8G8R8A8_SScaled:
            case TextureFormat.B8G8R8A8_UInt:
            case TextureFormat.B8G8R8A8_SInt:
            case TextureFormat.B8G8R8A8_SRGB:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A8B8G8R8_UNorm_Pack32:
            case TextureFormat.A8B8G8R8_SNorm_Pack32:
            case TextureFormat.A8B8G8R8_UScaled_Pack32:
            case TextureFormat.A8B8G8R8_SScaled_Pack32:
            case TextureFormat.A8B8G8R8_UInt_Pack32:
            case TextureFormat.A8B8G8R8_SInt_Pack32:
            case TextureFormat.A8B8G8R8_SRGB_Pack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A2R10G10B10_UNorm_Pack32:
            case TextureFormat.A2R10G10B10_SNorm_Pack32:
            case TextureFormat.A2R10G10B10_UScaled_Pack32:
            case TextureFormat.A2R10G10B10_SScaled_Pack32:
            case TextureFormat.A2R10G10B10_UInt_Pack32:
            case TextureFormat.A2R10G10B10_SInt_Pack32:
            case TextureFormat.A2B10G10R10_UNorm_Pack32:
            case TextureFormat.A2B10G10R10_SNorm_Pack32:
            case TextureFormat.A2B10G10R10_UScaled_Pack32:
            case TextureFormat.A2B10G10R10_SScaled_Pack32:
            case TextureFormat.A2B10G10R10_UInt_Pack32:
            case TextureFormat.A2B10G10R10_SInt_Pack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16_UNorm:
            case TextureFormat.R16_SNorm:
            case TextureFormat.R16_UScaled:
            case TextureFormat.R16_SScaled:
            case TextureFormat.R16_UInt:
            case TextureFormat.R16_SInt:
            case TextureFormat.R16_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16_UNorm:
            case TextureFormat.R16G16_SNorm:
            case TextureFormat.R16G16_UScaled:
            case TextureFormat.R16G16_SScaled:
            case TextureFormat.R16G16_UInt:
            case TextureFormat.R16G16_SInt:
            case TextureFormat.R16G16_SFloat:
            case TextureFormat.R16G16S105NV:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16B16_UNorm:
            case TextureFormat.R16G16B16_SNorm:
            case TextureFormat.R16G16B16_UScaled:
            case TextureFormat.R16G16B16_SScaled:
            case TextureFormat.R16G16B16_UInt:
            case TextureFormat.R16G16B16_SInt:
            case TextureFormat.R16G16B16_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16B16A16_UNorm:
            case TextureFormat.R16G16B16A16_SNorm:
            case TextureFormat.R16G16B16A16_UScaled:
            case TextureFormat.R16G16B16A16_SScaled:
            case TextureFormat.R16G16B16A16_UInt:
            case TextureFormat.R16G16B16A16_SInt:
            case TextureFormat.R16G16B16A16_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32_UInt:
            case TextureFormat.R32_SInt:
            case TextureFormat.R32_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32_UInt:
            case TextureFormat.R32G32_SInt:
            case TextureFormat.R32G32_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32B32_UInt:
            case TextureFormat.R32G32B32_SInt:
            case TextureFormat.R32G32B32_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 96U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32B32A32_UInt:
            case TextureFormat.R32G32B32A32_SInt:
            case TextureFormat.R32G32B32A32_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 128U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64_UInt:
            case TextureFormat.R64G64_SInt:
            case TextureFormat.R64G64_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 128U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64_UInt:
            case TextureFormat.R64_SInt:
            case TextureFormat.R64_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64B64_UInt:
            case TextureFormat.R64G64B64_SInt:
            case TextureFormat.R64G64B64_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 192U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64B64A64_UInt:
            case TextureFormat.R64G64B64A64_SInt:
            case TextureFormat.R64G64B64A64_SFloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 256U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.B10G11R11_UFloat_Pack32:
            case TextureFormat.E5B9G9R9_UFloat_Pack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D16_UNorm:
                flags = FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.X8D24_UNorm_Pack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D32_SFloat:
                flags = FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.S8_UInt:
                flags = FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D16_UNormS8_UInt:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D24_UNormS8_UInt:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D32_SFloatS8_UInt:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.BC1Rgb_UNorm_Block:
            case TextureFormat.BC1Rgb_SRGB_Block:
            case TextureFormat.BC1Rgba_UNorm_Block:
            case TextureFormat.BC1Rgba_SRGB_Block:
            case TextureFormat.BC4_UNorm_Block:
            case TextureFormat.BC4_SNorm_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.BC2_UNorm_Block:
            case TextureFormat.BC2_SRGB_Block:
            case TextureFormat.BC3_UNorm_Block:
            case TextureFormat.BC3_SRGB_Block:
            case TextureFormat.BC5_UNorm_Block:
            case TextureFormat.BC5_SNorm_Block:
            case TextureFormat.BC6HUFloat_Block:
            case TextureFormat.BC6H_SFloat_Block:
            case TextureFormat.BC7_UNorm_Block:
            case TextureFormat.BC7_SRGB_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ETC2R8G8B8_UNorm_Block:
            case TextureFormat.ETC2R8G8B8_SRGB_Block:
            case TextureFormat.ETC2R8G8B8A1_UNorm_Block:
            case TextureFormat.ETC2R8G8B8A1_SRGB_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.EACR11_UNorm_Block:
            case TextureFormat.EACR11_SNorm_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ETC2R8G8B8A8_UNorm_Block:
            case TextureFormat.ETC2R8G8B8A8_SRGB_Block:
            case TextureFormat.EACR11G11_UNorm_Block:
            case TextureFormat.EACR11G11_SNorm_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Pvrtc12Bpp_UNorm_BlockIMG:
            case TextureFormat.Pvrtc12Bpp_SRGB_BlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 8U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 2U;
                minBlockY = 2U;
                break;
            case TextureFormat.Pvrtc22Bpp_UNorm_BlockIMG:
            case TextureFormat.Pvrtc22Bpp_SRGB_BlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 8U;
                blockHeight = 4U;
                blockDepth = 1U;
                break;
            case TextureFormat.Pvrtc14Bpp_UNorm_BlockIMG:
            case TextureFormat.Pvrtc14Bpp_SRGB_BlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 2U;
                minBlockY = 2U;
                break;
            case TextureFormat.Pvrtc24Bpp_UNorm_BlockIMG:
            case TextureFormat.Pvrtc24Bpp_SRGB_BlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                break;
            case TextureFormat.ASTC4X4_UNorm_Block:
            case TextureFormat.ASTC4X4_SRGB_Block:
            case TextureFormat.ASTC4X4_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC5X4_UNorm_Block:
            case TextureFormat.ASTC5X4_SRGB_Block:
            case TextureFormat.ASTC5X4_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 5U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC5X5_UNorm_Block:
            case TextureFormat.ASTC5X5_SRGB_Block:
            case TextureFormat.ASTC5X5_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 5U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC6X5_UNorm_Block:
            case TextureFormat.ASTC6X5_SRGB_Block:
            case TextureFormat.ASTC6X5_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 6U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC6X6_UNorm_Block:
            case TextureFormat.ASTC6X6_SRGB_Block:
            case TextureFormat.ASTC6X6_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 6U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC8X5_UNorm_Block:
            case TextureFormat.ASTC8X5_SRGB_Block:
            case TextureFormat.ASTC8X5_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC8X6_UNorm_Block:
            case TextureFormat.ASTC8X6_SRGB_Block:
            case TextureFormat.ASTC8X6_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC8X8_UNorm_Block:
            case TextureFormat.ASTC8X8_SRGB_Block:
            case TextureFormat.ASTC8X8_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 8U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC10X5_UNorm_Block:
            case TextureFormat.ASTC10X5_SRGB_Block:
            case TextureFormat.ASTC10X5_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC10X6_UNorm_Block:
            case TextureFormat.ASTC10X6_SRGB_Block:
            case TextureFormat.ASTC10X6_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC10X8_UNorm_Block:
            case TextureFormat.ASTC10X8_SRGB_Block:
            case TextureFormat.ASTC10X8_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 8U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC10X10_UNorm_Block:
            case TextureFormat.ASTC10X10_SRGB_Block:
            case TextureFormat.ASTC10X10_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 10U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC12X10_UNorm_Block:
            case TextureFormat.ASTC12X10_SRGB_Block:
            case TextureFormat.ASTC12X10_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 12U;
                blockHeight = 10U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ASTC12X12_UNorm_Block:
            case TextureFormat.ASTC12X12_SRGB_Block:
            case TextureFormat.ASTC12X12_SFloat_Block:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 12U;
                blockHeight = 12U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8G8R8422_UNorm:
            case TextureFormat.B8G8R8G8422_UNorm:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83_Plane420_UNorm:
            case TextureFormat.G8B8R82_Plane420_UNorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83_Plane422_UNorm:
            case TextureFormat.G8B8R82_Plane422_UNorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83_Plane444_UNorm:
            case TextureFormat.G8B8R82_Plane444_UNorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6G10X6B10X6A10X6_UNorm4_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G10X6B10X6G10X6R10X6422_UNorm4_Pack16:
            case TextureFormat.B10X6G10X6R10X6G10X6422_UNorm4_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G10X6B10X6R10X63_Plane420_UNorm3_Pack16:
            case TextureFormat.G10X6B10X6R10X62_Plane420_UNorm3_Pack16:
            case TextureFormat.G10X6B10X6R10X63_Plane422_UNorm3_Pack16:
            case TextureFormat.G10X6B10X6R10X62_Plane422_UNorm3_Pack16:
            case TextureFormat.G10X6B10X6R10X63_Plane444_UNorm3_Pack16:
            case TextureFormat.G10X6B10X6R10X62_Plane444_UNorm3_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R12X4G12X4B12X4A12X4_UNorm4_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G12X4B12X4G12X4R12X4422_UNorm4_Pack16:
            case TextureFormat.B12X4G12X4R12X4G12X4422_UNorm4_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G12X4B12X4R12X43_Plane420_UNorm3_Pack16:
            case TextureFormat.G12X4B12X4R12X42_Plane420_UNorm3_Pack16:
            case TextureFormat.G12X4B12X4R12X43_Plane422_UNorm3_Pack16:
            case TextureFormat.G12X4B12X4R12X42_Plane422_UNorm3_Pack16:
            case TextureFormat.G12X4B12X4R12X43_Plane444_UNorm3_Pack16:
            case TextureFormat.G12X4B12X4R12X42_Plane444_UNorm3_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16G16R16422_UNorm:
            case TextureFormat.B16G16R16G16422_UNorm:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16R163_Plane420_UNorm:
            case TextureFormat.G16B16R162_Plane420_UNorm:
            case TextureFormat.G16B16R163_Plane422_UNorm:
            case TextureFormat.G16B16R162_Plane422_UNorm:
            case TextureFormat.G16B16R162_Plane444_UNorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6_UNorm_Pack16:
            case TextureFormat.R12X4_UNorm_Pack16:
            case TextureFormat.A4R4G4B4_UNorm_Pack16:
            case TextureFormat.A4B4G4R4_UNorm_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6G10X6_UNorm2_Pack16:
            case TextureFormat.R12X4G12X4_UNorm2_Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16R163_Plane444_UNorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Undefined:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 0U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            default:
                throw new NotImplementedException("FormatDescriptor undefined for TextureFormat " + format.ToString());
        }

        return new FormatDescriptor(flags, blockSizeInBits, blockWidth, blockHeight, blockDepth, minBlockX, minBlockY);
    }
}
