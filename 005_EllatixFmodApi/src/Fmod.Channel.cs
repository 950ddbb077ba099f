/*
 * Exposes the native fmod library's per-channel and channel group calls as extension methods on
 * Channel and ChannelGroup. Each native entry point is bound by a LibraryImport declaration whose
 * name starts with Try; it returns the native Result and writes its outputs through out, in or raw
 * pointer parameters. A wrapper of the same name without the prefix calls it, passes the Result to
 * Check and, for getters, returns the value the call wrote only after that. The wrappers keep no
 * state of their own, so each call goes straight to the native side with the handle it was given,
 * and calls may come in any order.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

#pragma warning disable CS8981

namespace Ellatix.FmodApi;

public static partial class Fmod
{
    #region Channels

    /// <summary>
    /// Returns the float that TryGetReverbProperties writes for the given reverb instance. The
    /// instance number is passed through unchanged and nothing here checks its range.
    /// </summary>
    public static float GetReverbProperties(this Channel channel, int instance)
    {
        TryGetReverbProperties(channel, instance, out var reverbPropertyIndex).Check();
        return reverbPropertyIndex;
    }

    /// <summary>
    /// The gain reaches TrySetLowPassGain exactly as given; this wrapper does no range check of its
    /// own.
    /// </summary>
    public static void SetLowPassGain(this Channel channel, float gain)
    {
        TrySetLowPassGain(channel, gain).Check();
    }

    #region Imports

    /// <summary>
    /// Native getter: the generated marshalling stub hands the native call a place to write gain.
    /// SkipLocalsInit stops that stub from zero-filling its stack locals before the call.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetLowPassGain")]
    [SkipLocalsInit]
    public static partial Result TryGetLowPassGain(this Channel channel, out float gain);

    /// <summary>
    /// Reads the channel's low-pass gain through TryGetLowPassGain and returns it only once Check
    /// has seen the Result.
    /// </summary>
    public static float GetLowPassGain(this Channel channel)
    {
        TryGetLowPassGain(channel, out var reverbPropertyIndex).Check();
        return reverbPropertyIndex;
    }

    /// <summary>
    /// The Mode value is forwarded as is, so whatever combination the caller builds is what the
    /// native side receives.
    /// </summary>
    public static void SetMode(this Channel channel, Mode mode)
    {
        TrySetMode(channel, mode).Check();
    }

    /// <summary>
    /// Mode is written through the out parameter, so the native side, not this code, decides its
    /// value.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetMode")]
    [SkipLocalsInit]
    public static partial Result TryGetMode(this Channel channel, out Mode mode);

    public static Mode GetMode(this Channel channel)
    {
        TryGetMode(channel, out var mode).Check();
        return mode;
    }

    /// <summary>
    /// The callback pointer is handed over as is and this wrapper keeps no reference to it, so
    /// keeping its target alive is left to the caller.
    /// </summary>
    public static void SetCallback(this Channel channel, ChannelControlCallbackPtr callback)
    {
        TrySetCallback(channel, callback).Check();
    }

    /// <summary>
    /// The playing state comes back as Bool32, written directly by the native call.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_IsPlaying")]
    [SkipLocalsInit]
    public static partial Result TryIsPlaying(this Channel channel, out Bool32 isPlaying);

    /// <summary>
    /// Returns Bool32 rather than bool, so callers convert or compare it themselves.
    /// </summary>
    public static Bool32 IsPlaying(this Channel channel)
    {
        TryIsPlaying(channel, out var isPlaying).Check();
        return isPlaying;
    }

    public static void SetPan(this Channel channel, float pan)
    {
        TrySetPan(channel, pan).Check();
    }

    /// <summary>
    /// Takes one level per speaker in the order front left, front right, center, LFE, surround
    /// left, surround right, back left and back right. All eight go to TrySetMixLevelsOutput in
    /// that same order, so swapping two arguments sends a level to the wrong speaker.
    /// </summary>
    public static void SetMixLevelsOutput(
        this Channel channel,
        float frontLeft,
        float frontRight,
        float center,
        float lfe,
        float surroundLeft,
        float surroundRight,
        float backLeft,
        float backRight)
    {
        TrySetMixLevelsOutput(channel, frontLeft, frontRight, center, lfe, surroundLeft, surroundRight, backLeft,
            backRight).Check();
    }

    /// <summary>
    /// Only the raw pointer and numLevels are passed on. levels must therefore point to at least
    /// numLevels floats that stay valid for the duration of the call, and nothing here checks
    /// either value.
    /// </summary>
    public static unsafe void SetMixLevelsInput(this Channel channel, float* levels, int numLevels)
    {
        TrySetMixLevelsInput(channel, levels, numLevels).Check();
    }

    /// <summary>
    /// The matrix pointer, both channel counts and inChannelHop are forwarded unchanged. No buffer
    /// size travels with them, so the caller must allocate a buffer that fits the layout these
    /// numbers describe.
    /// </summary>
    public static unsafe void SetMixMatrix(this Channel channel, float* matrix, int outChannels, int inChannels,
        int inChannelHop)
    {
        TrySetMixMatrix(channel, matrix, outChannels, inChannels, inChannelHop).Check();
    }

    /// <summary>
    /// The caller owns and sizes matrix. outChannels and inChannels come back through out
    /// parameters, while inChannelHop is an input, so the read uses the hop the caller chose.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetMixMatrix")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetMixMatrix(this Channel channel, float* matrix, out int outChannels,
        out int inChannels, int inChannelHop);

    /// <summary>
    /// Thin wrapper. The counts returned through outChannels and inChannels tell the caller how
    /// much of its matrix buffer the native call filled.
    /// </summary>
    public static unsafe void GetMixMatrix(this Channel channel, float* matrix, out int outChannels, out int inChannels,
        int inChannelHop)
    {
        TryGetMixMatrix(channel, matrix, out outChannels, out inChannels, inChannelHop).Check();
    }

    // Scheduling and Timing API

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetDSPClock")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetDspClock(this Channel channel, out ulong dspClock,
        out ulong parentClock);

    /// <summary>
    /// Both clocks come from one native call, so dspClock and parentClock describe the same moment
    /// rather than two separate queries.
    /// </summary>
    public static void GetDspClock(this Channel channel, out ulong dspClock, out ulong parentClock)
    {
        TryGetDspClock(channel, out dspClock, out parentClock).Check();
    }

    /// <summary>
    /// dspClockStart and dspClockEnd are ulong clock values of the kind GetDspClock reads. A start
    /// can therefore be built from a reading plus an offset: a parentClock of 1000000 plus 48000
    /// gives 1048000.
    /// </summary>
    public static void SetDelay(
        this Channel channel,
        ulong dspClockStart,
        ulong dspClockEnd,
        Bool32 stopChannels
    )
    {
        TrySetDelay(channel, dspClockStart, dspClockEnd, stopChannels).Check();
    }

    /// <summary>
    /// All three delay settings come back from a single native call through out parameters.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetDelay")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetDelay(
        this Channel channel,
        out ulong dspClockStart,
        out ulong dspClockEnd,
        out Bool32 stopChannels
    );

    /// <summary>
    /// Reads the start clock, end clock and stopChannels flag in one call and checks the Result.
    /// Each out value keeps whatever the native call wrote.
    /// </summary>
    public static void GetDelay(
        this Channel channel,
        out ulong dspClockStart,
        out ulong dspClockEnd,
        out Bool32 stopChannels
    )
    {
        TryGetDelay(channel, out dspClockStart, out dspClockEnd, out stopChannels).Check();
    }

    /// <summary>
    /// Adds one fade point per call, keyed by a DSP clock value and carrying a volume. Several
    /// points need several calls.
    /// </summary>
    public static void AddFadePoint(this Channel channel, ulong dspClock, float volume)
    {
        TryAddFadePoint(channel, dspClock, volume).Check();
    }

    /// <summary>
    /// Forwards the clock value and target volume to TrySetFadePointRamp unchanged.
    /// </summary>
    public static void SetFadePointRamp(this Channel channel, ulong dspClock, float volume)
    {
        TrySetFadePointRamp(channel, dspClock, volume).Check();
    }

    /// <summary>
    /// Both clock bounds are forwarded as given. Their order is not checked here, so a start later
    /// than the end reaches the native side unchanged.
    /// </summary>
    public static void RemoveFadePoints(this Channel channel, ulong dspClockStart, ulong dspClockEnd)
    {
        TryRemoveFadePoints(channel, dspClockStart, dspClockEnd).Check();
    }

    /// <summary>
    /// numPoints, pointDspClock and pointVolume are raw caller-owned pointers passed through
    /// untouched. The two arrays carry no length, so they must hold as many entries as the count
    /// the call works with.
    /// </summary>
    public static unsafe void GetFadePoints(this Channel channel, uint* numPoints, ulong* pointDspClock,
        float* pointVolume)
    {
        TryGetFadePoints(channel, numPoints, pointDspClock, pointVolume).Check();
    }

    // DSP effects

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetDSP")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetDsp(this Channel channel, int index, out Dsp dsp);

    /// <summary>
    /// Returns the Dsp handle the native call reports at the given index. The index is not
    /// range-checked here.
    /// </summary>
    public static Dsp GetDsp(this Channel channel, int index)
    {
        TryGetDsp(channel, index, out var dsp).Check();
        return dsp;
    }

    /// <summary>
    /// Note the argument order, index then dsp, which is the reverse of SetDspIndex.
    /// </summary>
    public static void AddDsp(this Channel channel, int index, Dsp dsp)
    {
        TryAddDsp(channel, index, dsp).Check();
    }

    /// <summary>
    /// Removes by handle rather than by index, so the caller needs the Dsp value, for example one
    /// returned by GetDsp.
    /// </summary>
    public static void RemoveDsp(this Channel channel, Dsp dsp)
    {
        TryRemoveDsp(channel, dsp).Check();
    }

    /// <summary>
    /// Native count of DSPs on the channel, written through the out parameter.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetNumDSPs")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetNumDsps(this Channel channel, out int numDsps);

    /// <summary>
    /// The returned count lets a caller bound a loop over GetDsp.
    /// </summary>
    public static int GetNumDsps(this Channel channel)
    {
        TryGetNumDsps(channel, out var numDsps).Check();
        return numDsps;
    }

    /// <summary>
    /// Takes dsp before index, the opposite order from AddDsp, so swapping the two calls' arguments
    /// will not compile.
    /// </summary>
    public static void SetDspIndex(this Channel channel, Dsp dsp, int index)
    {
        TrySetDspIndex(channel, dsp, index).Check();
    }

    /// <summary>
    /// Looks up the position of a known Dsp handle in the channel's chain.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetDSPIndex")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetDspIndex(this Channel channel, Dsp dsp, out int index);

    /// <summary>
    /// The inverse of GetDsp: it maps a handle back to the index that the native side reports.
    /// </summary>
    public static int GetDspIndex(this Channel channel, Dsp dsp)
    {
        TryGetDspIndex(channel, dsp, out var index).Check();
        return index;
    }

    // 3D sound

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DAttributes")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySet3dAttributes(this Channel channel, in float3 pos, in float3 vel);

    /// <summary>
    /// pos and vel are passed by readonly reference, so the caller's vectors cannot be changed by
    /// this path.
    /// </summary>
    public static void Set3dAttributes(this Channel channel, in float3 pos, in float3 vel)
    {
        TrySet3dAttributes(channel, in pos, in vel).Check();
    }

    /// <summary>
    /// Position and velocity come back together from one native call as float3 values.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DAttributes")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dAttributes(this Channel channel, out float3 pos, out float3 vel);

    public static void Get3dAttributes(this Channel channel, out float3 pos, out float3 vel)
    {
        TryGet3dAttributes(channel, out pos, out vel).Check();
    }

    /// <summary>
    /// Both distances are forwarded as given. Nothing here checks that minDistance is below
    /// maxDistance.
    /// </summary>
    public static void Set3dMinMaxDistance(this Channel channel, float minDistance, float maxDistance)
    {
        TrySet3dMinMaxDistance(channel, minDistance, maxDistance).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DMinMaxDistance")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dMinMaxDistance(this Channel channel, out float minDistance,
        out float maxDistance);

    public static void Get3dMinMaxDistance(this Channel channel, out float minDistance, out float maxDistance)
    {
        TryGet3dMinMaxDistance(channel, out minDistance, out maxDistance).Check();
    }

    /// <summary>
    /// Forwards the two cone angles and the outside volume in that order.
    /// </summary>
    public static void Set3dConeSettings(this Channel channel, float insideConeAngle, float outsideConeAngle,
        float outsideVolume)
    {
        TrySet3dConeSettings(channel, insideConeAngle, outsideConeAngle, outsideVolume).Check();
    }

    /// <summary>
    /// All three cone settings are read in one native call.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DConeSettings")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dConeSettings(this Channel channel, out float insideConeAngle,
        out float outsideConeAngle, out float outsideVolume);

    public static void Get3dConeSettings(this Channel channel, out float insideConeAngle, out float outsideConeAngle,
        out float outsideVolume)
    {
        TryGet3dConeSettings(channel, out insideConeAngle, out outsideConeAngle, out outsideVolume).Check();
    }

    /// <summary>
    /// The orientation is passed by readonly reference, like the 3D position and velocity.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Set3DConeOrientation")]
    [SkipLocalsInit]
    public static unsafe partial Result TrySet3dConeOrientation(this Channel channel, in float3 orientation);

    public static void Set3dConeOrientation(this Channel channel, in float3 orientation)
    {
        TrySet3dConeOrientation(channel, in orientation).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DConeOrientation")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dConeOrientation(this Channel channel, out float3 orientation);

    /// <summary>
    /// Returns the float3 orientation only after Check has seen the Result.
    /// </summary>
    public static float3 Get3dConeOrientation(this Channel channel)
    {
        TryGet3dConeOrientation(channel, out var orientation).Check();
        return orientation;
    }

    /// <summary>
    /// Only the pointer and numPoints cross over here. The points must stay valid for as long as
    /// the native side uses them, because this wrapper keeps no copy.
    /// </summary>
    public static unsafe void Set3dCustomRolloff(this Channel channel, float3* points, int numPoints)
    {
        TrySet3dCustomRolloff(channel, points, numPoints).Check();
    }

    /// <summary>
    /// The native call writes back a pointer, not an array, along with the point count.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DCustomRolloff")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dCustomRolloff(this Channel channel, out float3* points,
        out int numPoints);

    /// <summary>
    /// No points are read or copied here. Callers index from the returned pointer up to numPoints
    /// and do not own that memory through this code.
    /// </summary>
    public static unsafe void Get3dCustomRolloff(this Channel channel, out float3* points, out int numPoints)
    {
        TryGet3dCustomRolloff(channel, out points, out numPoints).Check();
    }

    /// <summary>
    /// Direct and reverb occlusion are forwarded in that order as two separate floats.
    /// </summary>
    public static void Set3dOcclusion(this Channel channel, float directOcclusion, float reverbOcclusion)
    {
        TrySet3dOcclusion(channel, directOcclusion, reverbOcclusion).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DOcclusion")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dOcclusion(this Channel channel, out float directOcclusion,
        out float reverbOcclusion);

    /// <summary>
    /// Reads both occlusion values in one call.
    /// </summary>
    public static void Get3dOcclusion(this Channel channel, out float directOcclusion, out float reverbOcclusion)
    {
        TryGet3dOcclusion(channel, out directOcclusion, out reverbOcclusion).Check();
    }

    /// <summary>
    /// The spread angle is forwarded unchanged.
    /// </summary>
    public static void Set3dSpread(this Channel channel, float angle)
    {
        TrySet3dSpread(channel, angle).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DSpread")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dSpread(this Channel channel, out float angle);

    public static float Get3dSpread(this Channel channel)
    {
        TryGet3dSpread(channel, out var angle).Check();
        return angle;
    }

    /// <summary>
    /// The 3D level is forwarded unchanged; this wrapper enforces no range.
    /// </summary>
    public static void Set3dLevel(this Channel channel, float level)
    {
        TrySet3dLevel(channel, level).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DLevel")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dLevel(this Channel channel, out float level);

    public static float Get3dLevel(this Channel channel)
    {
        TryGet3dLevel(channel, out var level).Check();
        return level;
    }

    /// <summary>
    /// The Doppler level is forwarded unchanged.
    /// </summary>
    public static void Set3dDopplerLevel(this Channel channel, float level)
    {
        TrySet3dDopplerLevel(channel, level).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DDopplerLevel")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dDopplerLevel(this Channel channel, out float level);

    public static float Get3dDopplerLevel(this Channel channel)
    {
        TryGet3dDopplerLevel(channel, out var level).Check();
        return level;
    }

    /// <summary>
    /// Sends the custom flag together with its level and center frequency in one call. The two
    /// floats are passed even when custom is off.
    /// </summary>
    public static void Set3dDistanceFilter(this Channel channel, Bool32 custom, float customLevel, float centerFreq)
    {
        TrySet3dDistanceFilter(channel, custom, customLevel, centerFreq).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_Get3DDistanceFilter")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGet3dDistanceFilter(this Channel channel, out Bool32 custom,
        out float customLevel, out float centerFreq);

    /// <summary>
    /// Reads the flag, level and center frequency together, so the three values describe one
    /// setting.
    /// </summary>
    public static void Get3dDistanceFilter(this Channel channel, out Bool32 custom, out float customLevel,
        out float centerFreq)
    {
        TryGet3dDistanceFilter(channel, out custom, out customLevel, out centerFreq).Check();
    }

    /// <summary>
    /// Stored as a plain IntPtr. This code neither pins nor tracks whatever the pointer refers to,
    /// so its lifetime belongs to the caller.
    /// </summary>
    public static void SetUserData(this Channel channel, IntPtr userData)
    {
        TrySetUserData(channel, userData).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetUserData")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetUserData(this Channel channel, out IntPtr userData);

    /// <summary>
    /// Returns the raw IntPtr the native call reports, which is the kind of value that SetUserData
    /// stores.
    /// </summary>
    public static IntPtr GetUserData(this Channel channel)
    {
        TryGetUserData(channel, out var userData).Check();
        return userData;
    }

    /// <summary>
    /// The frequency is forwarded unchanged.
    /// </summary>
    public static void SetFrequency(this Channel channel, float frequency)
    {
        TrySetFrequency(channel, frequency).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetFrequency")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetFrequency(this Channel channel, out float frequency);

    public static float GetFrequency(this Channel channel)
    {
        TryGetFrequency(channel, out var frequency).Check();
        return frequency;
    }

    /// <summary>
    /// The priority value is forwarded as given, with no range check here.
    /// </summary>
    public static void SetPriority(this Channel channel, int priority)
    {
        TrySetPriority(channel, priority).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetPriority")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPriority(this Channel channel, out int priority);

    public static int GetPriority(this Channel channel)
    {
        TryGetPriority(channel, out var priority).Check();
        return priority;
    }

    /// <summary>
    /// postYpe selects the unit in which position is measured. A value set in one TimeUnit is only
    /// comparable with a read in that same TimeUnit.
    /// </summary>
    public static void SetPosition(this Channel channel, uint position, TimeUnit postYpe)
    {
        TrySetPosition(channel, position, postYpe).Check();
    }

    /// <summary>
    /// Unlike position, postYpe is an input, so the caller chooses the unit of the value returned.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetPosition")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetPosition(this Channel channel, out uint position, TimeUnit postYpe);

    public static uint GetPosition(this Channel channel, TimeUnit postYpe)
    {
        TryGetPosition(channel, out var position, postYpe).Check();
        return position;
    }

    /// <summary>
    /// Moves the channel under the given group handle through TrySetChannelGroup.
    /// </summary>
    public static void SetChannelGroup(this Channel channel, ChannelGroup channelGroup)
    {
        TrySetChannelGroup(channel, channelGroup).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetChannelGroup")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetChannelGroup(this Channel channel, out ChannelGroup channelGroup);

    /// <summary>
    /// Returns the ChannelGroup handle that the native side reports for this channel.
    /// </summary>
    public static ChannelGroup GetChannelGroup(this Channel channel)
    {
        TryGetChannelGroup(channel, out var channelGroup).Check();
        return channelGroup;
    }

    /// <summary>
    /// The loop count is forwarded as a signed int unchanged.
    /// </summary>
    public static void SetLoopCount(this Channel channel, int loopCount)
    {
        TrySetLoopCount(channel, loopCount).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetLoopCount")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetLoopCount(this Channel channel, out int loopCount);

    public static int GetLoopCount(this Channel channel)
    {
        TryGetLoopCount(channel, out var loopCount).Check();
        return loopCount;
    }

    /// <summary>
    /// Each loop point has its own TimeUnit, so start and end may be given in different units.
    /// </summary>
    public static void SetLoopPoints(this Channel channel, uint loopStart, TimeUnit loopStartType, uint loopEnd,
        TimeUnit loopEndType)
    {
        TrySetLoopPoints(channel, loopStart, loopStartType, loopEnd, loopEndType).Check();
    }

    /// <summary>
    /// Both TimeUnit arguments are inputs that choose the unit of each returned point, so start and
    /// end can come back in different units.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetLoopPoints")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetLoopPoints(this Channel channel, out uint loopStart,
        TimeUnit loopStartType, out uint loopEnd, TimeUnit loopEndType);

    /// <summary>
    /// Passes the caller's two units through and returns both points via out parameters once Check
    /// has seen the Result.
    /// </summary>
    public static void GetLoopPoints(this Channel channel, out uint loopStart, TimeUnit loopStartType, out uint loopEnd,
        TimeUnit loopEndType)
    {
        TryGetLoopPoints(channel, out loopStart, loopStartType, out loopEnd, loopEndType).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_IsVirtual")]
    [SkipLocalsInit]
    public static unsafe partial Result TryIsVirtual(this Channel channel, out Bool32 isVirtual);

    /// <summary>
    /// Returns the virtual state as Bool32, as IsPlaying does for the playing state.
    /// </summary>
    public static Bool32 IsVirtual(this Channel channel)
    {
        TryIsVirtual(channel, out var isVirtual).Check();
        return isVirtual;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetCurrentSound")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetCurrentSound(this Channel channel, out Sound sound);

    /// <summary>
    /// Returns the Sound handle the native call reports for this channel.
    /// </summary>
    public static Sound GetCurrentSound(this Channel channel)
    {
        TryGetCurrentSound(channel, out var sound).Check();
        return sound;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_Channel_GetIndex")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetIndex(this Channel channel, out int index);

    /// <summary>
    /// Returns the index the native call writes for this channel.
    /// </summary>
    public static int GetIndex(this Channel channel)
    {
        TryGetIndex(channel, out var index).Check();
        return index;
    }

    #endregion

    #region Channel Groups

    /// <summary>
    /// This import is declared on ChannelGroup rather than Channel and writes back an FmodSystem
    /// handle.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetSystemObject")]
    [SkipLocalsInit]
    public static unsafe partial Result TryGetSystemObject(this ChannelGroup channelGroup, out FmodSystem system);

    /// <summary>
    /// Returns the FmodSystem handle reported for the group, after Check.
    /// </summary>
    public static FmodSystem GetSystemObject(this ChannelGroup channelGroup)
    {
        TryGetSystemObject(channelGroup, out var system).Check();
        return system;
    }

    /// <summary>
    /// TryStop is called with the group handle and its Result is checked. Nothing comes back to the
    /// caller.
    /// </summary>
    public static void Stop(this ChannelGroup channelGroup)
    {
        TryStop(channelGroup).Check();
    }

    #endregion

    #endregion
}
