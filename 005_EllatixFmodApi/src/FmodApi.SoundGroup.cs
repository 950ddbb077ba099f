/*
 * Wraps the native fmod sound-group calls as extension methods on SoundGroup handles. These cover
 * the audible limit and its behavior, mute fade speed, volume, stopping, naming, the enumeration
 * of sounds, the playing count and an attached user-data value. Every operation pairs a Try method
 * that returns the raw native Result with a plain method that forwards its arguments, passes the
 * Result to Check and returns the out value where there is one. Release, GetSystemObject and
 * GetName overload same-named methods for other handle types, and the receiver type selects
 * between them.
 */
namespace Ellatix.FmodApi;

using System.Runtime.InteropServices;

public static unsafe partial class Fmod
{
    public static void Release(this SoundGroup soundGroup)
    {
        TryRelease(soundGroup).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetSystemObject")]
    public static partial Result TryGetSystemObject(
        this SoundGroup soundGroup,
        out FmodSystem system
    );

    public static FmodSystem GetSystemObject(this SoundGroup soundGroup)
    {
        TryGetSystemObject(soundGroup, out var system).Check();
        return system;
    }

    public static void SetMaxAudible(this SoundGroup soundGroup, int maxAudible)
    {
        // maxAudible is forwarded without a range check; GetMaxAudible reads back the value the
        // native side holds.
        TrySetMaxAudible(soundGroup, maxAudible).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMaxAudible")]
    public static partial Result TryGetMaxAudible(
        this SoundGroup soundGroup,
        out int maxAudible
    );

    public static int GetMaxAudible(this SoundGroup soundGroup)
    {
        TryGetMaxAudible(soundGroup, out var maxAudible).Check();
        return maxAudible;
    }

    public static void SetMaxAudibleBehavior(
        this SoundGroup soundGroup,
        SoundGroupBehavior behavior
    )
    {
        // The behavior value is forwarded as given; it pairs with the limit set by SetMaxAudible
        // and is read back by GetMaxAudibleBehavior.
        TrySetMaxAudibleBehavior(soundGroup, behavior).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMaxAudibleBehavior")]
    public static partial Result TryGetMaxAudibleBehavior(
        this SoundGroup soundGroup,
        out SoundGroupBehavior behavior
    );

    public static SoundGroupBehavior GetMaxAudibleBehavior(this SoundGroup soundGroup)
    {
        TryGetMaxAudibleBehavior(soundGroup, out var behavior).Check();
        return behavior;
    }

    public static void SetMuteFadeSpeed(this SoundGroup soundGroup, float speed)
    {
        // speed is forwarded unchanged; GetMuteFadeSpeed reads back the value the native side
        // keeps.
        TrySetMuteFadeSpeed(soundGroup, speed).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetMuteFadeSpeed")]
    public static partial Result TryGetMuteFadeSpeed(
        this SoundGroup soundGroup,
        out float speed
    );

    public static float GetMuteFadeSpeed(this SoundGroup soundGroup)
    {
        TryGetMuteFadeSpeed(soundGroup, out var speed).Check();
        return speed;
    }

    public static void SetVolume(this SoundGroup soundGroup, float volume)
    {
        TrySetVolume(soundGroup, volume).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetVolume")]
    public static partial Result TryGetVolume(
        this SoundGroup soundGroup,
        out float volume
    );

    public static float GetVolume(this SoundGroup soundGroup)
    {
        TryGetVolume(soundGroup, out var volume).Check();
        return volume;
    }

    public static void Stop(this SoundGroup soundGroup)
    {
        // Stop takes only the handle, so any effect on the group's sounds happens inside the
        // native call.
        TryStop(soundGroup).Check();
    }

    public static void GetName(this SoundGroup soundGroup, byte* name, int nameLen)
    {
        // name is a caller-owned buffer of nameLen bytes; nothing is allocated here, so the caller
        // sizes the buffer and reads the bytes back.
        TryGetName(soundGroup, name, nameLen).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetNumSounds")]
    public static partial Result TryGetNumSounds(
        this SoundGroup soundGroup,
        out int numSounds
    );

    public static int GetNumSounds(this SoundGroup soundGroup)
    {
        TryGetNumSounds(soundGroup, out var numSounds).Check();
        return numSounds;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetSound")]
    public static partial Result TryGetSound(
        this SoundGroup soundGroup,
        int index,
        out Sound sound
    );

    public static Sound GetSound(this SoundGroup soundGroup, int index)
    {
        // The index is not checked here; GetNumSounds gives the count, so 5 sounds means indices 0
        // to 4.
        TryGetSound(soundGroup, index, out var sound).Check();
        return sound;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetNumPlaying")]
    public static partial Result TryGetNumPlaying(
        this SoundGroup soundGroup,
        out int numPlaying
    );

    public static int GetNumPlaying(this SoundGroup soundGroup)
    {
        TryGetNumPlaying(soundGroup, out var numPlaying).Check();
        return numPlaying;
    }

    public static void SetUserData(this SoundGroup soundGroup, nint userData)
    {
        // userData is an opaque pointer-sized value that this wrapper neither reads nor tracks, so
        // anything it refers to must be kept alive by the caller.
        TrySetUserData(soundGroup, userData).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_SoundGroup_GetUserData")]
    public static partial Result TryGetUserData(
        this SoundGroup soundGroup,
        out nint userData
    );

    public static nint GetUserData(this SoundGroup soundGroup)
    {
        // The nint is returned exactly as the native call wrote it; turning it back into a managed
        // object is left to the caller.
        TryGetUserData(soundGroup, out var userData).Check();
        return userData;
    }
}
