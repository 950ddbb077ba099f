namespace Ellatix.KtxApi;

/// <summary>
/// Status codes of the ktx library.
/// </summary>
public enum KtxErrorCode
{
    KTX_SUCCESS = 0,
    KTX_FILE_DATA_ERROR = 1,
    KTX_FILE_OPEN_FAILED = 3,
    KTX_FILE_UNEXPECTED_EOF = 7,
    KTX_FILE_WRITE_ERROR = 8,
    KTX_INVALID_OPERATION = 10,
    KTX_INVALID_VALUE = 11,
    KTX_OUT_OF_MEMORY = 13,
    KTX_UNKNOWN_FILE_FORMAT = 15,
    KTX_UNSUPPORTED_TEXTURE_TYPE = 16,
    KTX_UNSUPPORTED_FEATURE = 17,
}

/// <summary>
/// Formats that supercompressed (Basis Universal) data can be transcoded to.
/// </summary>
public enum KtxTranscodeFmt
{
    KTX_TTF_BC7_RGBA = 6,
    Rgba32 = 13,
}

[Flags]
public enum KtxTranscodeFlagBits : uint
{
    KTX_TF_HIGH_QUALITY = 32,
}

[Flags]
public enum KtxTextureCreateFlagBits : uint
{
    /// <summary>
    /// Loads the image data together with the header; without it the data waits for LoadImageData.
    /// </summary>
    KTX_TEXTURE_CREATE_LOAD_IMAGE_DATA_BIT = 1,
}

public enum KtxTextureCreateStorageEnum
{
    AllocStorage = 1,
}

/// <summary>
/// Which kind of texture a handle holds: one read from a KTX 1 file, or a KTX 2 texture.
/// </summary>
public enum ClassId : uint
{
    ktxTexture1 = 1,
    ktxTexture2 = 2,
}
