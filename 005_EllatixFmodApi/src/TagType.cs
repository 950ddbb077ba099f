namespace Ellatix.FmodApi;

/// <summary>
/// Tag type passed into callback from FMOD via FmodSyncPointCallback. Callback can override given data with different data back to FMOD. See [FMOD_TAG TagType](fmod_common.md#fmod_tag).
/// </summary>
public enum TagType : int
{
    /// <summary>
    /// Unknown is 0, and the rest follow positionally in native order.
    /// </summary>
    Unknown = 0,
    Id3v1,
    Id3v2,
    VorbisComment,  /* Vorbis/FLAC metadata packet. */
    Shoutcast,      /* Shoutcast metadata packet. */
    Icecast,
    Asf,
    Midi,
    Playlist,
    Fmod,
    User,           /* A user supplied tag. */
    /// <summary>
    /// Max is a count and not a tag type.
    /// </summary>
    Max            /* Maximum number of tag types supported. */
}
