/*
 * Gives each native fmod export a compile-time name, so generated code can bind an entry point by
 * writing nameof on a member. Renaming or removing a member breaks every binding that uses it.
 * Each spelling must match the library's export exactly, because nameof yields the member name as
 * written. The numbers the compiler assigns by position play no part in that lookup.
 */
namespace Ellatix.FmodApi;

/// <summary>
/// Names of the native exports that the generated extensions bind through nameof.
/// </summary>
internal enum Entrypoints
{
    FMOD5_Sound_GetSystemObject,
    FMOD5_Sound_Lock,
    FMOD5_Sound_GetDefaults,
    FMOD5_Sound_Get3DMinMaxDistance,
    FMOD5_Sound_Get3DConeSettings,
    FMOD5_Sound_Get3DCustomRolloff,
    FMOD5_Sound_GetSubSound,
    FMOD5_Sound_GetSubSoundParent,
    FMOD5_Sound_GetLength,
    FMOD5_Sound_GetFormat,
    FMOD5_Sound_GetNumSubSounds,
    FMOD5_Sound_GetNumTags,
    FMOD5_Sound_GetTag,
    FMOD5_Sound_GetOpenState,
    FMOD5_Sound_ReadData,
    FMOD5_Sound_GetSoundGroup,
    FMOD5_Sound_GetNumSyncPoints,
    FMOD5_Sound_GetSyncPoint,
    FMOD5_Sound_GetSyncPointInfo,
    FMOD5_Sound_AddSyncPoint,
    FMOD5_Sound_GetMode,
    FMOD5_Sound_GetLoopCount,
    FMOD5_Sound_GetLoopPoints,
    FMOD5_Sound_GetMusicNumChannels,
    FMOD5_Sound_GetMusicChannelVolume,
    FMOD5_Sound_GetMusicSpeed,
    FMOD5_Sound_GetUserData,
    FMOD5_Channel_GetSystemObject,
    FMOD5_Channel_GetPaused,
    FMOD5_Channel_GetVolume,
    FMOD5_Channel_GetVolumeRamp,
    FMOD5_Channel_GetAudibility,
    FMOD5_Channel_GetPitch,
    FMOD5_Channel_GetMute,
    FMOD5_Channel_GetReverbProperties,
}
