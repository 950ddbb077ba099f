/*
 * Declares the managed mirror of a native audio engine's C interface. It has three kinds of
 * declarations: explicit-layout structs whose byte offsets and sizes must match native memory
 * exactly, int-backed enums used as parameter indices and mode values, and cdecl delegates for
 * callbacks that native code calls into. There is no logic; data moves by passing pointers to
 * these structs, and function pointers, across the interop boundary. Every pointer field sits in
 * an 8-byte slot, so the layouts fit a 64-bit process. Changing any offset, size or enum value
 * breaks the match with native memory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// NumSamples takes bytes 0–3 and PeakLevel's 32 floats fill bytes 4–131. RmsLevel fills bytes
/// 132–259, and the 2-byte NumChannels at 260 is padded out to the 264-byte size. Both arrays
/// always have 32 slots, whatever NumChannels holds.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 264)]
public struct DspMeteringInfo
{
    [FieldOffset(0)] public int NumSamples;

    [FieldOffset(4)] public unsafe fixed float PeakLevel[32];

    [FieldOffset(132)] public unsafe fixed float RmsLevel[32];

    [FieldOffset(260)] public short NumChannels;
}

public enum DspMultibandDynamics : int
{
    /// <summary>
    /// The first four indices are shared settings. Bands A, B and C then each take eight
    /// consecutive indices in the same order, so a band's parameter is its A value plus 8 per band.
    /// For example, CGain is AGain 5 + 2 × 8 = 21.
    /// </summary>
    LowerFrequency = 0,
    UpperFrequency = 1,
    Linked = 2,
    UseSidechain = 3,
    AMode = 4,
    AGain = 5,
    AThreshold = 6,
    ARatio = 7,
    AAttack = 8,
    ARelease = 9,
    AGainMakeup = 10,
    AResponseData = 11,
    BMode = 12,
    BGain = 13,
    BThreshold = 14,
    BRatio = 15,
    BAttack = 16,
    BRelease = 17,
    BGainMakeup = 18,
    BResponseData = 19,
    CMode = 20,
    CGain = 21,
    CThreshold = 22,
    CRatio = 23,
    CAttack = 24,
    CRelease = 25,
    CGainMakeup = 26,
    CResponseData = 27,
}

public enum DspMultibandDynamicsModeType : int
{
    Disabled = 0,
    CompressUp = 1,
    CompressDown = 2,
    ExpandUp = 3,
    ExpandDown = 4,
}

public enum DspMultibandEq : int
{
    /// <summary>
    /// Five bands A to E take four indices each, so band n (counting A as 0) starts at 4n. EGain is
    /// 4 × 4 + 3 = 19.
    /// </summary>
    AFilter = 0,
    AFrequency = 1,
    AQ = 2,
    AGain = 3,
    BFilter = 4,
    BFrequency = 5,
    BQ = 6,
    BGain = 7,
    CFilter = 8,
    CFrequency = 9,
    CQ = 10,
    CGain = 11,
    DFilter = 12,
    DFrequency = 13,
    DQ = 14,
    DGain = 15,
    EFilter = 16,
    EFrequency = 17,
    EQ = 18,
    EGain = 19,
}

public enum DspMultibandEqFilterType : int
{
    Disabled = 0,
    LowPass12db = 1,
    LowPass24db = 2,
    LowPass48db = 3,
    HighPass12db = 4,
    HighPass24db = 5,
    HighPass48db = 6,
    LowShelf = 7,
    HighShelf = 8,
    Peaking = 9,
    Bandpass = 10,
    Notch = 11,
    AllPass = 12,
    /// <summary>
    /// The 6 dB slopes come after AllPass, at 13 and 14, so the values are not ordered by slope and
    /// can't be computed from the other low-pass or high-pass members.
    /// </summary>
    LowPass6db = 13,
    HighPass6db = 14,
}

public enum DspNormalize : int
{
    Fadetime = 0,
    Threshold = 1,
    MaxAmp = 2,
}

public enum DspObjectPan : int
{
    /// <summary>
    /// The leading underscore lets a member name begin with what would otherwise be a digit.
    /// Several names here also appear in DspPan with other numbers: _3dPosition is 0 here and 10
    /// there. An index is therefore only valid for the effect type it belongs to.
    /// </summary>
    _3dPosition = 0,
    _3dRolloff = 1,
    _3dMinDistance = 2,
    _3dMaxDistance = 3,
    _3dExtentMode = 4,
    _3dSoundSize = 5,
    _3dMinExtent = 6,
    OverallGain = 7,
    OutputGain = 8,
    AttenuationRange = 9,
    OverrideRange = 10,
}

public enum DspOscillator : int
{
    Type = 0,
    Rate = 1,
}

public enum DspPan : int
{
    Mode = 0,
    _2dStereoPosition = 1,
    _2dDirection = 2,
    _2dExtent = 3,
    _2dRotation = 4,
    _2dLfeLevel = 5,
    _2dStereoMode = 6,
    _2dStereoSeparation = 7,
    _2dStereoAxis = 8,
    EnabledSpeakers = 9,
    _3dPosition = 10,
    _3dRolloff = 11,
    _3dMinDistance = 12,
    _3dMaxDistance = 13,
    _3dExtentMode = 14,
    _3dSoundSize = 15,
    _3dMinExtent = 16,
    _3dPanBlend = 17,
    LfeUpmixEnabled = 18,
    OverallGain = 19,
    SurroundSpeakerMode = 20,
    _2dHeightBlend = 21,
    AttenuationRange = 22,
    OverrideRange = 23,
}

public enum DspPan2dStereoModeType : int
{
    Distributed = 0,
    Discrete = 1,
}

public enum DspPan3dExtentModeType : int
{
    Auto = 0,
    User = 1,
    Off = 2,
}

public enum DspPan3dRolloffType : int
{
    LinearSquared = 0,
    Linear = 1,
    Inverse = 2,
    InverseTapered = 3,
    Custom = 4,
}

/// <summary>
/// Cdecl sets the calling convention used when the delegate is marshalled to a native function
/// pointer. A delegate instance handed to native code must stay referenced from managed code while
/// native code may still call it, because the garbage collector does not track native references.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanGetRolloffGainFunc(DspState* dspsTate, DspPan3dRolloffType rolloff, float distance, float minDistance, float maxDistance, float* gain);

public enum DspPanModeType : int
{
    Mono = 0,
    Stereo = 1,
    Surround = 2,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanSumMonoMatrixFunc(DspState* dspsTate, SpeakerMode sourceSpeakerMode, float lowFrequencyGain, float overallGain, float* matrix);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanSumMonoToSurroundMatrixFunc(DspState* dspsTate, SpeakerMode targetSpeakerMode, float direction, float extent, float lowFrequencyGain, float overallGain, int matrixHop, float* matrix);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanSumStereoMatrixFunc(DspState* dspsTate, SpeakerMode sourceSpeakerMode, float pan, float lowFrequencyGain, float overallGain, int matrixHop, float* matrix);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanSumStereoToSurroundMatrixFunc(DspState* dspsTate, SpeakerMode targetSpeakerMode, float direction, float extent, float rotation, float lowFrequencyGain, float overallGain, int matrixHop, float* matrix);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspPanSumSurroundMatrixFunc(DspState* dspsTate, SpeakerMode sourceSpeakerMode, SpeakerMode targetSpeakerMode, float direction, float extent, float rotation, float lowFrequencyGain, float overallGain, int matrixHop, float* matrix, DspPanSurroundFlags flags);

public enum DspPanSurroundFlags : int
{
    Default = 0,
    RotationNotBiased = 1,
}

public enum DspParamEq : int
{
    Center = 0,
    Bandwidth = 1,
    Gain = 2,
}

/// <summary>
/// Absolute starting at offset 48 shows each Attributes3d occupies 48 bytes. The offsets in
/// DspParameter3dAttributesMulti and InlineArray.Attributes3d8 depend on that size too.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96)]
public struct DspParameter3dAttributes
{
    [FieldOffset(0)] public Attributes3d Relative;

    [FieldOffset(48)] public Attributes3d Absolute;
}

/// <summary>
/// The offsets follow from that size: 4 + 8 × 48 = 388 for Weight, 388 + 8 × 4 = 420 for Absolute,
/// and 420 + 48 = 468 in total. Relative and Weight both have eight slots, while NumListeners is a
/// separate count in the first four bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 468)]
public struct DspParameter3dAttributesMulti
{
    [FieldOffset(0)] public int NumListeners;

    [FieldOffset(4)] public InlineArray.Attributes3d8 Relative;

    [FieldOffset(388)] public unsafe fixed float Weight[8];

    [FieldOffset(420)] public Attributes3d Absolute;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
public struct DspParameterAttenuationRange
{
    [FieldOffset(0)] public float Min;

    [FieldOffset(4)] public float Max;
}

public enum DspParameterDataType : int
{
    User = 0,
    /// <summary>
    /// User is 0, and every built-in data kind is negative, running from -1 down to -7.
    /// </summary>
    OverallGain = -1,
    _3dAttributes = -2,
    Sidechain = -3,
    Fft = -4,
    _3dAttributesMulti = -5,
    AttenuationRange = -6,
    DynamicResponse = -7,
}

/// <summary>
/// Name and Label are 16-byte character buffers stored inline, while Description is a pointer to
/// text held elsewhere. Bytes 36–39 are padding, so that pointer lands on an 8-byte boundary at 40.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96)]
public struct DspParameterDesc
{
    [FieldOffset(0)] public DspParameterType Type;

    [FieldOffset(4)] public unsafe fixed byte Name[16];

    [FieldOffset(20)] public unsafe fixed byte Label[16];

    [FieldOffset(40)] public unsafe byte* Description;

    /// <summary>
    /// The four descriptors share offset 48 as a union. Type says which one holds valid data, and
    /// reading any other reinterprets the same bytes. The largest, FloatDesc at 48 bytes, sets the
    /// total size of 48 + 48 = 96.
    /// </summary>
    [FieldOffset(48)] public DspParameterDescFloat FloatDesc;

    [FieldOffset(48)] public DspParameterDescInt IntDesc;

    [FieldOffset(48)] public DspParameterDescBool BoolDesc;

    [FieldOffset(48)] public DspParameterDescData DataDesc;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct DspParameterDescBool
{
    [FieldOffset(0)] public Bool32 DefaultVal;

    /// <summary>
    /// DefaultVal fills bytes 0–3. ValueNames is a pointer to pointers, so it starts on the 8-byte
    /// boundary at 8, giving 16 bytes in all.
    /// </summary>
    [FieldOffset(8)] public unsafe byte** ValueNames;
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct DspParameterDescData
{
    /// <summary>
    /// DataType is a plain int rather than DspParameterDataType, so it carries any value, including
    /// ones outside that enum.
    /// </summary>
    [FieldOffset(0)] public int DataType;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct DspParameterDescFloat
{
    [FieldOffset(0)] public float Min;

    [FieldOffset(4)] public float Max;

    [FieldOffset(8)] public float DefaultVal;

    /// <summary>
    /// Mapping starts at 16 rather than 12 because it contains pointers that need 8-byte alignment.
    /// Its 32 bytes bring the struct to 48.
    /// </summary>
    [FieldOffset(16)] public DspParameterFloatMapping Mapping;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct DspParameterDescInt
{
    [FieldOffset(0)] public int Min;

    [FieldOffset(4)] public int Max;

    [FieldOffset(8)] public int DefaultVal;

    /// <summary>
    /// GoesToInf takes bytes 12–15, which leaves ValueNames aligned at 16.
    /// </summary>
    [FieldOffset(12)] public Bool32 GoesToInf;

    [FieldOffset(16)] public unsafe byte** ValueNames;
}

/// <summary>
/// The size is 4 + 32 × 4 = 132 bytes, and Rms always has 32 slots.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 132)]
public struct DspParameterDynamicResponse
{
    [FieldOffset(0)] public int NumChannels;

    [FieldOffset(4)] public unsafe fixed float Rms[32];
}

/// <summary>
/// Spectrum holds 32 eight-byte slots starting at offset 8, giving 8 + 256 = 264 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 264)]
public struct DspParameterFft
{
    [FieldOffset(0)] public int Length;

    [FieldOffset(4)] public int NumChannels;

    [FieldOffset(8)] public unsafe fixed ulong Spectrum[32];
}

[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct DspParameterFloatMapping
{
    [FieldOffset(0)] public DspParameterFloatMappingType Type;

    /// <summary>
    /// The piecewise data starts at 8, not 4, so that its pointer fields stay 8-byte aligned. Its
    /// 24 bytes bring the total to 32.
    /// </summary>
    [FieldOffset(8)] public DspParameterFloatMappingPiecewiseLinear PiecewiseLinearMapping;
}

[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct DspParameterFloatMappingPiecewiseLinear
{
    /// <summary>
    /// NumPoints takes 4 bytes and is padded to 8, so both float pointers fall on 8-byte
    /// boundaries.
    /// </summary>
    [FieldOffset(0)] public int NumPoints;

    [FieldOffset(8)] public unsafe float* PointParamValues;

    [FieldOffset(16)] public unsafe float* PointPositions;
}

public enum DspParameterFloatMappingType : int
{
    Linear = 0,
    Auto = 1,
    PiecewiseLinear = 2,
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
public struct DspParameterOverallGain
{
    [FieldOffset(0)] public float LinearGain;

    [FieldOffset(4)] public float LinearGainAdditive;
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct DspParameterSidechain
{
    /// <summary>
    /// The Bool32 fills the whole 4-byte struct.
    /// </summary>
    [FieldOffset(0)] public Bool32 SidechainEnable;
}

public enum DspParameterType : int
{
    Float = 0,
    Int = 1,
    Bool = 2,
    Data = 3,
    /// <summary>
    /// Max equals the count of the members before it, as DspResampler.Max (5) and DspType.Max (34)
    /// do.
    /// </summary>
    Max = 4,
}

public enum DspPitchshift : int
{
    Pitch = 0,
    FftSize = 1,
    Overlap = 2,
    MaxChannels = 3,
}

/// <summary>
/// The buffer arrays arrive as raw DspBufferArray pointers, and op carries one of the two
/// DspProcessOperation values: Perform (0) or Query (1).
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspProcessCallback(DspState* dspsTate, uint length, DspBufferArray* inBufferArray, DspBufferArray* outBufferArray, Bool32 inputSidle, DspProcessOperation op);

public enum DspProcessOperation : int
{
    DspProcessPerform = 0,
    DspProcessQuery = 1,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspReadCallback(DspState* dspsTate, float* inBuffer, float* outBuffer, uint length, int inChannels, int* outChannels);

/// <summary>
/// This has the same parameter list and return type as MemoryReallocCallback further down: a
/// pointer, a new size, a MemoryType and a source string pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint DspReallocFunc(nint ptr, uint size, MemoryType type, byte* sourceStr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspReleaseCallback(DspState* dspsTate);

public enum DspResampler : int
{
    Default = 0,
    NoInterp = 1,
    Linear = 2,
    Cubic = 3,
    Spline = 4,
    Max = 5,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspResetCallback(DspState* dspsTate);

public enum DspReturn : int
{
    Id = 0,
    InputSpeakerMode = 1,
}

public enum DspSend : int
{
    ReturnId = 0,
    Level = 1,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSetParamBoolCallback(DspState* dspsTate, int index, Bool32 value);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSetParamDataCallback(DspState* dspsTate, int index, nint data, uint length);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSetParamFloatCallback(DspState* dspsTate, int index, float value);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSetParamIntCallback(DspState* dspsTate, int index, int value);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSetPositionCallback(DspState* dspsTate, uint pos);

public enum DspSfxReverb : int
{
    DecayTime = 0,
    EarlyDelay = 1,
    LateDelay = 2,
    HfReference = 3,
    HfDecayRatio = 4,
    Diffusion = 5,
    Density = 6,
    LowShelfFrequency = 7,
    LowShelfGain = 8,
    HighCut = 9,
    EarlyLateMix = 10,
    WetLevel = 11,
    DryLevel = 12,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspShouldIProcessCallback(DspState* dspsTate, Bool32 inputSidle, uint length, ChannelMask inMask, int inChannels, SpeakerMode speakerMode);

/// <summary>
/// ChannelMask and SourceSpeakerMode take 4 bytes each at 16 and 20, so SidechainData starts
/// aligned at 24. SidechainChannels at 32 is padded to 40, and SystemObject at 48 is padded out to
/// the 56-byte size.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct DspState
{
    [FieldOffset(0)] public nint Instance;

    [FieldOffset(8)] public nint PluginData;

    [FieldOffset(16)] public ChannelMask ChannelMask;

    [FieldOffset(20)] public SpeakerMode SourceSpeakerMode;

    [FieldOffset(24)] public unsafe float* SidechainData;

    [FieldOffset(32)] public int SidechainChannels;

    /// <summary>
    /// This points to the function table rather than embedding it, so the state struct keeps its
    /// 8-byte slot here.
    /// </summary>
    [FieldOffset(40)] public unsafe DspStateFunctions* Functions;

    [FieldOffset(48)] public int SystemObject;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct DspStateDftFunctions
{
    [FieldOffset(0)] public DspDftFftRealFuncPtr FftReal;

    [FieldOffset(8)] public DspDftIfftrealFuncPtr InverseFftReal;
}

/// <summary>
/// Twelve slots at 8-byte steps, from 0 to 88, give the 96-byte size. Dft and Pan are pointers to
/// the nested tables DspStateDftFunctions and DspStatePanFunctions rather than function slots.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96)]
public struct DspStateFunctions
{
    [FieldOffset(0)] public DspAllocFuncPtr Alloc;

    [FieldOffset(8)] public DspReallocFuncPtr Realloc;

    [FieldOffset(16)] public DspFreeFuncPtr Free;

    [FieldOffset(24)] public DspGetSampleRateFuncPtr GetSampleRate;

    [FieldOffset(32)] public DspGetBlockSizeFuncPtr GetBlockSize;

    [FieldOffset(40)] public unsafe DspStateDftFunctions* Dft;

    [FieldOffset(48)] public unsafe DspStatePanFunctions* Pan;

    [FieldOffset(56)] public DspGetSpeakerModeFuncPtr GetSpeakerMode;

    [FieldOffset(64)] public DspGetClockFuncPtr GetClock;

    [FieldOffset(72)] public DspGetListenerAttributesFuncPtr GetListenerAttributes;

    [FieldOffset(80)] public DspLogFuncPtr Log;

    [FieldOffset(88)] public DspGetUserDataFuncPtr GetUserData;
}

/// <summary>
/// Six 8-byte slots, at offsets 0 through 40, make up the 48 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct DspStatePanFunctions
{
    [FieldOffset(0)] public DspPanSumMonoMatrixFuncPtr SumMonoMatrix;

    [FieldOffset(8)] public DspPanSumStereoMatrixFuncPtr SumStereoMatrix;

    [FieldOffset(16)] public DspPanSumSurroundMatrixFuncPtr SumSurroundMatrix;

    [FieldOffset(24)] public DspPanSumMonoToSurroundMatrixFuncPtr SumMonoToSurroundMatrix;

    [FieldOffset(32)] public DspPanSumStereoToSurroundMatrixFuncPtr SumStereoToSurroundMatrix;

    [FieldOffset(40)] public DspPanGetRolloffGainFuncPtr GetRolloffGain;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSystemDeregisterCallback(DspState* dspsTate);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSystemMixCallback(DspState* dspsTate, int stage);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result DspSystemRegisterCallback(DspState* dspsTate);

public enum DspThreeEq : int
{
    LowGain = 0,
    MidGain = 1,
    HighGain = 2,
    LowCrossover = 3,
    HighCrossover = 4,
    CrossoverSlope = 5,
}

public enum DspThreeEqCrossoverSlopeType : int
{
    _12db = 0,
    _24db = 1,
    _48db = 2,
}

public enum DspTransceiver : int
{
    Transmit = 0,
    Gain = 1,
    Channel = 2,
    TransmitSpeakerMode = 3,
}

public enum DspTransceiverSpeakerMode : int
{
    /// <summary>
    /// Auto is -1, while Mono, Stereo and Surround reuse the values 0, 1 and 2 of DspPanModeType.
    /// </summary>
    Auto = -1,
    Mono = 0,
    Stereo = 1,
    Surround = 2,
}

public enum DspTremolo : int
{
    Frequency = 0,
    Depth = 1,
    Shape = 2,
    Skew = 3,
    Duty = 4,
    Square = 5,
    Phase = 6,
    Spread = 7,
}

public enum DspType : int
{
    Unknown = 0,
    Mixer = 1,
    Oscillator = 2,
    LowPass = 3,
    ItLowPass = 4,
    HighPass = 5,
    Echo = 6,
    Fader = 7,
    Flange = 8,
    Distortion = 9,
    Normalize = 10,
    Limiter = 11,
    ParamEq = 12,
    Pitchshift = 13,
    Chorus = 14,
    ItEcho = 15,
    Compressor = 16,
    SfxReverb = 17,
    LowPassSimple = 18,
    Delay = 19,
    Tremolo = 20,
    Send = 21,
    Return = 22,
    HighPassSimple = 23,
    Pan = 24,
    ThreeEq = 25,
    Fft = 26,
    LoudnessMeter = 27,
    ConvolutionReverb = 28,
    ChannelMix = 29,
    Transceiver = 30,
    ObjectPan = 31,
    MultibandEq = 32,
    MultibandDynamics = 33,
    /// <summary>
    /// Max is 34, the number of real types from Unknown (0) through MultibandDynamics (33).
    /// </summary>
    Max = 34,
}

/// <summary>
/// Result and InstanceType fill the first 8 bytes and the Instance handle follows at 8. The two
/// string pointers at 16 and 24 complete the 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ErrorCallbackInfo
{
    [FieldOffset(0)] public Result Result;

    [FieldOffset(4)] public ErrorCallbackInstanceType InstanceType;

    [FieldOffset(8)] public nint Instance;

    [FieldOffset(16)] public unsafe byte* FunctionName;

    [FieldOffset(24)] public unsafe byte* FunctionParams;
}

public enum ErrorCallbackInstanceType : int
{
    None = 0,
    System = 1,
    Channel = 2,
    ChannelGroup = 3,
    ChannelControl = 4,
    Sound = 5,
    SoundGroup = 6,
    Dsp = 7,
    DspConnection = 8,
    Geometry = 9,
    Reverb3d = 10,
    StudioSystem = 11,
    StudioEventDescription = 12,
    StudioEventInstance = 13,
    StudioParameterInstance = 14,
    StudioBus = 15,
    StudioVca = 16,
    StudioBank = 17,
    StudioCommandReplay = 18,
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result FileAsyncCancelCallback(AsyncReadInfo* info, nint userData);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void FileAsyncDoneFunc(AsyncReadInfo* info, Result result);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result FileAsyncReadCallback(AsyncReadInfo* info, nint userData);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result FileCloseCallback(nint handle, nint userData);

/// <summary>
/// Results come back through the fileSize and handle pointers. The same nint handle type is the
/// first argument of the read, seek and close callbacks.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result FileOpenCallback(byte* name, uint* fileSize, nint* handle, nint userData);

/// <summary>
/// bytesRead is written through a pointer, so the callback reports the byte count separately from
/// its Result.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result FileReadCallback(nint handle, nint buffer, uint sizeBytes, uint* bytesRead, nint userData);

/// <summary>
/// pos is a uint, so seek positions range from 0 to 4,294,967,295.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result FileSeekCallback(nint handle, uint pos, nint userData);

/// <summary>
/// Each nonzero value is a single bit, and values combine with |; for example, StreamFromUpdate |
/// MixFromUpdate is 3. Bits 4–7 and 10–15 are unassigned. Normal is 0, so HasFlag(Normal) is true
/// for every value.
/// </summary>
[Flags]
public enum InitFlags : uint
{
    Normal = 0,
    StreamFromUpdate = 1,
    MixFromUpdate = 2,
    _3dRightHanded = 4,
    ClipOutput = 8,
    ChannelLowPass = 256,
    ChannelDistanceFilter = 512,
    ProfileEnable = 65536,
    Vol0BecomesVirtual = 131072,
    GeometryUseClosest = 262144,
    PreferDolbyDownmix = 524288,
    ThreadUnsafe = 1048576,
    ProfileMeterAll = 2097152,
    MemoryTracking = 4194304,
}

public static class InlineArray
{
    /// <summary>
    /// The full attribute name keeps it from resolving to the enclosing InlineArray class. The
    /// attribute makes the struct hold eight consecutive Attributes3d values (8 × 48 = 384 bytes),
    /// with Value as the first element. The other elements are reached by indexing or through a
    /// span.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(8)]
    public struct Attributes3d8
    {
        public Attributes3d Value;
    }
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint MemoryAllocCallback(uint size, MemoryType type, byte* sourceStr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void MemoryFreeCallback(nint ptr, MemoryType type, byte* sourceStr);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate nint MemoryReallocCallback(nint ptr, uint size, MemoryType type, byte* sourceStr);

[Flags]
public enum MemoryType : uint
{
    Normal = 0,
    StreamFile = 1,
    StreamDecode = 2,
    SampleData = 4,
    DspBuffer = 8,
    Plugin = 16,
    /// <summary>
    /// Persistent is bit 21 (2097152 = 2^21).
    /// </summary>
    Persistent = 2097152,
    /// <summary>
    /// All is uint.MaxValue with every bit set. So x &amp; All equals x for any value, and
    /// HasFlag(All) is true only when every bit is set.
    /// </summary>
    All = 4294967295,
}
