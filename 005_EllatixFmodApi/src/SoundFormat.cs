namespace Ellatix.FmodApi;

/// <summary>
/// Specifies the underlying pcm data format for compressed formats during Sound::createSound.
///
/// </summary>
public enum SoundFormat : int
{
    /// <summary>
    /// None, at 0, is what an uninitialized field reads as.
    /// </summary>
    None,  /* Unitialized / unknown. */
    Pcm8,  /* 8bit integer PCM data. */
    Pcm16, /* 16bit integer PCM data. */
    Pcm24, /* 24bit integer PCM data. */
    Pcm32, /* 32bit integer PCM data. */
    PcmFloat, /* 32bit floating point PCM data. */
    /// <summary>
    /// Bitstream means the data is still compressed, so there is no fixed byte width per sample.
    /// </summary>
    Bitstream, /* Sound data is in its native compressed format. */
    /// <summary>
    /// Max is a count and not a format.
    /// </summary>
    Max   /* Maximum number of sound formats supported. */
}
