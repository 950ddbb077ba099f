/*
 * Declares the managed mirror of a native FMOD interface. It has three kinds of members: cdecl
 * delegates that native code can call, explicit-layout structs whose byte offsets match the native
 * records, and enums used as parameter indices, modes and bit masks. DspDescription and
 * CodecDescription give native code counts, names and callback slots. CodecState gives a codec its
 * wave format and a CodecStateFunctions table of helper routines. Every pointer-sized field sits
 * on an 8-byte offset, so the layouts assume 8-byte pointers. A wrong offset, Size or enum value
 * still compiles, but native code then reads the wrong bytes.
 */
using System;
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.FmodApi;

/// <summary>
/// Cdecl sets the native calling convention for the call. A delegate instance marshalled to native
/// code must stay referenced on the managed side for as long as native code may call it. Otherwise
/// the garbage collector can reclaim it and leave native code with a dangling function pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result ChannelControlCallback(ChannelControl channelControl, ChannelControlType controlType, ChannelControlCallbackType callbackType, nint commandData1, nint commandData2);

/// <summary>
/// The byte* parameters here and in the delegates below are raw native character pointers, not
/// managed strings, so the receiving method has to decode them itself.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint CodecAllocFunc(uint size, uint align, byte* file, int line);

/// <summary>
/// Every codec callback takes the CodecState pointer first, which is how it reaches PluginData, the
/// wave format and the helper table declared further down.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecCloseCallback(CodecState* codecsTate);

/// <summary>
/// Byte counts, sizes and positions come back through the uint* out parameters, while the returned
/// Result reports only the status of the call.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecFileReadFunc(CodecState* codecsTate, nint buffer, uint sizeBytes, uint* bytesRead);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecFileSeekFunc(CodecState* codecsTate, uint pos, CodecSeekMethod method);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecFileSizeFunc(CodecState* codecsTate, uint* size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecFileTellFunc(CodecState* codecsTate, uint* pos);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void CodecFreeFunc(nint ptr, byte* file, int line);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecGetLengthCallback(CodecState* codecsTate, uint* length, TimeUnit lengthType);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecGetPositionCallback(CodecState* codecsTate, uint* position, TimeUnit postYpe);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecGetWaveFormatCallback(CodecState* codecsTate, int index, CodecWaveFormat* waveFormat);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void CodecLogFunc(DebugFlags level, byte* file, int line, byte* function, byte* str);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecMetadataFunc(CodecState* codecsTate, TagType tagType, byte* name, nint data, uint dataLen, TagDataType dataType, int unique);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecOpenCallback(CodecState* codecsTate, Mode userMode, CreateSoundExInfo* userExInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecReadCallback(CodecState* codecsTate, nint buffer, uint samplesIn, uint* samplesOut);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecSetPositionCallback(CodecState* codecsTate, int subSound, uint position, TimeUnit postYpe);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CodecSoundCreateCallback(CodecState* codecsTate, int subSound, Sound sound);

/// <summary>
/// The flags argument can combine bits from the separate level, type and display groups of
/// DebugFlags, so test it with masks rather than equality.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DebugCallback(DebugFlags flags, byte* file, int line, byte* func, byte* message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint DspAllocFunc(uint size, MemoryType type, byte* sourceStr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result DspCallback(Dsp dsp, DspCallbackType type, nint data);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspCreateCallback(DspState* dspsTate);

/// <summary>
/// Data is an 8-byte pointer at offset 0, followed by two 4-byte fields: 8 + 4 + 4 = 16 bytes with
/// no padding.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16, CharSet = CharSet.Ansi)]
public struct DspDataParameterInfo
{
    [FieldOffset(0)]
    public nint Data;

    [FieldOffset(8)]
    public uint Length;

    [FieldOffset(12)]
    public int Index;
}

/// <summary>
/// Size 216 must equal the native record exactly. SysMix, the last slot, starts at 208 and is 8
/// bytes long, so the record ends at 216.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 216, CharSet = CharSet.Ansi)]
public struct DspDescription
{
    [FieldOffset(0)]
    public uint PluginSdkVersion;

    /// <summary>
    /// Name is an inline 32-byte buffer covering offsets 4 to 35, which is why Version starts at
    /// 36. Text longer than 32 bytes cannot be stored here.
    /// </summary>
    [FieldOffset(4)]
    public unsafe fixed byte Name[32];

