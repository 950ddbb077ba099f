/*
 * Maps a texture format to the Stb per-channel data type by channel width alone. The 8-bit unorm
 * formats of any channel count give Unorm8, the 16-bit ones give Unorm16 and the 32-bit floats
 * give Float32. Any other format throws.
 */
using Ellatix.StbApi;
using DataType = Ellatix.StbApi.Stb.DataType;

namespace Ellatix.TextureApi.Stb;

public static class StbDataTypeExtensions
{
    public static DataType ToStbDataType(this TextureFormat format) => format switch
    {
        TextureFormat.R8_UNorm or TextureFormat.R8G8_UNorm or TextureFormat.R8G8B8_UNorm or TextureFormat.R8G8B8A8_UNorm => DataType.Unorm8,
        TextureFormat.R16_UNorm or TextureFormat.R16G16_UNorm or TextureFormat.R16G16B16_UNorm or TextureFormat.R16G16B16A16_UNorm => DataType.Unorm16,
        TextureFormat.R32_SFloat or TextureFormat.R32G32_SFloat or TextureFormat.R32G32B32_SFloat or TextureFormat.R32G32B32A32_SFloat => DataType.Float32,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "TextureFormat not supported by Stb")
    };
}
