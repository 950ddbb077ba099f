using System;
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Advanced settings
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct StudioAdvancedSettings {
    /// <summary>
    /// Set this to the struct size (32) before passing the struct in. The native side uses it to
    /// tell which layout it has been given, so a zero or stale value makes the call fail or be
    /// misread.
    /// </summary>
    [FieldOffset(0)]
    public int CbSize;
    /// <summary>
    /// These two fields are unsigned, so values above int.MaxValue are representable and negatives
    /// cannot be.
    /// </summary>
    [FieldOffset(4)]
    public uint CommandQueueSize;
    [FieldOffset(8)]
    public uint HandleInitialSize;
    /// <summary>
    /// This field is a signed int, unlike its unsigned neighbours, so the declared types must be
    /// kept as they are to preserve the 4-byte slots.
    /// </summary>
    [FieldOffset(12)]
    public int StudioUpdatePeriod;
    [FieldOffset(16)]
    public int IdleSampleDataPoolSize;
    /// <summary>
    /// This ends at offset 24. The 4 bytes from 20 to 24 hold this field, so no padding precedes
    /// the pointer.
    /// </summary>
    [FieldOffset(20)]
    public uint StreamingScheduleDelay;
    /// <summary>
    /// The struct is a fixed 32 bytes, and this pointer sits at offset 24 in the last 8 bytes. That
    /// layout only matches a 64-bit process. Moving the field or shrinking Size would misalign
    /// every native read past offset 24.
    /// </summary>
    [FieldOffset(24)]
    public unsafe byte* EncryptionKey;
}

/// <summary>
/// CPU usage information.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct StudioCpuUsage {
    /// <summary>
    /// The struct holds only this float at offset 0, matching the declared Size of 4.
    /// </summary>
    [FieldOffset(0)]
    public float Update;
}

/// <summary>
/// Drive Studio initialization.
/// </summary>
[Flags]
public enum StudioInitFlags : uint {
    /// <summary>
    /// This is zero, so OR-ing it in changes nothing. HasFlag(InitNormal) is true for every value,
    /// so test for it with equality instead.
    /// </summary>
    InitNormal = 0x00000000,
    /// <summary>
    /// Enables Live Update.
    /// </summary>
    InitLiveUpdate = 0x00000001,
    /// <summary>
    /// Load banks even if they reference plugins that have not been loaded.
    /// </summary>
    InitAllowMissingPlugins = 0x00000002,
    /// <summary>
    /// Enables synchronous update.Requires Studio::System::Update.
    /// </summary>
    InitSynchronousUpdate = 0x00000004,
    /// <summary>
    /// Defer timeline callbacks until during the call to Studio::System::Update.
    /// See remarks for more information.
    /// </summary>
    InitDeferredCallbacks = 0x00000008,
    /// <summary>
    /// Enable automatic loading of bank sample data when Studio::Bank::LoadSampleData is not used.
    /// </summary>
    InitLoadFromUpdate = 0x00000010,
    /// <summary>
    /// Enable tracking of memory allocated by the Studio API in the Memory_Tracking log channel.
    /// </summary>
    InitMemoryTracking = 0x00000020,
}

/// <summary>
/// Cdecl must match the native calling convention. A delegate handed to native code must stay
/// referenced on the managed side for as long as it is registered, or the garbage collector may
/// free it while native code can still call it. commandData and userData are pointer-sized, so they
/// hold addresses as they are.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result StudioSystemCallback(FmodStudioSystem system,
                                                   StudioSystemCallbackType type,
                                                   nint commandData,
                                                   nint userData);

/// <summary>
/// Studio System callback types.
/// </summary>
[Flags]
public enum StudioSystemCallbackType : uint {
    /// <summary>
    /// Each type is a distinct power of two, so types can be ORed into a registration mask. New
    /// members must take an unused single bit.
    /// </summary>
    SystemCallbackPreUpdate = 0x00000001,
    SystemCallbackPostUpdate = 0x00000002,
    SystemCallbackBankUnload = 0x00000004,
    SystemCallbackLiveUpdateConnected = 0x00000008,
    SystemCallbackLiveUpdateDisconnected = 0x00000010,
    /// <summary>
    /// This sets all 32 bits, including bits no named member uses. Masking with it therefore
    /// accepts any type the runtime reports, not only the five listed above.
    /// </summary>
    SystemCallbackAll = 0xFFFFFFFF,
}

/// <summary>
/// Timeline Marker properties.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct TimelineMarkerProperties {
    /// <summary>
    /// Marker name.
    /// </summary>
    [FieldOffset(0)]
    public unsafe byte* Name;
    /// <summary>
    /// Position in milliseconds.
    /// </summary>
    [FieldOffset(8)]
    public int Position;
}

