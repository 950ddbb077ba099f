namespace Ellatix.FmodApi;

/// <summary>
/// Sound description bitfields, bitwise OR them together for loading and describing sounds.
/// </summary>
[Flags]
public enum Mode : uint
{
    /// <summary>
    /// Zero sets no bit, so testing (mode &amp; Default) is always false; compare the whole value
    /// against zero instead.
    /// </summary>
    Default = 0x00000000,
/* Values for FMOD_MODE */
    LoopOff = 0x00000001,          /* For non looping sounds. (DEFAULT).  Overrides FMOD_LOOP_NORMAL / FMOD_LOOP_BIDI. */
    /// <summary>
    /// LoopOff, LoopNormal and LoopBidi are separate bits, and LoopOff takes precedence if more
    /// than one of them is set.
    /// </summary>
    LoopNormal = 0x00000002,          /* For forward looping sounds. */
    LoopBidi = 0x00000004,          /* For bidirectional looping sounds. (only works on software mixed static sounds). */
    /// <summary>
    /// The _2d and _3d names carry a leading underscore because a C# identifier cannot start with a
    /// digit.
    /// </summary>
    _2d = 0x00000008,          /* For non-3d sounds. (DEFAULT). */
    _3d = 0x00000010,          /* For 3d sounds. */
    CreateStream = 0x00000080,          /* Playback from this sound will be via streaming.  A pcm stream is created, or compressed stream if FMOD_CREATECOMPRESSEDSAMPLE is used. */
    CreateSample = 0x00000100,          /* Playback from this sound will be from memory as a pcm sample.  FMOD_CREATESAMPLE is the default for sounds loaded with Sound::Create, a compressed stream is possible with FMOD_CREATECOMPRESSEDSAMPLE. */
    CreateCompressedSample = 0x00000200,          /* Opens the sound as a compressed sample if possible and wraps a Sound object around the compressed waveform, otherwise falls back to a stream object.  If FMOD_CREATESTREAM is also used, which is the default when creating sounds for playback with Sound::Create, then a compressed stream is required as the format is not supported as a sample. If FMOD_CREATECOMPRESSEDSAMPLE is used in combination with FMOD_OPENRAW, FMOD_FORCEMONO and FMOD_NONBLOCKING then the compressed sample will remain interleaved. */
    OpenUser = 0x00000400,          /* Opens a user created static sample or stream. Use System::SetUserData to initialize the format. */
    OpenMemory = 0x00000800,          /* "name_or_data" will be interpreted as a pointer to memory instead of filename for creating sounds. */
    /// <summary>
    /// This flag sits out of bit order, at bit 28, so scanning the list for the next free bit is
    /// not a reliable way to pick values.
    /// </summary>
    OpenMemoryPoint = 0x10000000,          /* Will pin FMOD_OPENMEMORY to the point in memory provided, it cannot move or reallocate or the sound will produce corrupt audio. Compressed sources are not supported right now one exception are wav files, flac files and other file formats which are uncompressed or do not go through the compression path. */
    OpenRaw = 0x00001000,          /* Will ignore file format and treat as raw pcm.  User may need to declare if data is FMOD_SIGNED or FMOD_UNSIGNED. */
    OpenOnly = 0x00002000,          /* Just open the file, dont prebuffer or read.  Good for fast opens for info, or when FMOD_NONBLOCKING is used with FMOD_OPENUSER or FMOD_OPENMEMORY. */
    AccurateTime = 0x00004000,          /* For System::createSound - for accurate Sound::getLength / Channel::setPosition on VBR MP3, AAC and MOD/S3M/XM/IT/MIDI files.  Scans file first, so takes longer to open. FMOD_OPENONLY does not affect this. */
    MpegSearch = 0x00008000,          /* For corrupted / bad MP3 files.  This will search all an mp3 stream is valid for to make sure it is a proper mp3 stream. includes Sync search. */
    NonBlocking = 0x00010000,          /* For opening sounds and getting streamed subsounds (seeking) asyncronously.  Use Sound::getOpenState to poll the state of the sound as it opens or retrieves the subsound in the background. */
    Unique = 0x00020000,          /* Unique sound, can only be played one at a time */
    _3dHeadRelative = 0x00040000,          /* Make the sound's position, velocity and orientation relative to the listener. */
    _3dWorldRelative = 0x00080000,          /* Make the sound's position, velocity and orientation absolute (relative to the world). (DEFAULT) */
    /// <summary>
    /// The five rolloff bits are spread over bits 20 to 23 and bit 26, and they are meant to be
    /// used one at a time.
    /// </summary>
    _3dInverseRolloff = 0x00100000,          /* This sound will follow the inverse rolloff model where mindistance = full volume, maxdistance = where sound stops attenuating, and rolloff is fixed according to the global rolloff factor.  (DEFAULT) */
    _3dLinearRolloff = 0x00200000,          /* This sound will follow a linear rolloff model where mindistance = full volume, maxdistance = silence. */
    _3dLinearSquareRolloff = 0x00400000,          /* This sound will follow a linear-square rolloff model where mindistance = full volume, maxdistance = silence. Rolloffscale is ignored. */
    _3dInverseTaperedRolloff = 0x00800000,          /* This sound will follow the inverse rolloff model at distances close to mindistance and a linear-square rolloff close to maxdistance. */
    _3dCustomRolloff = 0x04000000,          /* This sound will follow a rolloff model defined by Sound::set3DCustomRolloff / Channel::set3DCustomRolloff. */
    _3dIgnoreGeometry = 0x40000000,          /* Is not affect by geometry occlusion.  If not specified in Sound::setMode, or Channel::setMode, the flag is cleared and it is affected by geometry again. */
    IgnoreTags = 0x02000000,          /* Skips id3v2/asf/etc tag checks when opening a sound, to reduce seek/read overhead when opening files (helps with CD performance). */
    LowMem = 0x08000000,          /* Removes some features from samples to give a lower memory overhead, like Sound::getName. */
    /// <summary>
    /// This is bit 31, which is why the enum is backed by uint rather than int.
    /// </summary>
    VirtualPlayFromStart = 0x80000000 /* Sounds that are marked as FMOD_VIRTUAL_PLAYFROMSTART even when they are not audible will play from the beginning with the same time offset instead of skipping. */
}
