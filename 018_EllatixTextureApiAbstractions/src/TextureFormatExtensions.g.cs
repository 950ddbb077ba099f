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
            case TextureFormat.R4G4UnormPack8:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A8Unorm:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R4G4B4A4UnormPack16:
            case TextureFormat.B4G4R4A4UnormPack16:
            case TextureFormat.R5G6B5UnormPack16:
            case TextureFormat.B5G6R5UnormPack16:
            case TextureFormat.R5G5B5A1UnormPack16:
            case TextureFormat.B5G5R5A1UnormPack16:
            case TextureFormat.A1R5G5B5UnormPack16:
            case TextureFormat.A1B5G5R5UnormPack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8Unorm:
            case TextureFormat.R8Snorm:
            case TextureFormat.R8Uscaled:
            case TextureFormat.R8Sscaled:
            case TextureFormat.R8Uint:
            case TextureFormat.R8Sint:
            case TextureFormat.R8Srgb:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8Unorm:
            case TextureFormat.R8G8Snorm:
            case TextureFormat.R8G8Uscaled:
            case TextureFormat.R8G8Sscaled:
            case TextureFormat.R8G8Uint:
            case TextureFormat.R8G8Sint:
            case TextureFormat.R8G8Srgb:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8B8Unorm:
            case TextureFormat.R8G8B8Snorm:
            case TextureFormat.R8G8B8Uscaled:
            case TextureFormat.R8G8B8Sscaled:
            case TextureFormat.R8G8B8Uint:
            case TextureFormat.R8G8B8Sint:
            case TextureFormat.R8G8B8Srgb:
            case TextureFormat.B8G8R8Unorm:
            case TextureFormat.B8G8R8Snorm:
            case TextureFormat.B8G8R8Uscaled:
            case TextureFormat.B8G8R8Sscaled:
            case TextureFormat.B8G8R8Uint:
            case TextureFormat.B8G8R8Sint:
            case TextureFormat.B8G8R8Srgb:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R8G8B8A8Unorm:
            case TextureFormat.R8G8B8A8Snorm:
            case TextureFormat.R8G8B8A8Uscaled:
            case TextureFormat.R8G8B8A8Sscaled:
            case TextureFormat.R8G8B8A8Uint:
            case TextureFormat.R8G8B8A8Sint:
            case TextureFormat.R8G8B8A8Srgb:
            case TextureFormat.B8G8R8A8Unorm:
            case TextureFormat.B8G8R8A8Snorm:
            case TextureFormat.B8G8R8A8Uscaled:
            case TextureFormat.B8G8R8A8Sscaled:
            case TextureFormat.B8G8R8A8Uint:
            case TextureFormat.B8G8R8A8Sint:
            case TextureFormat.B8G8R8A8Srgb:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A8B8G8R8UnormPack32:
            case TextureFormat.A8B8G8R8SnormPack32:
            case TextureFormat.A8B8G8R8UscaledPack32:
            case TextureFormat.A8B8G8R8SscaledPack32:
            case TextureFormat.A8B8G8R8UintPack32:
            case TextureFormat.A8B8G8R8SintPack32:
            case TextureFormat.A8B8G8R8SrgbPack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.A2R10G10B10UnormPack32:
            case TextureFormat.A2R10G10B10SnormPack32:
            case TextureFormat.A2R10G10B10UscaledPack32:
            case TextureFormat.A2R10G10B10SscaledPack32:
            case TextureFormat.A2R10G10B10UintPack32:
            case TextureFormat.A2R10G10B10SintPack32:
            case TextureFormat.A2B10G10R10UnormPack32:
            case TextureFormat.A2B10G10R10SnormPack32:
            case TextureFormat.A2B10G10R10UscaledPack32:
            case TextureFormat.A2B10G10R10SscaledPack32:
            case TextureFormat.A2B10G10R10UintPack32:
            case TextureFormat.A2B10G10R10SintPack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16Unorm:
            case TextureFormat.R16Snorm:
            case TextureFormat.R16Uscaled:
            case TextureFormat.R16Sscaled:
            case TextureFormat.R16Uint:
            case TextureFormat.R16Sint:
            case TextureFormat.R16Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16Unorm:
            case TextureFormat.R16G16Snorm:
            case TextureFormat.R16G16Uscaled:
            case TextureFormat.R16G16Sscaled:
            case TextureFormat.R16G16Uint:
            case TextureFormat.R16G16Sint:
            case TextureFormat.R16G16Sfloat:
            case TextureFormat.R16G16Sfixed5NV:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16B16Unorm:
            case TextureFormat.R16G16B16Snorm:
            case TextureFormat.R16G16B16Uscaled:
            case TextureFormat.R16G16B16Sscaled:
            case TextureFormat.R16G16B16Uint:
            case TextureFormat.R16G16B16Sint:
            case TextureFormat.R16G16B16Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R16G16B16A16Unorm:
            case TextureFormat.R16G16B16A16Snorm:
            case TextureFormat.R16G16B16A16Uscaled:
            case TextureFormat.R16G16B16A16Sscaled:
            case TextureFormat.R16G16B16A16Uint:
            case TextureFormat.R16G16B16A16Sint:
            case TextureFormat.R16G16B16A16Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32Uint:
            case TextureFormat.R32Sint:
            case TextureFormat.R32Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32Uint:
            case TextureFormat.R32G32Sint:
            case TextureFormat.R32G32Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32B32Uint:
            case TextureFormat.R32G32B32Sint:
            case TextureFormat.R32G32B32Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 96U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R32G32B32A32Uint:
            case TextureFormat.R32G32B32A32Sint:
            case TextureFormat.R32G32B32A32Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 128U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64Uint:
            case TextureFormat.R64G64Sint:
            case TextureFormat.R64G64Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 128U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64Uint:
            case TextureFormat.R64Sint:
            case TextureFormat.R64Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64B64Uint:
            case TextureFormat.R64G64B64Sint:
            case TextureFormat.R64G64B64Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 192U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R64G64B64A64Uint:
            case TextureFormat.R64G64B64A64Sint:
            case TextureFormat.R64G64B64A64Sfloat:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 256U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.B10G11R11UfloatPack32:
            case TextureFormat.E5B9G9R9UfloatPack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D16Unorm:
                flags = FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.X8D24UnormPack32:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D32Sfloat:
                flags = FormatDescriptor.DescriptorFlags.DepthBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.S8Uint:
                flags = FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 8U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D16UnormS8Uint:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D24UnormS8Uint:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.D32SfloatS8Uint:
                flags = FormatDescriptor.DescriptorFlags.DepthBit | FormatDescriptor.DescriptorFlags.StencilBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.BC1RgbUnormBlock:
            case TextureFormat.BC1RgbSrgbBlock:
            case TextureFormat.BC1RgbaUnormBlock:
            case TextureFormat.BC1RgbaSrgbBlock:
            case TextureFormat.BC4UnormBlock:
            case TextureFormat.BC4SnormBlock:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.BC2UnormBlock:
            case TextureFormat.BC2SrgbBlock:
            case TextureFormat.BC3UnormBlock:
            case TextureFormat.BC3SrgbBlock:
            case TextureFormat.BC5UnormBlock:
            case TextureFormat.BC5SnormBlock:
            case TextureFormat.BC6HUfloatBlock:
            case TextureFormat.BC6HSfloatBlock:
            case TextureFormat.BC7UnormBlock:
            case TextureFormat.BC7SrgbBlock:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ETC2R8G8B8UnormBlock:
            case TextureFormat.ETC2R8G8B8SrgbBlock:
            case TextureFormat.ETC2R8G8B8A1UnormBlock:
            case TextureFormat.ETC2R8G8B8A1SrgbBlock:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.EacR11UnormBlock:
            case TextureFormat.EacR11SnormBlock:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.ETC2R8G8B8A8UnormBlock:
            case TextureFormat.ETC2R8G8B8A8SrgbBlock:
            case TextureFormat.EacR11G11UnormBlock:
            case TextureFormat.EacR11G11SnormBlock:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Pvrtc12BppUnormBlockIMG:
            case TextureFormat.Pvrtc12BppSrgbBlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 8U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 2U;
                minBlockY = 2U;
                break;
            case TextureFormat.Pvrtc22BppUnormBlockIMG:
            case TextureFormat.Pvrtc22BppSrgbBlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 8U;
                blockHeight = 4U;
                blockDepth = 1U;
                break;
            case TextureFormat.Pvrtc14BppUnormBlockIMG:
            case TextureFormat.Pvrtc14BppSrgbBlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 2U;
                minBlockY = 2U;
                break;
            case TextureFormat.Pvrtc24BppUnormBlockIMG:
            case TextureFormat.Pvrtc24BppSrgbBlockIMG:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 64U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                break;
            case TextureFormat.Astc4X4UnormBlock:
            case TextureFormat.Astc4X4SrgbBlock:
            case TextureFormat.Astc4X4SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 4U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc5X4UnormBlock:
            case TextureFormat.Astc5X4SrgbBlock:
            case TextureFormat.Astc5X4SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 5U;
                blockHeight = 4U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc5X5UnormBlock:
            case TextureFormat.Astc5X5SrgbBlock:
            case TextureFormat.Astc5X5SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 5U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc6X5UnormBlock:
            case TextureFormat.Astc6X5SrgbBlock:
            case TextureFormat.Astc6X5SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 6U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc6X6UnormBlock:
            case TextureFormat.Astc6X6SrgbBlock:
            case TextureFormat.Astc6X6SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 6U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc8X5UnormBlock:
            case TextureFormat.Astc8X5SrgbBlock:
            case TextureFormat.Astc8X5SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc8X6UnormBlock:
            case TextureFormat.Astc8X6SrgbBlock:
            case TextureFormat.Astc8X6SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc8X8UnormBlock:
            case TextureFormat.Astc8X8SrgbBlock:
            case TextureFormat.Astc8X8SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 8U;
                blockHeight = 8U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc10X5UnormBlock:
            case TextureFormat.Astc10X5SrgbBlock:
            case TextureFormat.Astc10X5SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 5U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc10X6UnormBlock:
            case TextureFormat.Astc10X6SrgbBlock:
            case TextureFormat.Astc10X6SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 6U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc10X8UnormBlock:
            case TextureFormat.Astc10X8SrgbBlock:
            case TextureFormat.Astc10X8SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 8U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc10X10UnormBlock:
            case TextureFormat.Astc10X10SrgbBlock:
            case TextureFormat.Astc10X10SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 10U;
                blockHeight = 10U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc12X10UnormBlock:
            case TextureFormat.Astc12X10SrgbBlock:
            case TextureFormat.Astc12X10SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 12U;
                blockHeight = 10U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.Astc12X12UnormBlock:
            case TextureFormat.Astc12X12SrgbBlock:
            case TextureFormat.Astc12X12SFloatBlockEXT:
                flags = FormatDescriptor.DescriptorFlags.CompressedBit;
                blockSizeInBits = 128U;
                blockWidth = 12U;
                blockHeight = 12U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8G8R8422Unorm:
            case TextureFormat.B8G8R8G8422Unorm:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 32U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83Plane420Unorm:
            case TextureFormat.G8B8R82Plane420Unorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83Plane422Unorm:
            case TextureFormat.G8B8R82Plane422Unorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G8B8R83Plane444Unorm:
            case TextureFormat.G8B8R82Plane444Unorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 24U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6G10X6B10X6A10X6Unorm4Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G10X6B10X6G10X6R10X6422Unorm4Pack16:
            case TextureFormat.B10X6G10X6R10X6G10X6422Unorm4Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G10X6B10X6R10X63Plane420Unorm3Pack16:
            case TextureFormat.G10X6B10X6R10X62Plane420Unorm3Pack16:
            case TextureFormat.G10X6B10X6R10X63Plane422Unorm3Pack16:
            case TextureFormat.G10X6B10X6R10X62Plane422Unorm3Pack16:
            case TextureFormat.G10X6B10X6R10X63Plane444Unorm3Pack16:
            case TextureFormat.G10X6B10X6R10X62Plane444Unorm3Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R12X4G12X4B12X4A12X4Unorm4Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G12X4B12X4G12X4R12X4422Unorm4Pack16:
            case TextureFormat.B12X4G12X4R12X4G12X4422Unorm4Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G12X4B12X4R12X43Plane420Unorm3Pack16:
            case TextureFormat.G12X4B12X4R12X42Plane420Unorm3Pack16:
            case TextureFormat.G12X4B12X4R12X43Plane422Unorm3Pack16:
            case TextureFormat.G12X4B12X4R12X42Plane422Unorm3Pack16:
            case TextureFormat.G12X4B12X4R12X43Plane444Unorm3Pack16:
            case TextureFormat.G12X4B12X4R12X42Plane444Unorm3Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit | FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16G16R16422Unorm:
            case TextureFormat.B16G16R16G16422Unorm:
                flags = FormatDescriptor.DescriptorFlags.None;
                blockSizeInBits = 64U;
                blockWidth = 2U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16R163Plane420Unorm:
            case TextureFormat.G16B16R162Plane420Unorm:
            case TextureFormat.G16B16R163Plane422Unorm:
            case TextureFormat.G16B16R162Plane422Unorm:
            case TextureFormat.G16B16R162Plane444Unorm:
                flags = FormatDescriptor.DescriptorFlags.PlanarBit;
                blockSizeInBits = 48U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6UnormPack16:
            case TextureFormat.R12X4UnormPack16:
            case TextureFormat.A4R4G4B4UnormPack16:
            case TextureFormat.A4B4G4R4UnormPack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 16U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.R10X6G10X6Unorm2Pack16:
            case TextureFormat.R12X4G12X4Unorm2Pack16:
                flags = FormatDescriptor.DescriptorFlags.PackedBit;
                blockSizeInBits = 32U;
                blockWidth = 1U;
                blockHeight = 1U;
                blockDepth = 1U;
                minBlockX = 1U;
                minBlockY = 1U;
                break;
            case TextureFormat.G16B16R163Plane444Unorm:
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