/// <summary>
/// Timeline Beat properties.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct TimelineBeatProperties {
    /// <summary>
    /// Bar number.
    /// </summary>
    [FieldOffset(0)]
    public int Bar;
    /// <summary>
    /// Beat number.
    /// </summary>
    [FieldOffset(4)]
    public int Beat;
    /// <summary>
    /// Position in milliseconds.
    /// </summary>
    [FieldOffset(8)]
    public int Position;
    /// <summary>
    /// Tempo in beats per minute.
    /// </summary>
    [FieldOffset(12)]
    public float Tempo;
    /// <summary>
    /// Upper time signature number.
    /// </summary>
    [FieldOffset(16)]
    public int TimeSignatureUpper;
    /// <summary>
    /// Lower time signature number.
    /// </summary>
    [FieldOffset(20)]
    public int TimeSignatureLower;
}

/// <summary>
/// Timeline nested beat properties.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct TimelineNestedBeatProperties {
    /// <summary>
    /// GUID of nested event.
    /// </summary>
    [FieldOffset(0)]
    public Guid EventId;
    /// <summary>
    /// Timeline Beat properties of nested event.
    /// </summary>
    [FieldOffset(16)]
    public TimelineBeatProperties Properties;
}

/// <summary>
/// Programmer sound properties.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ProgrammerSoundProperties {
    /// <summary>
    /// Name given to the sound in the designer.
    /// </summary>
    [FieldOffset(0)]
    public unsafe byte* Name;

    /// <summary>
    /// Sound to play.
    /// </summary>
    [FieldOffset(8)]
    public Sound Sound;

    /// <summary>
    /// Subsound in the sound to play, pass -1 for no subsound.
    /// </summary>
    [FieldOffset(16)]
    public int SubsoundIndex;
}

/// <summary>
/// Plugin instance properties.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct PluginInstanceProperties {
    /// <summary>
    /// Name given to the plugin instance in the designer.
    /// </summary>
    [FieldOffset(0)]
    public unsafe byte* Name;

    /// <summary>
    /// DSP for the plugin instance.
    /// </summary>
    [FieldOffset(8)]
    public Dsp Dsp;
}

/// <summary>
/// Type of user property.
/// </summary>
public enum UserPropertyType : int {
    /// <summary>
    /// These values are read as the int at offset 8 of UserProperty, which selects the union field
    /// at offset 16. They must stay equal to the native numbering, or the wrong union member gets
    /// read.
    /// </summary>
    Integer = 0,
    Boolean = 1,
    Float = 2,
    String = 3,
}

/// <summary>
/// A user property attached to an event.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct UserProperty {
    /// <summary>
    /// Name of the user property.
    /// </summary>
    [FieldOffset(0)]
    public unsafe byte* Name;

    /// <summary>
    /// Type of the user property.
    /// </summary>
    [FieldOffset(8)]
    public UserPropertyType Type;

    /// <summary>
    /// Value of the user property if type is INTEGER.
    /// </summary>
    [FieldOffset(16)]
    public int IntValue;

    /// <summary>
    /// Value of the user property if type is BOOLEAN.
    /// </summary>
    [FieldOffset(16)]
    public bool BoolValue;

    /// <summary>
    /// Value of the user property if type is FLOAT.
    /// </summary>
    [FieldOffset(16)]
    public float FloatValue;

    /// <summary>
    /// Value of the user property if type is STRING.
    /// </summary>
    [FieldOffset(16)]
    public unsafe byte* StringValue;
}

/// <summary>
/// Stop mode.
/// </summary>
public enum StopMode {
    /// <summary>
    /// Allows AHDSR modulators to complete their release.
    /// </summary>
    AllowFadeout,
    /// <summary>
    /// Causes AHDSR modulators to skip their release stage.
    /// </summary>
    Immediate,
}

/// <summary>
/// Information describing a custom sound.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 248)]
public struct SoundInfo {
    /// <summary>
    /// Name With FMOD_CREATESOUNDEXINFO::fileoffset = 0, this can be a pointer to the file name Note that file names are assumed to be
    /// encoded as UTF-8. With FMOD_CREATESOUNDEXINFO::fileoffset != 0, this parameter is interpreted as a pointer to the
    /// in-memory file image for Studio::System::loadBankMemory Note that unlike Studio::System::loadBankMemory, the memory will
    /// be copied if the FMOD_LOAD_MEMORY_ALIGNED flag is not specified.
    /// </summary>
    [FieldOffset(0)]
    public unsafe byte* NameOrData;

    /// <summary>
    /// Mode flags that control how the sound should be read.
    /// </summary>
    [FieldOffset(8)]
    public Mode Mode;

    /// <summary>
    /// Extended information.
    /// </summary>
    [FieldOffset(16)]
    public CreateSoundExInfo ExInfo;

    /// <summary>
    /// Subsound in the sound to play, pass -1 for no subsound.
    /// </summary>
    [FieldOffset(240)]
    public int SubSoundIndex;
}
