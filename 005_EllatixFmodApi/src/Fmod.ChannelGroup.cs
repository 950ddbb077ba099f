/*
 * Exposes FMOD channel-group calls as C# extension methods in two layers. The Try methods are
 * bound straight to the native FMOD5_ChannelGroup exports through LibraryImport and hand back the
 * native Result unchanged. The plain-named wrappers call the matching Try method and pass its
 * Result to Check. Getter wrappers read into a local out variable, run Check, then return that
 * local. No state is kept here: every call takes the channel group handle as its first argument
 * and forwards it to the native library named fmod.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

public static partial class Fmod
{
    /// <summary>
    /// Setter wrappers like this one forward their arguments unchanged to the matching Try method.
    /// Any range rule for the value is enforced on the native side, not in this code.
    /// </summary>
    public static void SetPaused(this ChannelGroup channelGroup, Bool32 paused) => TrySetPaused(channelGroup, paused).Check();
    /// <summary>
    /// LibraryImport generates the marshalling stub at build time. The out Bool32 travels as a
    /// pointer that the native call writes through, so Bool32 has to have the size and layout the
    /// export expects for its flag.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetPaused")] public static partial Result TryGetPaused(this ChannelGroup channelGroup, out Bool32 paused);
    /// <summary>
    /// Check runs on the status before paused is returned, so a failed Result reaches Check before
    /// the caller ever sees the value.
    /// </summary>
    public static Bool32 GetPaused(this ChannelGroup channelGroup) { TryGetPaused(channelGroup, out var paused).Check(); return paused; }
    public static void SetVolume(this ChannelGroup channelGroup, float volume) => TrySetVolume(channelGroup, volume).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetVolume")] public static partial Result TryGetVolume(this ChannelGroup channelGroup, out float volume);
    public static float GetVolume(this ChannelGroup channelGroup) { TryGetVolume(channelGroup, out var volume).Check(); return volume; }
    /// <summary>
    /// The flag only selects whether volume changes are ramped natively. It does not change the
    /// value that SetVolume stores.
    /// </summary>
    public static void SetVolumeRamp(this ChannelGroup channelGroup, Bool32 ramp) => TrySetVolumeRamp(channelGroup, ramp).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetVolumeRamp")] public static partial Result TryGetVolumeRamp(this ChannelGroup channelGroup, out Bool32 ramp);
    public static Bool32 GetVolumeRamp(this ChannelGroup channelGroup) { TryGetVolumeRamp(channelGroup, out var ramp).Check(); return ramp; }
    /// <summary>
    /// Audibility has only a getter pair in this file, so nothing here writes it. It is read back
    /// as a single float.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetAudibility")] public static partial Result TryGetAudibility(this ChannelGroup channelGroup, out float audibility);
    public static float GetAudibility(this ChannelGroup channelGroup) { TryGetAudibility(channelGroup, out var audibility).Check(); return audibility; }
    public static void SetPitch(this ChannelGroup channelGroup, float pitch) => TrySetPitch(channelGroup, pitch).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetPitch")] public static partial Result TryGetPitch(this ChannelGroup channelGroup, out float pitch);
    public static float GetPitch(this ChannelGroup channelGroup) { TryGetPitch(channelGroup, out var pitch).Check(); return pitch; }
    public static void SetMute(this ChannelGroup channelGroup, Bool32 mute) => TrySetMute(channelGroup, mute).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMute")] public static partial Result TryGetMute(this ChannelGroup channelGroup, out Bool32 mute);
    public static Bool32 GetMute(this ChannelGroup channelGroup) { TryGetMute(channelGroup, out var mute).Check(); return mute; }
    /// <summary>
    /// The instance argument picks which reverb instance the wet level belongs to.
    /// GetReverbProperties must be given the same instance number to read back that level.
    /// </summary>
    public static void SetReverbProperties(this ChannelGroup channelGroup, int instance, float wet) => TrySetReverbProperties(channelGroup, instance, wet).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetReverbProperties")] public static partial Result TryGetReverbProperties(this ChannelGroup channelGroup, int instance, out float wet);
    public static float GetReverbProperties(this ChannelGroup channelGroup, int instance) { TryGetReverbProperties(channelGroup, instance, out var wet).Check(); return wet; }
    public static void SetLowPassGain(this ChannelGroup channelGroup, float gain) => TrySetLowPassGain(channelGroup, gain).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetLowPassGain")] public static partial Result TryGetLowPassGain(this ChannelGroup channelGroup, out float gain);
    public static float GetLowPassGain(this ChannelGroup channelGroup) { TryGetLowPassGain(channelGroup, out var gain).Check(); return gain; }
    /// <summary>
    /// Mode crosses to native code by value as its underlying bits. Its members have to carry the
    /// same flag values the native export defines, or the wrong mode is applied.
    /// </summary>
    public static void SetMode(this ChannelGroup channelGroup, Mode mode) => TrySetMode(channelGroup, mode).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMode")] public static partial Result TryGetMode(this ChannelGroup channelGroup, out Mode mode);
    public static Mode GetMode(this ChannelGroup channelGroup) { TryGetMode(channelGroup, out var mode).Check(); return mode; }
    /// <summary>
    /// The callback pointer is handed over as is and may be invoked later from native code. The
    /// function it points at must therefore stay callable for as long as it is registered.
    /// </summary>
    public static void SetCallback(this ChannelGroup channelGroup, ChannelControlCallbackPtr callback) => TrySetCallback(channelGroup, callback).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_IsPlaying")] public static partial Result TryIsPlaying(this ChannelGroup channelGroup, out Bool32 isPlaying);
    public static Bool32 IsPlaying(this ChannelGroup channelGroup) { TryIsPlaying(channelGroup, out var isPlaying).Check(); return isPlaying; }
    public static void SetPan(this ChannelGroup channelGroup, float pan) => TrySetPan(channelGroup, pan).Check();
    /// <summary>
    /// The eight levels are passed positionally in the fixed speaker order shown. Swapping two
    /// arguments silently sends one speaker's level to another.
    /// </summary>
    public static void SetMixLevelsOutput(this ChannelGroup channelGroup, float frontLeft, float frontRight, float center, float lfe, float surroundLeft, float surroundRight, float backLeft, float backRight) => TrySetMixLevelsOutput(channelGroup, frontLeft, frontRight, center, lfe, surroundLeft, surroundRight, backLeft, backRight).Check();
    /// <summary>
    /// The wrapper neither copies levels nor checks numLevels against it. The caller owns the
    /// buffer and must keep at least numLevels floats readable for the length of the call.
    /// </summary>
    public static unsafe void SetMixLevelsInput(this ChannelGroup channelGroup, float* levels, int numLevels) => TrySetMixLevelsInput(channelGroup, levels, numLevels).Check();
    /// <summary>
    /// The matrix is read row by row per output channel, with inChannelHop as the row stride. For
    /// example, with 2 output channels, 6 input channels and a hop of 8, the level from input 3 to
    /// output 1 sits at index 1*8+3 = 11.
    /// </summary>
    public static unsafe void SetMixMatrix(this ChannelGroup channelGroup, float* matrix, int outChannels, int inChannels, int inChannelHop) => TrySetMixMatrix(channelGroup, matrix, outChannels, inChannels, inChannelHop).Check();
    /// <summary>
    /// The caller supplies the matrix buffer and its stride. The native call fills it using
    /// inChannelHop and reports the actual outChannels and inChannels through the out parameters,
    /// so the buffer must be sized for the largest shape expected.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetMixMatrix")] public static unsafe partial Result TryGetMixMatrix(this ChannelGroup channelGroup, float* matrix, out int outChannels, out int inChannels, int inChannelHop);
    public static unsafe void GetMixMatrix(this ChannelGroup channelGroup, float* matrix, out int outChannels, out int inChannels, int inChannelHop) => TryGetMixMatrix(channelGroup, matrix, out outChannels, out inChannels, inChannelHop).Check();
    /// <summary>
    /// Two 64-bit clock values come back: the group's own DSP clock and the clock of its parent.
    /// Both are written through out pointers by the native call.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSPClock")] public static partial Result TryGetDspClock(this ChannelGroup channelGroup, out ulong dspClock, out ulong parentClock);
    public static void GetDspClock(this ChannelGroup channelGroup, out ulong dspClock, out ulong parentClock) => TryGetDspClock(channelGroup, out dspClock, out parentClock).Check();
    /// <summary>
    /// The start and end values are DSP clock positions, the same unit that GetDspClock reports.
    /// The stopChannels flag is forwarded untouched.
    /// </summary>
    public static void SetDelay(this ChannelGroup channelGroup, ulong dspClockStart, ulong dspClockEnd, Bool32 stopChannels) => TrySetDelay(channelGroup, dspClockStart, dspClockEnd, stopChannels).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDelay")] public static partial Result TryGetDelay(this ChannelGroup channelGroup, out ulong dspClockStart, out ulong dspClockEnd, out Bool32 stopChannels);
    public static void GetDelay(this ChannelGroup channelGroup, out ulong dspClockStart, out ulong dspClockEnd, out Bool32 stopChannels) => TryGetDelay(channelGroup, out dspClockStart, out dspClockEnd, out stopChannels).Check();
    /// <summary>
    /// A fade point pairs a DSP clock position with a volume. The clock is normally derived from
    /// GetDspClock plus an offset, so the point lands relative to the current clock.
    /// </summary>
    public static void AddFadePoint(this ChannelGroup channelGroup, ulong dspClock, float volume) => TryAddFadePoint(channelGroup, dspClock, volume).Check();
    /// <summary>
    /// The arguments take the same clock-and-volume form as AddFadePoint and are forwarded
    /// unchanged to TrySetFadePointRamp.
    /// </summary>
    public static void SetFadePointRamp(this ChannelGroup channelGroup, ulong dspClock, float volume) => TrySetFadePointRamp(channelGroup, dspClock, volume).Check();
    /// <summary>
    /// Fade points between dspClockStart and dspClockEnd are removed natively. The wrapper passes
    /// both bounds through and adds no ordering check.
    /// </summary>
    public static void RemoveFadePoints(this ChannelGroup channelGroup, ulong dspClockStart, ulong dspClockEnd) => TryRemoveFadePoints(channelGroup, dspClockStart, dspClockEnd).Check();
    /// <summary>
    /// All three are raw caller-owned pointers forwarded without copying or validation. The point
    /// buffers must hold as many entries as numPoints allows while the call runs.
    /// </summary>
    public static unsafe void GetFadePoints(this ChannelGroup channelGroup, uint* numPoints, ulong* pointDspClock, float* pointVolume) => TryGetFadePoints(channelGroup, numPoints, pointDspClock, pointVolume).Check();
    /// <summary>
    /// The index selects a position in the group's DSP chain. Valid positions can be found with
    /// GetNumDsps, and an out-of-range index shows up only as a failed Result.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSP")] public static partial Result TryGetDsp(this ChannelGroup channelGroup, int index, out Dsp dsp);
    public static Dsp GetDsp(this ChannelGroup channelGroup, int index) { TryGetDsp(channelGroup, index, out var dsp).Check(); return dsp; }
    /// <summary>
    /// The index gives the position in the chain where dsp is inserted. Later DSPs shift, so
    /// indexes read earlier may no longer match.
    /// </summary>
    public static void AddDsp(this ChannelGroup channelGroup, int index, Dsp dsp) => TryAddDsp(channelGroup, index, dsp).Check();
    public static void RemoveDsp(this ChannelGroup channelGroup, Dsp dsp) => TryRemoveDsp(channelGroup, dsp).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetNumDSPs")] public static partial Result TryGetNumDsps(this ChannelGroup channelGroup, out int numDsps);
    public static int GetNumDsps(this ChannelGroup channelGroup) { TryGetNumDsps(channelGroup, out var numDsps).Check(); return numDsps; }
    /// <summary>
    /// Moving dsp to a new index reorders the chain. Indexes previously returned by GetDspIndex for
    /// other DSPs can change as a result.
    /// </summary>
    public static void SetDspIndex(this ChannelGroup channelGroup, Dsp dsp, int index) => TrySetDspIndex(channelGroup, dsp, index).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetDSPIndex")] public static partial Result TryGetDspIndex(this ChannelGroup channelGroup, Dsp dsp, out int index);
    public static int GetDspIndex(this ChannelGroup channelGroup, Dsp dsp) { TryGetDspIndex(channelGroup, dsp, out var index).Check(); return index; }
    /// <summary>
    /// The in float3 arguments are passed by reference, so the native side reads them through
    /// pointers. float3 must match the three-float vector layout the export expects.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DAttributes")] public static partial Result TrySet3dAttributes(this ChannelGroup channelGroup, in float3 pos, in float3 vel);
    public static void Set3dAttributes(this ChannelGroup channelGroup, in float3 pos, in float3 vel) => TrySet3dAttributes(channelGroup, pos, vel).Check();
    /// <summary>
    /// Position and velocity are written straight into the caller's float3 variables by the native
    /// call.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DAttributes")] public static partial Result TryGet3dAttributes(this ChannelGroup channelGroup, out float3 pos, out float3 vel);
    public static void Get3dAttributes(this ChannelGroup channelGroup, out float3 pos, out float3 vel) => TryGet3dAttributes(channelGroup, out pos, out vel).Check();
    /// <summary>
    /// Both distances are forwarded as a pair. Any ordering rule between minDistance and
    /// maxDistance is left to the native side.
    /// </summary>
    public static void Set3dMinMaxDistance(this ChannelGroup channelGroup, float minDistance, float maxDistance) => TrySet3dMinMaxDistance(channelGroup, minDistance, maxDistance).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DMinMaxDistance")] public static partial Result TryGet3dMinMaxDistance(this ChannelGroup channelGroup, out float minDistance, out float maxDistance);
    public static void Get3dMinMaxDistance(this ChannelGroup channelGroup, out float minDistance, out float maxDistance) => TryGet3dMinMaxDistance(channelGroup, out minDistance, out maxDistance).Check();
    /// <summary>
    /// The two cone angles and the outside volume are forwarded in this order. The getter returns
    /// them in the same order.
    /// </summary>
    public static void Set3dConeSettings(this ChannelGroup channelGroup, float insideConeAngle, float outsideConeAngle, float outsideVolume) => TrySet3dConeSettings(channelGroup, insideConeAngle, outsideConeAngle, outsideVolume).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DConeSettings")] public static partial Result TryGet3dConeSettings(this ChannelGroup channelGroup, out float insideConeAngle, out float outsideConeAngle, out float outsideVolume);
    public static void Get3dConeSettings(this ChannelGroup channelGroup, out float insideConeAngle, out float outsideConeAngle, out float outsideVolume) => TryGet3dConeSettings(channelGroup, out insideConeAngle, out outsideConeAngle, out outsideVolume).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Set3DConeOrientation")] public static partial Result TrySet3dConeOrientation(this ChannelGroup channelGroup, in float3 orientation);
    public static void Set3dConeOrientation(this ChannelGroup channelGroup, in float3 orientation) => TrySet3dConeOrientation(channelGroup, orientation).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DConeOrientation")] public static partial Result TryGet3dConeOrientation(this ChannelGroup channelGroup, out float3 orientation);
    public static float3 Get3dConeOrientation(this ChannelGroup channelGroup) { TryGet3dConeOrientation(channelGroup, out var orientation).Check(); return orientation; }
    /// <summary>
    /// points must stay valid for numPoints float3 entries. The wrapper passes the pointer itself
    /// rather than a copy of the curve.
    /// </summary>
    public static unsafe void Set3dCustomRolloff(this ChannelGroup channelGroup, float3* points, int numPoints) => TrySet3dCustomRolloff(channelGroup, points, numPoints).Check();
    /// <summary>
    /// The getter returns a pointer and a count rather than copying the curve into managed memory.
    /// The data behind points lives on the native side.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DCustomRolloff")] public static unsafe partial Result TryGet3dCustomRolloff(this ChannelGroup channelGroup, out float3* points, out int numPoints);
    public static unsafe void Get3dCustomRolloff(this ChannelGroup channelGroup, out float3* points, out int numPoints) => TryGet3dCustomRolloff(channelGroup, out points, out numPoints).Check();
    /// <summary>
    /// Direct and reverb occlusion are separate values and travel as two floats in this order.
    /// </summary>
    public static void Set3dOcclusion(this ChannelGroup channelGroup, float directOcclusion, float reverbOcclusion) => TrySet3dOcclusion(channelGroup, directOcclusion, reverbOcclusion).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DOcclusion")] public static partial Result TryGet3dOcclusion(this ChannelGroup channelGroup, out float directOcclusion, out float reverbOcclusion);
    public static void Get3dOcclusion(this ChannelGroup channelGroup, out float directOcclusion, out float reverbOcclusion) => TryGet3dOcclusion(channelGroup, out directOcclusion, out reverbOcclusion).Check();
    public static void Set3dSpread(this ChannelGroup channelGroup, float angle) => TrySet3dSpread(channelGroup, angle).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DSpread")] public static partial Result TryGet3dSpread(this ChannelGroup channelGroup, out float angle);
    public static float Get3dSpread(this ChannelGroup channelGroup) { TryGet3dSpread(channelGroup, out var angle).Check(); return angle; }
    /// <summary>
    /// The level is a single float forwarded unchanged. The matching getter returns it after Check.
    /// </summary>
    public static void Set3dLevel(this ChannelGroup channelGroup, float level) => TrySet3dLevel(channelGroup, level).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DLevel")] public static partial Result TryGet3dLevel(this ChannelGroup channelGroup, out float level);
    public static float Get3dLevel(this ChannelGroup channelGroup) { TryGet3dLevel(channelGroup, out var level).Check(); return level; }
    public static void Set3dDopplerLevel(this ChannelGroup channelGroup, float level) => TrySet3dDopplerLevel(channelGroup, level).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DDopplerLevel")] public static partial Result TryGet3dDopplerLevel(this ChannelGroup channelGroup, out float level);
    public static float Get3dDopplerLevel(this ChannelGroup channelGroup) { TryGet3dDopplerLevel(channelGroup, out var level).Check(); return level; }
    /// <summary>
    /// The custom flag, the custom level and the center frequency travel together. The getter
    /// reports all three even when custom is off.
    /// </summary>
    public static void Set3dDistanceFilter(this ChannelGroup channelGroup, Bool32 custom, float customLevel, float centerFreq) => TrySet3dDistanceFilter(channelGroup, custom, customLevel, centerFreq).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_Get3DDistanceFilter")] public static partial Result TryGet3dDistanceFilter(this ChannelGroup channelGroup, out Bool32 custom, out float customLevel, out float centerFreq);
    public static void Get3dDistanceFilter(this ChannelGroup channelGroup, out Bool32 custom, out float customLevel, out float centerFreq) => TryGet3dDistanceFilter(channelGroup, out custom, out customLevel, out centerFreq).Check();
    /// <summary>
    /// userData is stored as a pointer-sized value that neither this code nor Check interprets.
    /// Whatever it refers to stays the caller's to manage.
    /// </summary>
    public static void SetUserData(this ChannelGroup channelGroup, nint userData) => TrySetUserData(channelGroup, userData).Check();
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_GetUserData")] public static partial Result TryGetUserData(this ChannelGroup channelGroup, out nint userData);
    public static nint GetUserData(this ChannelGroup channelGroup) { TryGetUserData(channelGroup, out var userData).Check(); return userData; }
    /// <summary>
    /// Release forwards the handle to the native release call. The ChannelGroup value the caller
    /// holds is not changed by this wrapper.
    /// </summary>
    public static void Release(this ChannelGroup channelGroup) => TryRelease(channelGroup).Check();
    /// <summary>
    /// Adds group beneath channelGroup. propagateDspClock is forwarded as a flag, and the resulting
    /// DspConnection is written out alongside the raw Result, which the caller has to inspect
    /// itself since no Check runs here.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_ChannelGroup_AddGroup")] public static partial Result TryAddGroup(this ChannelGroup channelGroup, ChannelGroup group, Bool32 propagateDspClock, out DspConnection connection);
}
