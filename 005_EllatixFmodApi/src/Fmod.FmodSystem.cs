using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Strings;

namespace Ellatix.FmodApi;

public static partial class Fmod
{
    /// <inheritdoc cref="TryGet3dListenerAttributes(FmodSystem, int, out float3, out float3, out float3, out float3)"/>
    public static void Get3dListenerAttributes(this FmodSystem system, int listener, out float3 pos, out float3 vel, out float3 forward, out float3 up) => TryGet3dListenerAttributes(system, listener, out pos, out vel, out forward, out up).Check();

    /// <inheritdoc cref="TrySet3dRolloffCallback(FmodSystem, Rolloff3dCallbackPtr)"/>
    public static void Set3dRolloffCallback(this FmodSystem system, Rolloff3dCallbackPtr callback) => TrySet3dRolloffCallback(system, callback).Check();

    /// <inheritdoc cref="TryMixerSuspend(FmodSystem)"/>
    public static void MixerSuspend(this FmodSystem system) => TryMixerSuspend(system).Check();

    /// <inheritdoc cref="TryMixerResume(FmodSystem)"/>
    public static void MixerResume(this FmodSystem system) => TryMixerResume(system).Check();

    /// <inheritdoc cref="TryGetDefaultMixMatrix(FmodSystem, SpeakerMode, SpeakerMode, float*, int)"/>
    public static unsafe void GetDefaultMixMatrix(this FmodSystem system, SpeakerMode sourceSpeakerMode, SpeakerMode targetSpeakerMode, float* matrix, int matrixHop) => TryGetDefaultMixMatrix(system, sourceSpeakerMode, targetSpeakerMode, matrix, matrixHop).Check();

