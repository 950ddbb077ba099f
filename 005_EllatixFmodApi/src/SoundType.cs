namespace Ellatix.FmodApi;

/// <summary>
/// Values are positional from 0, with Unknown at 0, so the order must match the native list.
/// </summary>
public enum SoundType : int
{
    Unknown,          /* 3rd party / unknown plugin format. */
    Aiff,             /* AIFF. */
    Asf,              /* Advanced Streaming Format, includes wmv/fmv/wma. */
    Dls,              /* Sound font / downloadable sound bank. */
    Flac,             /* FLAC lossless codec. */
    Fsb,              /* FMOD Sample Bank. */
    It,               /* Impulse Tracker. */
    /// <summary>
    /// For Midi and AudioQueue, the extra codec data is interpreted as the structure named in the
    /// comment.
    /// </summary>
    Midi,             /* MIDI. extracodecdata is a pointer to an FMOD_MIDI_EXTRACODECDATA structure. */
    Mod,              /* Protracker / Fasttracker MOD. */
    Mpeg,             /* MP2/MP3 MPEG. */
    OggVorbis,        /* Ogg vorbis. */
    Playlist,         /* Information only from ASX/PLS/M3U/WAX playlists */
    Raw,              /* Raw PCM data. */
    S3m,              /* ScreamTracker 3. */
    User,             /* User created sound. */
    Wav,              /* Microsoft WAV. */
    Xm,               /* FastTracker 2 XM. */
    Xma,              /* Xbox360 XMA */
    AudioQueue,       /* iPhone hardware decoder, supports AAC, ALAC and MP3. extracodecdata is a pointer to an FMOD_AUDIOQUEUE_EXTRACODECDATA structure. */
    At9,              /* PS4 / PSVita ATRAC 9 format */
    Vorbis,           /* Vorbis */
    MediaFoundation,  /* Windows Media Foundation */
    Mediacodec,       /* Android MediaCodec */
    Fadpcm,           /* FMOD Adaptive Differential Pulse Code Modulation */
    Opus,             /* Opus */
    /// <summary>
    /// Max is a count and not a type.
    /// </summary>
    Max              /* Maximum number of sound types supported. */
}
