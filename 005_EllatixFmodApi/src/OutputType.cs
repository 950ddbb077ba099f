namespace Ellatix.FmodApi;

/// <summary>
/// Built in output types that can be used with System::setOutput.
///
/// This enumeration is sometimes passed in as the param argument of System::getOutputHandle to retrieve handles of internal interfaces.
/// </summary>
public enum OutputType : int
{
    /// <summary>
    /// Values are positional from 0, so the order must match the native enum exactly.
    /// </summary>
    Autodetect,  /* Picks the best output mode for the platform.  This is the default. */
    /// <summary>
    /// Unknown is only returned when querying the output type; it is not meant to be requested.
    /// </summary>
    Unknown,     /* All       - 3rd party plugin, unknown. This is for use with System::getOutput only. */
    NoSound,     /* All       - Writes to memory, can be used to get at mixed output buffer. */
    WavWriter,   /* All       - Writes output to a .wav file. */
    NoSoundNrt,  /* All       - Non-realtime version of FMOD_OUTPUTTYPE_NOSOUND. User can drive mixer with System::update at whatever rate they want. */
    WavWriterNrt,/* All       - Non-realtime version of FMOD_OUTPUTTYPE_WAVWRITER.  User can drive mixer with System::update at whatever rate they want. */
    Wasapi,      /* Win       - WASAPI (Windows Vista and above). */
    Asio,        /* Win       - ASIO 2.0. */
    Pulseaudio,  /* Linux     - PulseAudio. */
    Alsa,        /* Linux     - ALSA. */
    CoreAudio,   /* Mac/iOS   - Core Audio (Mac OSX and iOS). */
    /// <summary>
    /// Despite its name, AudioTrack selects the Java audio API, not the Android AudioTrack class.
    /// </summary>
    AudioTrack,  /* Android   - Java Audio API (Android 2.2 / API 8.0 and above, aka Froyo). Note: NOT AudioTrack as the name might suggest! */
    OpenSl,      /* Android   - OpenSL ES (Android 2.3 / API 9.0 and above, aka Gingerbread). */
    AudioOut,    /* PS4/PSVita - Audio Out. */
    Audio3d,     /* PS5       - Audio3d. */
    /// <summary>
    /// Webaudio is kept for value alignment, so removing it would shift AudioWorklet and every
    /// later member.
    /// </summary>
    Webaudio,    /* Web       - Web Audio (No longer works due to Google's changes regarding audio, user gesture and asm.js). */
    Nnaudio,     /* Switch    - NN Audio. */
    Winsonic,    /* Xbox      - Xbox Audio. */
    Aaudio,      /* Android   - AAudio (Android 8.0 / API 26.0 and above, aka Oreo). */
    AudioWorklet,/* Web       - Audio Worklet (supports SharedArrayBuffer) */
    Phase,       /* PS5       - Phase */
    Ohaudio,     /* OHOS      - Open Harmony Audio - only supports mix buffered and float format */
    /// <summary>
    /// Max is a count and not a selectable output.
    /// </summary>
    Max      /* Maximum number of output types supported. */
}