    /// <inheritdoc cref="TryGetSpeakerModeChannels(FmodSystem, SpeakerMode, out int)"/>
    public static int GetSpeakerModeChannels(this FmodSystem system, SpeakerMode mode) { TryGetSpeakerModeChannels(system, mode, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetVersion(FmodSystem, out uint, out uint)"/>
    public static void GetVersion(this FmodSystem system, out uint version, out uint buildnumber) => TryGetVersion(system, out version, out buildnumber).Check();

    /// <inheritdoc cref="TryGetOutputHandle(FmodSystem, out nint)"/>
    public static nint GetOutputHandle(this FmodSystem system) { TryGetOutputHandle(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetChannelsPlaying(FmodSystem, out int, out int)"/>
    public static void GetChannelsPlaying(this FmodSystem system, out int channels, out int realChannels) => TryGetChannelsPlaying(system, out channels, out realChannels).Check();

    /// <inheritdoc cref="TryGetCpuUsage(FmodSystem, out CpuUsage)"/>
    public static CpuUsage GetCpuUsage(this FmodSystem system) { TryGetCpuUsage(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetFileUsage(FmodSystem, out long, out long, out long)"/>
    public static void GetFileUsage(this FmodSystem system, out long sampleBytesRead, out long streamBytesRead, out long otherBytesRead) => TryGetFileUsage(system, out sampleBytesRead, out streamBytesRead, out otherBytesRead).Check();

    /// <inheritdoc cref="TryCreateSound(FmodSystem, RefString8, Mode, in CreateSoundExInfo, out Sound)"/>
    public static Sound CreateSound(this FmodSystem system, RefString8 nameOrData, Mode mode, in CreateSoundExInfo exInfo) { TryCreateSound(system, nameOrData, mode, in exInfo, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateStream(FmodSystem, RefString8, Mode, in CreateSoundExInfo, out Sound)"/>
    public static Sound CreateStream(this FmodSystem system, RefString8 nameOrData, Mode mode, in CreateSoundExInfo exInfo) { TryCreateStream(system, nameOrData, mode, in exInfo, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateDsp(FmodSystem, in DspDescription, out Dsp)"/>
    public static Dsp CreateDsp(this FmodSystem system, in DspDescription description) { TryCreateDsp(system, in description, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateDspByType(FmodSystem, DspType, out Dsp)"/>
    public static Dsp CreateDspByType(this FmodSystem system, DspType type) { TryCreateDspByType(system, type, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateChannelGroup(FmodSystem, RefString8, out ChannelGroup)"/>
    public static ChannelGroup CreateChannelGroup(this FmodSystem system, RefString8 name) { TryCreateChannelGroup(system, name, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateSoundGroup(FmodSystem, RefString8, out SoundGroup)"/>
    public static SoundGroup CreateSoundGroup(this FmodSystem system, RefString8 name) { TryCreateSoundGroup(system, name, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateReverb3d(FmodSystem, out Reverb3d)"/>
    public static Reverb3d CreateReverb3d(this FmodSystem system) { TryCreateReverb3d(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryPlaySound(FmodSystem, Sound, ChannelGroup, Bool32, out Channel)"/>
    public static Channel PlaySound(this FmodSystem system, Sound sound, ChannelGroup channelGroup, Bool32 paused) { TryPlaySound(system, sound, channelGroup, paused, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryPlayDsp(FmodSystem, Dsp, ChannelGroup, Bool32, out Channel)"/>
    public static Channel PlayDsp(this FmodSystem system, Dsp dsp, ChannelGroup channelGroup, Bool32 paused) { TryPlayDsp(system, dsp, channelGroup, paused, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetChannel(FmodSystem, int, out Channel)"/>
    public static Channel GetChannel(this FmodSystem system, int channelId) { TryGetChannel(system, channelId, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetDspInfoByType(FmodSystem, DspType, out DspDescription*)"/>
    public static unsafe DspDescription* GetDspInfoByType(this FmodSystem system, DspType type) { TryGetDspInfoByType(system, type, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetMasterChannelGroup(FmodSystem, out ChannelGroup)"/>
    public static ChannelGroup GetMasterChannelGroup(this FmodSystem system) { TryGetMasterChannelGroup(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetMasterSoundGroup(FmodSystem, out SoundGroup)"/>
    public static SoundGroup GetMasterSoundGroup(this FmodSystem system) { TryGetMasterSoundGroup(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryAttachChannelGroupToPort(FmodSystem, PortType, PortIndex, ChannelGroup, Bool32)"/>
    public static void AttachChannelGroupToPort(this FmodSystem system, PortType portType, PortIndex portIndex, ChannelGroup channelGroup, Bool32 passThru) => TryAttachChannelGroupToPort(system, portType, portIndex, channelGroup, passThru).Check();

    /// <inheritdoc cref="TryDetachChannelGroupFromPort(FmodSystem, ChannelGroup)"/>
    public static void DetachChannelGroupFromPort(this FmodSystem system, ChannelGroup channelGroup) => TryDetachChannelGroupFromPort(system, channelGroup).Check();

    /// <inheritdoc cref="TrySetReverbProperties(FmodSystem, int, in ReverbProperties)"/>
    public static void SetReverbProperties(this FmodSystem system, int instance, in ReverbProperties prop) => TrySetReverbProperties(system, instance, in prop).Check();

    /// <inheritdoc cref="TryGetReverbProperties(FmodSystem, int, out ReverbProperties)"/>
    public static ReverbProperties GetReverbProperties(this FmodSystem system, int instance) { TryGetReverbProperties(system, instance, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryLockDsp(FmodSystem)"/>
    public static void LockDsp(this FmodSystem system) => TryLockDsp(system).Check();

    /// <inheritdoc cref="TryUnlockDsp(FmodSystem)"/>
    public static void UnlockDsp(this FmodSystem system) => TryUnlockDsp(system).Check();

    /// <inheritdoc cref="TryGetRecordNumDrivers(FmodSystem, out int, out int)"/>
    public static void GetRecordNumDrivers(this FmodSystem system, out int numDrivers, out int numConnected) => TryGetRecordNumDrivers(system, out numDrivers, out numConnected).Check();

    /// <inheritdoc cref="TryGetRecordDriverInfo(FmodSystem, int, byte*, int, out Guid, out int, out SpeakerMode, out int, out DriverState)"/>
    public static unsafe void GetRecordDriverInfo(this FmodSystem system, int id, byte* name, int nameLen, out Guid guid, out int systemRate, out SpeakerMode speakerMode, out int speakerModeChannels, out DriverState state) => TryGetRecordDriverInfo(system, id, name, nameLen, out guid, out systemRate, out speakerMode, out speakerModeChannels, out state).Check();

    /// <inheritdoc cref="TryGetRecordPosition(FmodSystem, int, out uint)"/>
    public static uint GetRecordPosition(this FmodSystem system, int id) { TryGetRecordPosition(system, id, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryRecordStart(FmodSystem, int, Sound, Bool32)"/>
    public static void RecordStart(this FmodSystem system, int id, Sound sound, Bool32 loop) => TryRecordStart(system, id, sound, loop).Check();

    /// <inheritdoc cref="TryRecordStop(FmodSystem, int)"/>
    public static void RecordStop(this FmodSystem system, int id) => TryRecordStop(system, id).Check();

    /// <inheritdoc cref="TryIsRecording(FmodSystem, int, out Bool32)"/>
    public static Bool32 IsRecording(this FmodSystem system, int id) { TryIsRecording(system, id, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryCreateGeometry(FmodSystem, int, int, out Geometry)"/>
    public static Geometry CreateGeometry(this FmodSystem system, int maxPolygons, int maxVertices) { TryCreateGeometry(system, maxPolygons, maxVertices, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TrySetGeometrySettings(FmodSystem, float)"/>
    public static void SetGeometrySettings(this FmodSystem system, float maxWorldSize) => TrySetGeometrySettings(system, maxWorldSize).Check();

    /// <inheritdoc cref="TryGetGeometrySettings(FmodSystem, out float)"/>
    public static float GetGeometrySettings(this FmodSystem system) { TryGetGeometrySettings(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryLoadGeometry(FmodSystem, void*, int, out Geometry)"/>
    public static unsafe Geometry LoadGeometry(this FmodSystem system, void* data, int dataSize) { TryLoadGeometry(system, data, dataSize, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryGetGeometryOcclusion(FmodSystem, in float3, in float3, out float, out float)"/>
    public static void GetGeometryOcclusion(this FmodSystem system, in float3 listener, in float3 source, out float direct, out float reverb) => TryGetGeometryOcclusion(system, in listener, in source, out direct, out reverb).Check();

    /// <inheritdoc cref="TrySetNetworkProxy(FmodSystem, RefString8)"/>
    public static void SetNetworkProxy(this FmodSystem system, RefString8 proxy) => TrySetNetworkProxy(system, proxy).Check();

    /// <inheritdoc cref="TryGetNetworkProxy(FmodSystem, byte*, int)"/>
    public static unsafe void GetNetworkProxy(this FmodSystem system, byte* proxy, int proxyLen) => TryGetNetworkProxy(system, proxy, proxyLen).Check();

    /// <inheritdoc cref="TrySetNetworkTimeout(FmodSystem, int)"/>
    public static void SetNetworkTimeout(this FmodSystem system, int timeOut) => TrySetNetworkTimeout(system, timeOut).Check();

    /// <inheritdoc cref="TryGetNetworkTimeout(FmodSystem, out int)"/>
    public static int GetNetworkTimeout(this FmodSystem system) { TryGetNetworkTimeout(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TrySetUserData(FmodSystem, nint)"/>
    public static void SetUserData(this FmodSystem system, nint userData) => TrySetUserData(system, userData).Check();

    /// <inheritdoc cref="TryGetUserData(FmodSystem, out nint)"/>
    public static nint GetUserData(this FmodSystem system) { TryGetUserData(system, out var returnVar).Check(); return returnVar; }

    /// <inheritdoc cref="TryRelease(Sound)"/>
    public static void Release(this Sound sound) => TryRelease(sound).Check();

    /// <inheritdoc cref="TryGet3dListenerAttributes(FmodSystem, int, out float3, out float3, out float3, out float3)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Get3DListenerAttributes")]
    public static unsafe partial Result TryGet3dListenerAttributes(this FmodSystem system, int listener, out float3 pos, out float3 vel, out float3 forward, out float3 up);

    /// <inheritdoc cref="TryGetSpeakerModeChannels(FmodSystem, SpeakerMode, out int)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetSpeakerModeChannels")]
    public static unsafe partial Result TryGetSpeakerModeChannels(this FmodSystem system, SpeakerMode mode, out int channels);

    /// <inheritdoc cref="TryGetVersion(FmodSystem, out uint, out uint)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetVersion")]
    public static unsafe partial Result TryGetVersion(this FmodSystem system, out uint version, out uint buildnumber);

    /// <inheritdoc cref="TryGetOutputHandle(FmodSystem, out nint)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetOutputHandle")]
    public static unsafe partial Result TryGetOutputHandle(this FmodSystem system, out nint handle);

    /// <inheritdoc cref="TryGetChannelsPlaying(FmodSystem, out int, out int)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetChannelsPlaying")]
    public static unsafe partial Result TryGetChannelsPlaying(this FmodSystem system, out int channels, out int realChannels);

    /// <inheritdoc cref="TryGetCpuUsage(FmodSystem, out CpuUsage)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetCPUUsage")]
    public static unsafe partial Result TryGetCpuUsage(this FmodSystem system, out CpuUsage usage);

    /// <inheritdoc cref="TryGetFileUsage(FmodSystem, out long, out long, out long)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetFileUsage")]
    public static unsafe partial Result TryGetFileUsage(this FmodSystem system, out long sampleBytesRead, out long streamBytesRead, out long otherBytesRead);

    /// <inheritdoc cref="TryCreateSound(FmodSystem, RefString8, Mode, in CreateSoundExInfo, out Sound)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateSound")]
    public static unsafe partial Result TryCreateSound(this FmodSystem system, RefString8 nameOrData, Mode mode, in CreateSoundExInfo exInfo, out Sound sound);

    /// <inheritdoc cref="TryCreateStream(FmodSystem, RefString8, Mode, in CreateSoundExInfo, out Sound)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateStream")]
    public static unsafe partial Result TryCreateStream(this FmodSystem system, RefString8 nameOrData, Mode mode, in CreateSoundExInfo exInfo, out Sound sound);

    /// <inheritdoc cref="TryCreateDsp(FmodSystem, in DspDescription, out Dsp)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateDSP")]
    public static unsafe partial Result TryCreateDsp(this FmodSystem system, in DspDescription description, out Dsp dsp);

    /// <inheritdoc cref="TryCreateDspByType(FmodSystem, DspType, out Dsp)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateDSPByType")]
    public static unsafe partial Result TryCreateDspByType(this FmodSystem system, DspType type, out Dsp dsp);

    /// <inheritdoc cref="TryCreateChannelGroup(FmodSystem, RefString8, out ChannelGroup)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateChannelGroup")]
    public static unsafe partial Result TryCreateChannelGroup(this FmodSystem system, RefString8 name, out ChannelGroup channelGroup);

    /// <inheritdoc cref="TryCreateSoundGroup(FmodSystem, RefString8, out SoundGroup)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateSoundGroup")]
    public static unsafe partial Result TryCreateSoundGroup(this FmodSystem system, RefString8 name, out SoundGroup soundGroup);

    /// <inheritdoc cref="TryCreateReverb3d(FmodSystem, out Reverb3d)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateReverb3D")]
    public static unsafe partial Result TryCreateReverb3d(this FmodSystem system, out Reverb3d reverb);

    /// <inheritdoc cref="TryPlaySound(FmodSystem, Sound, ChannelGroup, Bool32, out Channel)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_PlaySound")]
    public static unsafe partial Result TryPlaySound(this FmodSystem system, Sound sound, ChannelGroup channelGroup, Bool32 paused, out Channel channel);

    /// <inheritdoc cref="TryPlayDsp(FmodSystem, Dsp, ChannelGroup, Bool32, out Channel)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_PlayDSP")]
    public static unsafe partial Result TryPlayDsp(this FmodSystem system, Dsp dsp, ChannelGroup channelGroup, Bool32 paused, out Channel channel);

    /// <inheritdoc cref="TryGetChannel(FmodSystem, int, out Channel)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetChannel")]
    public static unsafe partial Result TryGetChannel(this FmodSystem system, int channelId, out Channel channel);

    /// <inheritdoc cref="TryGetDspInfoByType(FmodSystem, DspType, out DspDescription*)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDSPInfoByType")]
    public static unsafe partial Result TryGetDspInfoByType(this FmodSystem system, DspType type, out DspDescription* description);

    /// <inheritdoc cref="TryGetMasterChannelGroup(FmodSystem, out ChannelGroup)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetMasterChannelGroup")]
    public static unsafe partial Result TryGetMasterChannelGroup(this FmodSystem system, out ChannelGroup channelGroup);

    /// <inheritdoc cref="TryGetMasterSoundGroup(FmodSystem, out SoundGroup)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetMasterSoundGroup")]
    public static unsafe partial Result TryGetMasterSoundGroup(this FmodSystem system, out SoundGroup soundGroup);

    /// <inheritdoc cref="TrySetReverbProperties(FmodSystem, int, in ReverbProperties)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetReverbProperties")]
    public static unsafe partial Result TrySetReverbProperties(this FmodSystem system, int instance, in ReverbProperties prop);

    /// <inheritdoc cref="TryGetReverbProperties(FmodSystem, int, out ReverbProperties)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetReverbProperties")]
    public static unsafe partial Result TryGetReverbProperties(this FmodSystem system, int instance, out ReverbProperties prop);

    /// <inheritdoc cref="TryGetRecordNumDrivers(FmodSystem, out int, out int)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetRecordNumDrivers")]
    public static unsafe partial Result TryGetRecordNumDrivers(this FmodSystem system, out int numDrivers, out int numConnected);

    /// <inheritdoc cref="TryGetRecordDriverInfo(FmodSystem, int, byte*, int, out Guid, out int, out SpeakerMode, out int, out DriverState)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetRecordDriverInfo")]
    public static unsafe partial Result TryGetRecordDriverInfo(this FmodSystem system, int id, byte* name, int nameLen, out Guid guid, out int systemRate, out SpeakerMode speakerMode, out int speakerModeChannels, out DriverState state);

    /// <inheritdoc cref="TryGetRecordPosition(FmodSystem, int, out uint)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetRecordPosition")]
    public static unsafe partial Result TryGetRecordPosition(this FmodSystem system, int id, out uint position);

    /// <inheritdoc cref="TryIsRecording(FmodSystem, int, out Bool32)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_IsRecording")]
    public static unsafe partial Result TryIsRecording(this FmodSystem system, int id, out Bool32 recording);

    /// <inheritdoc cref="TryCreateGeometry(FmodSystem, int, int, out Geometry)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateGeometry")]
    public static unsafe partial Result TryCreateGeometry(this FmodSystem system, int maxPolygons, int maxVertices, out Geometry geometry);

    /// <inheritdoc cref="TryGetGeometrySettings(FmodSystem, out float)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetGeometrySettings")]
    public static unsafe partial Result TryGetGeometrySettings(this FmodSystem system, out float maxWorldSize);

    /// <inheritdoc cref="TryLoadGeometry(FmodSystem, void*, int, out Geometry)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_LoadGeometry")]
    public static unsafe partial Result TryLoadGeometry(this FmodSystem system, void* data, int dataSize, out Geometry geometry);

    /// <inheritdoc cref="TryGetGeometryOcclusion(FmodSystem, in float3, in float3, out float, out float)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetGeometryOcclusion")]
    public static unsafe partial Result TryGetGeometryOcclusion(this FmodSystem system, in float3 listener, in float3 source, out float direct, out float reverb);

    /// <inheritdoc cref="TrySetNetworkProxy(FmodSystem, RefString8)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetNetworkProxy")]
    public static unsafe partial Result TrySetNetworkProxy(this FmodSystem system, RefString8 proxy);

    /// <inheritdoc cref="TryGetNetworkTimeout(FmodSystem, out int)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNetworkTimeout")]
    public static unsafe partial Result TryGetNetworkTimeout(this FmodSystem system, out int timeOut);

    /// <inheritdoc cref="TryGetUserData(FmodSystem, out nint)"/>
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetUserData")]
    public static unsafe partial Result TryGetUserData(this FmodSystem system, out nint userData);
}
