#pragma warning disable

#nullable enable

#pragma warning disable 0649 // A field was never assigned to, and will always have its default value null

using System;
using System.Runtime.InteropServices;
using Ellatix.Strings;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

public static partial class Fmod
{
    public static void MemoryInitialize(nint poolMem, int poolLen, MemoryAllocCallbackPtr userAlloc, MemoryReallocCallbackPtr userRealloc, MemoryFreeCallbackPtr userFree, MemoryType memTypeFlags)
    {
        TryMemoryInitialize(poolMem, poolLen, userAlloc, userRealloc, userFree, memTypeFlags).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_Memory_GetStats")]
    public static unsafe partial Result TryMemoryGetStats(out int currentAlloced, out int maxAlloced, Bool32 blocking);
    public static void MemoryGetStats(out int currentAlloced, out int maxAlloced, Bool32 blocking)
    {
        TryMemoryGetStats(out currentAlloced, out maxAlloced, blocking).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_Debug_Initialize")]
    public static unsafe partial Result TryDebugInitialize(DebugFlags flags, DebugMode mode, DebugCallbackPtr callback, RefString8 fileName);
    public static void DebugInitialize(DebugFlags flags, DebugMode mode, DebugCallbackPtr callback, RefString8 fileName)
    {
        TryDebugInitialize(flags, mode, callback, fileName).Check();
    }
    public static void FileSetDiskBusy(int busy)
    {
        TryFileSetDiskBusy(busy).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_File_GetDiskBusy")]
    public static unsafe partial Result TryFileGetDiskBusy(out int busy);
    public static int FileGetDiskBusy()
    {
        TryFileGetDiskBusy(out var busy).Check();
        return busy;
    }
    public static void ThreadSetAttributes(ThreadType type, ThreadAffinity affinity, ThreadPriority priority, ThreadStackSize stackSize)
    {
        TryThreadSetAttributes(type, affinity, priority, stackSize).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Create")]
    public static unsafe partial Result TrySystemCreate(out FmodSystem system, uint headerVersion);
    public static FmodSystem SystemCreate(uint headerVersion)
    {
        TrySystemCreate(out var system, headerVersion).Check();
        return system;
    }
    public static void Release(this FmodSystem system)
    {
        TryRelease(system).Check();
    }
    public static void SetOutput(this FmodSystem system, OutputType output)
    {
        TrySetOutput(system, output).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetOutput")]
    public static unsafe partial Result TryGetOutput(this FmodSystem system, out OutputType output);
    public static OutputType GetOutput(this FmodSystem system)
    {
        TryGetOutput(system, out var output).Check();
        return output;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNumDrivers")]
    public static unsafe partial Result TryGetNumDrivers(this FmodSystem system, out int numDrivers);
    public static int GetNumDrivers(this FmodSystem system)
    {
        TryGetNumDrivers(system, out var numDrivers).Check();
        return numDrivers;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDriverInfo")]
    public static unsafe partial Result TryGetDriverInfo(this FmodSystem system, int id, byte* name, int nameLen, out Guid guid, out int systemRate, out SpeakerMode speakerMode, out int speakerModeChannels);
    public static unsafe void GetDriverInfo(this FmodSystem system, int id, byte* name, int nameLen, out Guid guid, out int systemRate, out SpeakerMode speakerMode, out int speakerModeChannels)
    {
        TryGetDriverInfo(system, id, name, nameLen, out guid, out systemRate, out speakerMode, out speakerModeChannels).Check();
    }
    public static void SetDriver(this FmodSystem system, int driver)
    {
        TrySetDriver(system, driver).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDriver")]
    public static unsafe partial Result TryGetDriver(this FmodSystem system, out int driver);
    public static int GetDriver(this FmodSystem system)
    {
        TryGetDriver(system, out var driver).Check();
        return driver;
    }
    public static void SetSoftwareChannels(this FmodSystem system, int numSoftwareChannels)
    {
        TrySetSoftwareChannels(system, numSoftwareChannels).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetSoftwareChannels")]
    public static unsafe partial Result TryGetSoftwareChannels(this FmodSystem system, out int numSoftwareChannels);
    public static int GetSoftwareChannels(this FmodSystem system)
    {
        TryGetSoftwareChannels(system, out var numSoftwareChannels).Check();
        return numSoftwareChannels;
    }
    public static void SetSoftwareFormat(this FmodSystem system, int sampleRate, SpeakerMode speakerMode, int numRawSpeakers)
    {
        TrySetSoftwareFormat(system, sampleRate, speakerMode, numRawSpeakers).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetSoftwareFormat")]
    public static unsafe partial Result TryGetSoftwareFormat(this FmodSystem system, out int sampleRate, out SpeakerMode speakerMode, out int numRawSpeakers);
    public static void GetSoftwareFormat(this FmodSystem system, out int sampleRate, out SpeakerMode speakerMode, out int numRawSpeakers)
    {
        TryGetSoftwareFormat(system, out sampleRate, out speakerMode, out numRawSpeakers).Check();
    }
    public static void SetDspBufferSize(this FmodSystem system, uint bufferLength, int numBuffers)
    {
        TrySetDspBufferSize(system, bufferLength, numBuffers).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDSPBufferSize")]
    public static unsafe partial Result TryGetDspBufferSize(this FmodSystem system, out uint bufferLength, out int numBuffers);
    public static void GetDspBufferSize(this FmodSystem system, out uint bufferLength, out int numBuffers)
    {
        TryGetDspBufferSize(system, out bufferLength, out numBuffers).Check();
    }
    public static void SetFileSystem(this FmodSystem system, FileOpenCallbackPtr userOpen, FileCloseCallbackPtr userClose, FileReadCallbackPtr userRead, FileSeekCallbackPtr userSeek, FileAsyncReadCallbackPtr userAsyncRead, FileAsyncCancelCallbackPtr userAsyncCancel, int blockAlign)
    {
        TrySetFileSystem(system, userOpen, userClose, userRead, userSeek, userAsyncRead, userAsyncCancel, blockAlign).Check();
    }
    public static void AttachFileSystem(this FmodSystem system, FileOpenCallbackPtr userOpen, FileCloseCallbackPtr userClose, FileReadCallbackPtr userRead, FileSeekCallbackPtr userSeek)
    {
        TryAttachFileSystem(system, userOpen, userClose, userRead, userSeek).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetAdvancedSettings")]
    public static unsafe partial Result TrySetAdvancedSettings(this FmodSystem system, in AdvancedSettings settings);
    public static void SetAdvancedSettings(this FmodSystem system, in AdvancedSettings settings)
    {
        TrySetAdvancedSettings(system, in settings).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetAdvancedSettings")]
    public static unsafe partial Result TryGetAdvancedSettings(this FmodSystem system, ref AdvancedSettings settings);
    public static unsafe AdvancedSettings GetAdvancedSettings(this FmodSystem system)
    {
        var settings = new AdvancedSettings { CbSize = sizeof(AdvancedSettings) };
        TryGetAdvancedSettings(system, ref settings).Check();
        return settings;
    }
    public static void SetCallback(this FmodSystem system, SystemCallbackPtr callback, SystemCallbackType callbackMask)
    {
        TrySetCallback(system, callback, callbackMask).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_SetPluginPath")]
    public static unsafe partial Result TrySetPluginPath(this FmodSystem system, RefString8 path);
    public static void SetPluginPath(this FmodSystem system, RefString8 path)
    {
        TrySetPluginPath(system, path).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_LoadPlugin")]
    public static unsafe partial Result TryLoadPlugin(this FmodSystem system, RefString8 fileName, out uint handle, uint priority);
    public static uint LoadPlugin(this FmodSystem system, RefString8 fileName, uint priority)
    {
        TryLoadPlugin(system, fileName, out var handle, priority).Check();
        return handle;
    }
    public static void UnloadPlugin(this FmodSystem system, uint handle)
    {
        TryUnloadPlugin(system, handle).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNumNestedPlugins")]
    public static unsafe partial Result TryGetNumNestedPlugins(this FmodSystem system, uint handle, out int count);
    public static int GetNumNestedPlugins(this FmodSystem system, uint handle)
    {
        TryGetNumNestedPlugins(system, handle, out var count).Check();
        return count;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNestedPlugin")]
    public static unsafe partial Result TryGetNestedPlugin(this FmodSystem system, uint handle, int index, out uint nestedHandle);
    public static uint GetNestedPlugin(this FmodSystem system, uint handle, int index)
    {
        TryGetNestedPlugin(system, handle, index, out var nestedHandle).Check();
        return nestedHandle;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetNumPlugins")]
    public static unsafe partial Result TryGetNumPlugins(this FmodSystem system, PluginType pluginType, out int numPlugins);
    public static int GetNumPlugins(this FmodSystem system, PluginType pluginType)
    {
        TryGetNumPlugins(system, pluginType, out var numPlugins).Check();
        return numPlugins;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetPluginHandle")]
    public static unsafe partial Result TryGetPluginHandle(this FmodSystem system, PluginType pluginType, int index, out uint handle);
    public static uint GetPluginHandle(this FmodSystem system, PluginType pluginType, int index)
    {
        TryGetPluginHandle(system, pluginType, index, out var handle).Check();
        return handle;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetPluginInfo")]
    public static unsafe partial Result TryGetPluginInfo(this FmodSystem system, uint handle, out PluginType pluginType, byte* name, int nameLen, out uint version);
    public static unsafe void GetPluginInfo(this FmodSystem system, uint handle, out PluginType pluginType, byte* name, int nameLen, out uint version)
    {
        TryGetPluginInfo(system, handle, out pluginType, name, nameLen, out version).Check();
    }
    public static void SetOutputByPlugin(this FmodSystem system, uint handle)
    {
        TrySetOutputByPlugin(system, handle).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetOutputByPlugin")]
    public static unsafe partial Result TryGetOutputByPlugin(this FmodSystem system, out uint handle);
    public static uint GetOutputByPlugin(this FmodSystem system)
    {
        TryGetOutputByPlugin(system, out var handle).Check();
        return handle;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_CreateDSPByPlugin")]
    public static unsafe partial Result TryCreateDspByPlugin(this FmodSystem system, uint handle, out Dsp dsp);
    public static Dsp CreateDspByPlugin(this FmodSystem system, uint handle)
    {
        TryCreateDspByPlugin(system, handle, out var dsp).Check();
        return dsp;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetDSPInfoByPlugin")]
    public static unsafe partial Result TryGetDspInfoByPlugin(this FmodSystem system, uint handle, out DspDescription* description);
    public static unsafe DspDescription* GetDspInfoByPlugin(this FmodSystem system, uint handle)
    {
        TryGetDspInfoByPlugin(system, handle, out var description).Check();
        return description;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_RegisterCodec")]
    public static unsafe partial Result TryRegisterCodec(this FmodSystem system, in CodecDescription description, out uint handle, uint priority);
    public static void RegisterCodec(this FmodSystem system, in CodecDescription description, out uint handle, uint priority)
    {
        TryRegisterCodec(system, in description, out handle, priority).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_RegisterDSP")]
    public static unsafe partial Result TryRegisterDsp(this FmodSystem system, in DspDescription description, out uint handle);
    public static uint RegisterDsp(this FmodSystem system, in DspDescription description)
    {
        TryRegisterDsp(system, in description, out var handle).Check();
        return handle;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_RegisterOutput")]
    public static unsafe partial Result TryRegisterOutput(this FmodSystem system, in OutputDescription description, out uint handle);
    public static uint RegisterOutput(this FmodSystem system, in OutputDescription description)
    {
        TryRegisterOutput(system, in description, out var handle).Check();
        return handle;
    }
    public static void Init(this FmodSystem system, int maxChannels, InitFlags flags, nint extraDriverData)
    {
        TryInit(system, maxChannels, flags, extraDriverData).Check();
    }
    public static void Close(this FmodSystem system)
    {
        TryClose(system).Check();
    }
    public static void Update(this FmodSystem system)
    {
        TryUpdate(system).Check();
    }
    public static void SetSpeakerPosition(this FmodSystem system, Speaker speaker, float x, float y, Bool32 active)
    {
        TrySetSpeakerPosition(system, speaker, x, y, active).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetSpeakerPosition")]
    public static unsafe partial Result TryGetSpeakerPosition(this FmodSystem system, Speaker speaker, out float x, out float y, out Bool32 active);
    public static void GetSpeakerPosition(this FmodSystem system, Speaker speaker, out float x, out float y, out Bool32 active)
    {
        TryGetSpeakerPosition(system, speaker, out x, out y, out active).Check();
    }
    public static void SetStreamBufferSize(this FmodSystem system, uint fileBufferSize, TimeUnit fileBufferSizeType)
    {
        TrySetStreamBufferSize(system, fileBufferSize, fileBufferSizeType).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_GetStreamBufferSize")]
    public static unsafe partial Result TryGetStreamBufferSize(this FmodSystem system, out uint fileBufferSize, out TimeUnit fileBufferSizeType);
    public static void GetStreamBufferSize(this FmodSystem system, out uint fileBufferSize, out TimeUnit fileBufferSizeType)
    {
        TryGetStreamBufferSize(system, out fileBufferSize, out fileBufferSizeType).Check();
    }
    public static void Set3dSettings(this FmodSystem system, float dopplerScale, float distanceFactor, float rolloffScale)
    {
        TrySet3dSettings(system, dopplerScale, distanceFactor, rolloffScale).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Get3DSettings")]
    public static unsafe partial Result TryGet3dSettings(this FmodSystem system, out float dopplerScale, out float distanceFactor, out float rolloffScale);
    public static void Get3dSettings(this FmodSystem system, out float dopplerScale, out float distanceFactor, out float rolloffScale)
    {
        TryGet3dSettings(system, out dopplerScale, out distanceFactor, out rolloffScale).Check();
    }
    public static void Set3dNumListeners(this FmodSystem system, int numListeners)
    {
        TrySet3dNumListeners(system, numListeners).Check();
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Get3DNumListeners")]
    public static unsafe partial Result TryGet3dNumListeners(this FmodSystem system, out int numListeners);
    public static int Get3dNumListeners(this FmodSystem system)
    {
        TryGet3dNumListeners(system, out var numListeners).Check();
        return numListeners;
    }
    [LibraryImport("fmod", EntryPoint = "FMOD5_System_Set3DListenerAttributes")]
    public static unsafe partial Result TrySet3dListenerAttributes(this FmodSystem system, int listener, in float3 pos, in float3 vel, in float3 forward, in float3 up);
    public static void Set3dListenerAttributes(this FmodSystem system, int listener, in float3 pos, in float3 vel, in float3 forward, in float3 up)
    {
        TrySet3dListenerAttributes(system, listener, in pos, in vel, in forward, in up).Check();
    }
}
