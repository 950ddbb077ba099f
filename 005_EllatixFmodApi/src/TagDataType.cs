namespace Ellatix.FmodApi;

/// <summary>
/// Tag type passed into callback from FMOD via FmodSyncPointCallback. Callback can override given data with different data back to FMOD. See [FMOD_TAG TagDataType](fmod_common.md#fmod_tag).
/// </summary>
public enum TagDataType : int
{
    /// <summary>
    /// Binary data may contain zero bytes, so DataLen is the only valid length.
    /// </summary>
    Binary = 0,    /* data is binary (not strictly C string, use data/datalen rather than name)  */
    /// <summary>
    /// Int data is 1, 2, 4 or 8 bytes, and Float data is 4 or 8; use DataLen to tell which width
    /// applies.
    /// </summary>
    Int,           /* data is little endian signed integer, 1/2/4/8 bytes long. */
    Float,         /* data is little endian IEEE floating point, 4/8 bytes long */
    /// <summary>
    /// Whether a String is terminated depends on the tag type, so bound any read by DataLen.
    /// </summary>
    String,        /* data is string, null or "" terminated depending on tagtype, as per ID3 v1/2 specifications. */
    StringUtf16,   /* data is string, UTF16, little endian, guaranteed null terminated. */
    StringUtf16be, /* data is string, UTF16, big endian, guaranteed null terminated. */
    StringUtf8,    /* data is string, UTF8, guaranteed null terminated. */
    /// <summary>
    /// Max is a count and not a data type.
    /// </summary>
    Max           /* Maximum number of tag datatypes supported. */
}
