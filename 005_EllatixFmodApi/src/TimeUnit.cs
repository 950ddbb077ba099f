namespace Ellatix.FmodApi;

/// <summary>
/// Position time units used to allow selective use of sound position commands.
///
/// These can be used bitwise to give a combination of info, e.g. position of a repeating pattern time: FMOD_TIMEUNIT_PATTERN | FMOD_TIMEUNIT_PATTERN_ORDER | FMOD_TIMEUNIT_PATTERN_ROW.
/// </summary>
[Flags]
public enum TimeUnit : uint
{
    /// <summary>
    /// These are individual bits, but the mod units alone are meant to be combined.
    /// </summary>
    Ms = 0x00000001,  /* Milliseconds. */
    /// <summary>
    /// Pcm is milliseconds × rate / 1000; for example, 500 ms at 48000 Hz gives 24000 samples.
    /// </summary>
    Pcm = 0x00000002,  /* PCM samples, related to milliseconds * samplerate / 1000. */
    /// <summary>
    /// PcmBytes is samples × channels × bytes per sample; for example, 24000 × 2 × 2 gives 96000.
    /// </summary>
    PcmBytes = 0x00000004,  /* Bytes, related to PCM samples * channels * datawidth (ie 16bit = 2 bytes). */
    RawBytes = 0x00000008,  /* Raw file bytes of (compressed) sound data (does not include headers).  Only used by Sound::getLength and Channel::getPosition.*/
    PcmFraction = 0x00000010,  /* Fractions of 1 PCM sample.  Unsigned int range 0 to 0xFFFFFFFF.  Used for sub-sample granularity for DSP purposes. */
    /// <summary>
    /// ModOrder, ModRow and ModPattern start at bit 8, which leaves a gap after PcmFraction at bit
    /// 4.
    /// </summary>
    ModOrder = 0x00000100,  /* MOD/S3M/XM/IT. Order in a sequenced module format.  Use Sound::getFormat to determine the format. */
    ModRow = 0x00000200,  /* MOD/S3M/XM/IT. Current row in a sequenced module format. */
    ModPattern = 0x00000400,  /* MOD/S3M/XM/IT. Current pattern in a sequenced module format. */
}