    [FieldOffset(36)]
    public uint Version;

    [FieldOffset(40)]
    public int NumInputBuffers;

    [FieldOffset(44)]
    public int NumOutputBuffers;

    /// <summary>
    /// The six callback slots from Create to SetPosition take 8 bytes each, at 48, 56, 64, 72, 80
    /// and 88.
    /// </summary>
    [FieldOffset(48)]
    public DspCreateCallbackPtr Create;

    [FieldOffset(56)]
    public DspReleaseCallbackPtr Release;

    [FieldOffset(64)]
    public DspResetCallbackPtr Reset;

    [FieldOffset(72)]
    public DspReadCallbackPtr Read;

    [FieldOffset(80)]
    public DspProcessCallbackPtr Process;

    [FieldOffset(88)]
    public DspSetPositionCallbackPtr SetPosition;

    /// <summary>
    /// NumParameters ends at 100, but ParamDesc starts at 104. The 4-byte gap is padding that keeps
    /// the pointer 8-aligned.
    /// </summary>
    [FieldOffset(96)]
    public int NumParameters;

    /// <summary>
    /// This is a double indirection: a pointer to pointers to DspParameterDesc, not a pointer to an
    /// inline array of them.
    /// </summary>
    [FieldOffset(104)]
    public unsafe DspParameterDesc** ParamDesc;

    [FieldOffset(112)]
    public DspSetParamFloatCallbackPtr SetParameterFloat;

    [FieldOffset(120)]
    public DspSetParamIntCallbackPtr SetParameterInt;

    [FieldOffset(128)]
    public DspSetParamBoolCallbackPtr SetParameterBool;

    [FieldOffset(136)]
    public DspSetParamDataCallbackPtr SetParameterData;

    [FieldOffset(144)]
    public DspGetParamFloatCallbackPtr GetParameterFloat;

    [FieldOffset(152)]
    public DspGetParamIntCallbackPtr GetParameterInt;

    [FieldOffset(160)]
    public DspGetParamBoolCallbackPtr GetParameterBool;

    [FieldOffset(168)]
    public DspGetParamDataCallbackPtr GetParameterData;

    [FieldOffset(176)]
    public DspShouldIProcessCallbackPtr ShouldIProcess;

    /// <summary>
    /// UserData sits between the parameter callbacks and the three system callbacks at 192, 200 and
    /// 208.
    /// </summary>
    [FieldOffset(184)]
    public nint UserData;

    [FieldOffset(192)]
    public DspSystemRegisterCallbackPtr SysRegister;

    [FieldOffset(200)]
    public DspSystemDeregisterCallbackPtr SysDeregister;

    [FieldOffset(208)]
    public DspSystemMixCallbackPtr SysMix;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspDftFftRealFunc(DspState* dspsTate, int size, float* signal, Complex* dft, float* window, int signalhop);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspDftIfftrealFunc(DspState* dspsTate, int size, Complex* dft, float* signal, float* window, int signalhop);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void DspFreeFunc(nint ptr, MemoryType type, byte* sourceStr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetBlockSizeFunc(DspState* dspsTate, uint* blockSize);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetClockFunc(DspState* dspsTate, ulong* clock, uint* offset, uint* length);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetListenerAttributesFunc(DspState* dspsTate, int* numListeners, Attributes3d* attributes);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetParamBoolCallback(DspState* dspsTate, int index, Bool32* value, byte* valuesTr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetParamDataCallback(DspState* dspsTate, int index, nint* data, uint* length, byte* valuesTr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetParamFloatCallback(DspState* dspsTate, int index, float* value, byte* valuesTr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetParamIntCallback(DspState* dspsTate, int index, int* value, byte* valuesTr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetSampleRateFunc(DspState* dspsTate, int* rate);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetSpeakerModeFunc(DspState* dspsTate, SpeakerMode* speakerModeMixer, SpeakerMode* speakerModeOutput);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspGetUserDataFunc(DspState* dspsTate, nint* userData);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void DspLogFunc(DebugFlags level, byte* file, int line, byte* function, byte* str);

/// <summary>
/// Five floats fill offsets 0 to 19. The histogram takes 66 × 4 = 264 bytes, from 20 to 283. The
/// two trailing floats at 284 and 288 end at 292, which equals Size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 292, CharSet = CharSet.Ansi)]
public struct DspLoudnessMeterInfoType
{
    [FieldOffset(0)]
    public float MomentaryLoudness;

    [FieldOffset(4)]
    public float ShortTermLoudness;

    [FieldOffset(8)]
    public float IntegratedLoudness;

    [FieldOffset(12)]
    public float Loudness10thPercentile;

    [FieldOffset(16)]
    public float Loudness95thPercentile;

    [FieldOffset(20)]
    public unsafe fixed float LoudnessHistogram[66];

    [FieldOffset(284)]
    public float MaxTruePeak;

    [FieldOffset(288)]
    public float MaxMomentaryLoudness;
}

/// <summary>
/// The weights form a single inline array: 32 floats × 4 bytes = 128 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 128, CharSet = CharSet.Ansi)]
public struct DspLoudnessMeterWeightingType
{
    [FieldOffset(0)]
    public unsafe fixed float ChannelWeight[32];
}

/// <summary>
/// Priority ends at 20 and UserData starts at 24. BytesRead ends at 44 and Done starts at 48. Both
/// gaps are alignment padding for the 8-byte fields that follow them.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56, CharSet = CharSet.Ansi)]
public struct AsyncReadInfo
{
    [FieldOffset(0)]
    public nint Handle;

    [FieldOffset(8)]
    public uint Offset;

    [FieldOffset(12)]
    public uint SizeBytes;

    [FieldOffset(16)]
    public int Priority;

    [FieldOffset(24)]
    public nint UserData;

    [FieldOffset(32)]
    public nint Buffer;

    [FieldOffset(40)]
    public uint BytesRead;

    [FieldOffset(48)]
    public FileAsyncDoneFuncPtr Done;
}

/// <summary>
/// Four float3 vectors sit at 12-byte steps, so 4 × 12 = 48. These offsets hold only if float3 is
/// exactly three packed floats.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48, CharSet = CharSet.Ansi)]
public struct Attributes3d
{
    [FieldOffset(0)]
    public float3 Position;

    [FieldOffset(12)]
    public float3 Velocity;

    [FieldOffset(24)]
    public float3 Forward;

    [FieldOffset(36)]
    public float3 Up;
}

/// <summary>
/// Max equals the count of the members before it, End through Occlusion, which is 4.
/// </summary>
public enum ChannelControlCallbackType
{
    End = 0,
    VirtualVoice = 1,
    SyncPoint = 2,
    Occlusion = 3,
    Max = 4,
}

/// <summary>
/// These indices are negative, so they cannot collide with the non-negative positions of the same
/// parameter.
/// </summary>
public enum ChannelControlDspIndex
{
    ChannelControlDspHead = -1,
    ChannelControlDspFader = -2,
    ChannelControlDspTail = -3,
}

public enum ChannelControlType
{
    Channel = 0,
    ChannelGroup = 1,
    Max = 2,
}

/// <summary>
/// The composites are ORs of the single-speaker bits. For example, Quad = 51 = FrontLeft 1 +
/// FrontRight 2 + SurroundLeft 16 + SurroundRight 32. _5point1 = 63 adds FrontCenter 4 and
/// LowFrequency 8 to Quad. _7point1 = 255 sets all eight bits from FrontLeft through BackRight, and
/// _7point0 = 247 is 255 without LowFrequency 8. BackCenter 256 appears in no composite.
/// </summary>
[Flags]
public enum ChannelMask : uint
{
    FrontLeft = 1u,
    FrontRight = 2u,
    FrontCenter = 4u,
    LowFrequency = 8u,
    SurroundLeft = 16u,
    SurroundRight = 32u,
    BackLeft = 64u,
    BackRight = 128u,
    BackCenter = 256u,
    /// <summary>
    /// Mono has the same value as FrontLeft, so Enum.ToString and the debugger may show either name
    /// for 1.
    /// </summary>
    Mono = 1u,
    Stereo = 3u,
    Lrc = 7u,
    Quad = 51u,
    Surround = 55u,
    _5point1 = 63u,
    /// <summary>
    /// 207 = 1 + 2 + 4 + 8 + 64 + 128. The back pair takes the place of the surround pair used in
    /// _5point1.
    /// </summary>
    _5point1Rears = 207u,
    _7point0 = 247u,
    _7point1 = 255u,
}

public enum ChannelOrder
{
    Default = 0,
    WaveFormat = 1,
    Protools = 2,
    AllMono = 3,
    AllStereo = 4,
    Alsa = 5,
    Max = 6,
}

/// <summary>
/// ApiVersion is 4 bytes at offset 0, while Name starts at 8, leaving padding before the pointer.
/// The eight callback slots then run in 8-byte steps from 32 to 88, ending at 96, which equals
/// Size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96, CharSet = CharSet.Ansi)]
public struct CodecDescription
{
    [FieldOffset(0)]
    public uint ApiVersion;

    [FieldOffset(8)]
    public unsafe byte* Name;

    [FieldOffset(16)]
    public uint Version;

    [FieldOffset(20)]
    public int DefaultAsstream;

    [FieldOffset(24)]
    public TimeUnit TimeUnits;

    [FieldOffset(32)]
    public CodecOpenCallbackPtr Open;

    [FieldOffset(40)]
    public CodecCloseCallbackPtr Close;

    [FieldOffset(48)]
    public CodecReadCallbackPtr Read;

    [FieldOffset(56)]
    public CodecGetLengthCallbackPtr GetLength;

    [FieldOffset(64)]
    public CodecSetPositionCallbackPtr SetPosition;

    [FieldOffset(72)]
    public CodecGetPositionCallbackPtr GetPosition;

    [FieldOffset(80)]
    public CodecSoundCreateCallbackPtr SoundCreate;

    [FieldOffset(88)]
    public CodecGetWaveFormatCallbackPtr GetWaveFormat;
}

public enum CodecSeekMethod
{
    Set = 0,
    Current = 1,
    End = 2,
}

/// <summary>
/// NumSubSounds ends at 28. Size 32 adds 4 trailing bytes, so consecutive instances keep their
/// 8-byte pointers aligned.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32, CharSet = CharSet.Ansi)]
public struct CodecState
{
    [FieldOffset(0)]
    public nint PluginData;

    [FieldOffset(8)]
    public unsafe CodecWaveFormat* WaveFormat;

    /// <summary>
    /// This points to the helper table below, whose slots let a codec read, seek, tell and size its
    /// input, and allocate, free and log, through native callbacks.
    /// </summary>
    [FieldOffset(16)]
    public unsafe CodecStateFunctions* Functions;

    [FieldOffset(24)]
    public int NumSubSounds;
}

/// <summary>
/// The table has eight function slots of 8 bytes each, at 0 through 56, so 8 × 8 = 64 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 64, CharSet = CharSet.Ansi)]
public struct CodecStateFunctions
{
    [FieldOffset(0)]
    public CodecMetadataFuncPtr Metadata;

    [FieldOffset(8)]
    public CodecAllocFuncPtr Alloc;

    [FieldOffset(16)]
    public CodecFreeFuncPtr Free;

    [FieldOffset(24)]
    public CodecLogFuncPtr Log;

    [FieldOffset(32)]
    public CodecFileReadFuncPtr Read;

    [FieldOffset(40)]
    public CodecFileSeekFuncPtr Seek;

    [FieldOffset(48)]
    public CodecFileTellFuncPtr Tell;

    [FieldOffset(56)]
    public CodecFileSizeFuncPtr Size;
}

/// <summary>
/// After the 8-byte Name pointer come twelve 4-byte fields: 8 + 12 × 4 = 56. LoopStart and LoopEnd
/// are signed, while the three length fields are unsigned.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56, CharSet = CharSet.Ansi)]
public struct CodecWaveFormat
{
    [FieldOffset(0)]
    public unsafe byte* Name;

    [FieldOffset(8)]
    public SoundFormat Format;

    [FieldOffset(12)]
    public int Channels;

    [FieldOffset(16)]
    public int Frequency;

    [FieldOffset(20)]
    public uint LengthBytes;

    [FieldOffset(24)]
    public uint LengthPcm;

    [FieldOffset(28)]
    public uint PcmBlockSize;

    [FieldOffset(32)]
    public int LoopStart;

    [FieldOffset(36)]
    public int LoopEnd;

    [FieldOffset(40)]
    public Mode Mode;

    [FieldOffset(44)]
    public ChannelMask ChannelMask;

    [FieldOffset(48)]
    public ChannelOrder ChannelOrder;

    [FieldOffset(52)]
    public float PeakVolume;
}

/// <summary>
/// This is laid out as two adjacent floats, real part then imaginary part, so arrays of it can be
/// read as interleaved float pairs.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8, CharSet = CharSet.Ansi)]
public struct Complex
{
    [FieldOffset(0)]
    public float Real;

    [FieldOffset(4)]
    public float Imag;
}

/// <summary>
/// The record holds six 4-byte floats in declaration order, so 6 × 4 = 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24, CharSet = CharSet.Ansi)]
public struct CpuUsage
{
    [FieldOffset(0)]
    public float Dsp;

    [FieldOffset(4)]
    public float Stream;

    [FieldOffset(8)]
    public float Geometry;

    [FieldOffset(12)]
    public float Update;

    [FieldOffset(16)]
    public float Convolution1;

    [FieldOffset(20)]
    public float Convolution2;
}

/// <summary>
/// The bits fall into three groups that do not overlap: levels 1, 2 and 4; types 256 to 2048; and
/// display options 65536 to 262144.
/// </summary>
[Flags]
public enum DebugFlags : uint
{
    /// <summary>
    /// LevelNone is 0 and sets no bit, so Enum.HasFlag(LevelNone) returns true for every value.
    /// Compare against it with equality instead.
    /// </summary>
    LevelNone = 0u,
    LevelError = 1u,
    LevelWarning = 2u,
    LevelLog = 4u,
    TypeMemory = 256u,
    TypeFile = 512u,
    TypeCodec = 1024u,
    TypeTrace = 2048u,
    DisplayTimeStamps = 65536u,
    DisplayLineNumbers = 131072u,
    DisplayThread = 262144u,
}

public enum DebugMode
{
    Tty = 0,
    File = 1,
    Callback = 2,
}

/// <summary>
/// The two bits are independent, so a value of 3 means both Connected and Default.
/// </summary>
[Flags]
public enum DriverState : uint
{
    Connected = 1u,
    Default = 2u,
}

/// <summary>
/// NumBuffers ends at 4 and the first pointer starts at 8. The three pointers sit at 8, 16 and 24.
/// SpeakerMode at 32 plus trailing padding reach the Size of 40.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40, CharSet = CharSet.Ansi)]
public struct DspBufferArray
{
    [FieldOffset(0)]
    public int NumBuffers;

    [FieldOffset(8)]
    public unsafe int* BufferNumChannels;

    [FieldOffset(16)]
    public unsafe ChannelMask* BufferChannelMask;

    /// <summary>
    /// Buffers is a pointer to pointers to float, one level of indirection beyond BufferNumChannels
    /// and BufferChannelMask.
    /// </summary>
    [FieldOffset(24)]
    public unsafe float** Buffers;

    [FieldOffset(32)]
    public SpeakerMode SpeakerMode;
}

public enum DspCallbackType
{
    DataParameterRelease = 0,
    Max = 1,
}

/// <summary>
/// Index 0 is the grouping. GainChN equals N + 1 and OutputChN equals N + 33, covering channels 0
/// to 31 for each. For example, GainCh5 = 6 and OutputCh31 = 64.
/// </summary>
public enum DspChannelMix
{
    OutputGrouping = 0,
    GainCh0 = 1,
    GainCh1 = 2,
    GainCh2 = 3,
    GainCh3 = 4,
    GainCh4 = 5,
    GainCh5 = 6,
    GainCh6 = 7,
    GainCh7 = 8,
    GainCh8 = 9,
    GainCh9 = 10,
    GainCh10 = 11,
    GainCh11 = 12,
    GainCh12 = 13,
    GainCh13 = 14,
    GainCh14 = 15,
    GainCh15 = 16,
    GainCh16 = 17,
    GainCh17 = 18,
    GainCh18 = 19,
    GainCh19 = 20,
    GainCh20 = 21,
    GainCh21 = 22,
    GainCh22 = 23,
    GainCh23 = 24,
    GainCh24 = 25,
    GainCh25 = 26,
    GainCh26 = 27,
    GainCh27 = 28,
    GainCh28 = 29,
    GainCh29 = 30,
    GainCh30 = 31,
    GainCh31 = 32,
    OutputCh0 = 33,
    OutputCh1 = 34,
    OutputCh2 = 35,
    OutputCh3 = 36,
    OutputCh4 = 37,
    OutputCh5 = 38,
    OutputCh6 = 39,
    OutputCh7 = 40,
    OutputCh8 = 41,
    OutputCh9 = 42,
    OutputCh10 = 43,
    OutputCh11 = 44,
    OutputCh12 = 45,
    OutputCh13 = 46,
    OutputCh14 = 47,
    OutputCh15 = 48,
    OutputCh16 = 49,
    OutputCh17 = 50,
    OutputCh18 = 51,
    OutputCh19 = 52,
    OutputCh20 = 53,
    OutputCh21 = 54,
    OutputCh22 = 55,
    OutputCh23 = 56,
    OutputCh24 = 57,
    OutputCh25 = 58,
    OutputCh26 = 59,
    OutputCh27 = 60,
    OutputCh28 = 61,
    OutputCh29 = 62,
    OutputCh30 = 63,
    OutputCh31 = 64,
}

public enum DspChannelMixOutput
{
    Default = 0,
    AllMono = 1,
    AllStereo = 2,
    AllQuad = 3,
    All5point1 = 4,
    All7point1 = 5,
    AllLfe = 6,
    All7point1point4 = 7,
}

public enum DspChorus
{
    Mix = 0,
    Rate = 1,
    Depth = 2,
}

public enum DspCompressor
{
    Threshold = 0,
    Ratio = 1,
    Attack = 2,
    Release = 3,
    GainMakeup = 4,
    UseSidechain = 5,
    Linked = 6,
}

public enum DspConnectionType
{
    Standard = 0,
    Sidechain = 1,
    Send = 2,
    SendSidechain = 3,
    Max = 4,
}

public enum DspConvolutionReverb
{
    ParamIr = 0,
    ParamWet = 1,
    ParamDry = 2,
    ParamLinked = 3,
}

/// <summary>
/// Ch0 through Ch15 equal their channel numbers, and MaxDelay comes right after them at 16.
/// </summary>
public enum DspDelay
{
    Ch0 = 0,
    Ch1 = 1,
    Ch2 = 2,
    Ch3 = 3,
    Ch4 = 4,
    Ch5 = 5,
    Ch6 = 6,
    Ch7 = 7,
    Ch8 = 8,
    Ch9 = 9,
    Ch10 = 10,
    Ch11 = 11,
    Ch12 = 12,
    Ch13 = 13,
    Ch14 = 14,
    Ch15 = 15,
    MaxDelay = 16,
}

public enum DspDistortion
{
    Level = 0,
}

public enum DspEcho
{
    Delay = 0,
    Feedback = 1,
    DryLevel = 2,
    WetLevel = 3,
    DelayChangeMode = 4,
}

public enum DspEchoDelayChangeModeType
{
    Fade = 0,
    Lerp = 1,
    None = 2,
}

public enum DspFader
{
    Gain = 0,
    OverallGain = 1,
}

public enum DspFft
{
    Windowsize = 0,
    Window = 1,
    BandStartFreq = 2,
    BandStopFreq = 3,
    Spectrumdata = 4,
    Rms = 5,
    SpectralCentroid = 6,
    ImmediateMode = 7,
    Downmix = 8,
    Channel = 9,
}

public enum DspFftDownmixType
{
    None = 0,
    Mono = 1,
}

public enum DspFftWindowType
{
    Rect = 0,
    Triangle = 1,
    Hamming = 2,
    Hanning = 3,
    Blackman = 4,
    Blackmanharris = 5,
}

public enum DspFlange
{
    Mix = 0,
    Depth = 1,
    Rate = 2,
}

public enum DspHighPass
{
    Cutoff = 0,
    Resonance = 1,
}

public enum DspHighPassSimple
{
    Cutoff = 0,
}

public enum DspItEcho
{
    WetDryMix = 0,
    Feedback = 1,
    LeftDelay = 2,
    RightDelay = 3,
    Pandelay = 4,
}

public enum DspItLowPass
{
    Cutoff = 0,
    Resonance = 1,
}

public enum DspLimiter
{
    ReleaseTime = 0,
    Ceiling = 1,
    MaximizerGain = 2,
    Mode = 3,
}

public enum DspLoudnessMeter
{
    State = 0,
    Weighting = 1,
    Info = 2,
}

/// <summary>
/// The three reset values, -3 to -1, are kept apart from the two states, Paused 0 and Analyzing 1,
/// by their sign.
/// </summary>
public enum DspLoudnessMeterStateType
{
    ResetIntegrated = -3,
    ResetMaxPeak = -2,
    ResetAll = -1,
    Paused = 0,
    Analyzing = 1,
}

public enum DspLowPass
{
    Cutoff = 0,
    Resonance = 1,
}

public enum DspLowPassSimple
{
    Cutoff = 0,
}
