/*
 * Wraps the native fmod DSP unit calls as extension methods on Dsp handles. These cover graph
 * wiring (adding inputs, disconnecting, walking inputs and outputs), unit state (active, bypass,
 * wet/dry mix, channel format, reset, callback) and indexed parameter access. Each operation has a
 * Try method that returns the raw native Result and a plain method that forwards its arguments to
 * it. The plain method then passes the Result to Check and returns or exposes the out values.
 * Handles and pointers pass through unchanged, and managed code keeps no state between calls.
 */
namespace Ellatix.FmodApi;

using System.Runtime.InteropServices;
using Ellatix.Numerics;

public static unsafe partial class Fmod
{
    public static void Release(this Dsp dsp)
    {
        // Release shares its name with the SoundGroup overload; the receiver type decides which
        // Try method runs.
        TryRelease(dsp).Check();
    }

    /// <summary>
    /// The FmodSystem handle the unit belongs to comes back through system; the marshalling for the
    /// out argument is generated from this declaration.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetSystemObject")]
    public static partial Result TryGetSystemObject(
        this Dsp dsp,
        out FmodSystem system
    );

    public static FmodSystem GetSystemObject(this Dsp dsp)
    {
        TryGetSystemObject(dsp, out var system).Check();
        return system;
    }

    // connection / disconnection / input & output enumeration
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_AddInput")]
    public static partial Result TryAddInput(
        this Dsp dsp,
        Dsp input,
        out DspConnection connection,
        DspConnectionType type
    );

    public static DspConnection AddInput(
        this Dsp dsp,
        Dsp input,
        DspConnectionType type
    )
    {
        // Argument order matters for the positional native binding: the out connection sits third
        // and the type fourth, even though the plain method takes type last and has no out.
        TryAddInput(dsp, input, out var connection, type).Check();
        return connection;
    }

    public static void DisconnectFrom(this Dsp dsp, Dsp target, DspConnection connection)
    {
        TryDisconnectFrom(dsp, target, connection).Check();
    }

    public static void DisconnectAll(this Dsp dsp, Bool32 inputS, Bool32 outputS)
    {
        TryDisconnectAll(dsp, inputS, outputS).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetNumInputs")]
    public static partial Result TryGetNumInputs(this Dsp dsp, out int numInputS);

    public static int GetNumInputs(this Dsp dsp)
    {
        // GetNumInputs and GetNumOutputs bound the index accepted by GetInput and GetOutput; with
        // 2 inputs, the valid indices are 0 and 1.
        TryGetNumInputs(dsp, out var numInputs).Check();
        return numInputs;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetNumOutputs")]
    public static partial Result TryGetNumOutputs(this Dsp dsp, out int numOutputS);

    public static int GetNumOutputs(this Dsp dsp)
    {
        TryGetNumOutputs(dsp, out var numOutputs).Check();
        return numOutputs;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetInput")]
    public static partial Result TryGetInput(
        this Dsp dsp,
        int index,
        out Dsp input,
        out DspConnection inputConnection
    );

    public static void GetInput(
        this Dsp dsp,
        int index,
        out Dsp input,
        out DspConnection inputConnection
    )
    {
        // The out parameters are passed straight on, so one call yields both the neighbouring unit
        // and the connection handle that links it; both are written before Check runs.
        TryGetInput(dsp, index, out input, out inputConnection).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetOutput")]
    public static partial Result TryGetOutput(
        this Dsp dsp,
        int index,
        out Dsp output,
        out DspConnection outputConnection
    );

    public static void GetOutput(
        this Dsp dsp,
        int index,
        out Dsp output,
        out DspConnection outputConnection
    )
    {
        TryGetOutput(dsp, index, out output, out outputConnection).Check();
    }

    // dsp unit control
    public static void SetActive(this Dsp dsp, Bool32 active)
    {
        TrySetActive(dsp, active).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetActive")]
    public static partial Result TryGetActive(this Dsp dsp, out Bool32 active);

    public static Bool32 GetActive(this Dsp dsp)
    {
        TryGetActive(dsp, out var active).Check();
        return active;
    }

    public static void SetBypass(this Dsp dsp, Bool32 bypass)
    {
        TrySetBypass(dsp, bypass).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetBypass")]
    public static partial Result TryGetBypass(this Dsp dsp, out Bool32 bypass);

    public static Bool32 GetBypass(this Dsp dsp)
    {
        TryGetBypass(dsp, out var bypass).Check();
        return bypass;
    }

    public static void SetWetDryMix(
        this Dsp dsp,
        float preWet,
        float postWet,
        float dry
    )
    {
        // The three levels are forwarded as given, with no clamping; GetWetDryMix returns them in
        // the same preWet, postWet, dry order.
        TrySetWetDryMix(dsp, preWet, postWet, dry).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetWetDryMix")]
    public static partial Result TryGetWetDryMix(
        this Dsp dsp,
        out float preWet,
        out float postWet,
        out float dry
    );

    public static void GetWetDryMix(
        this Dsp dsp,
        out float preWet,
        out float postWet,
        out float dry
    )
    {
        TryGetWetDryMix(dsp, out preWet, out postWet, out dry).Check();
    }

    public static void SetChannelFormat(
        this Dsp dsp,
        ChannelMask channelMask,
        int numChannels,
        SpeakerMode sourceSpeakerMode
    )
    {
        // channelMask, numChannels and sourceSpeakerMode are forwarded unchecked as one format
        // description; GetChannelFormat reads them back in the same order.
        TrySetChannelFormat(dsp, channelMask, numChannels, sourceSpeakerMode).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetChannelFormat")]
    public static partial Result TryGetChannelFormat(
        this Dsp dsp,
        out ChannelMask channelMask,
        out int numChannels,
        out SpeakerMode sourceSpeakerMode
    );

    public static void GetChannelFormat(
        this Dsp dsp,
        out ChannelMask channelMask,
        out int numChannels,
        out SpeakerMode sourceSpeakerMode
    )
    {
        TryGetChannelFormat(dsp, out channelMask, out numChannels, out sourceSpeakerMode)
            .Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetOutputChannelFormat")]
    public static partial Result TryGetOutputChannelFormat(
        this Dsp dsp,
        ChannelMask inMask,
        int inChannels,
        SpeakerMode inSpeakerMode,
        out ChannelMask outMask,
        out int outChannels,
        out SpeakerMode outSpeakerMode
    );

    public static void GetOutputChannelFormat(
        this Dsp dsp,
        ChannelMask inMask,
        int inChannels,
        SpeakerMode inSpeakerMode,
        out ChannelMask outMask,
        out int outChannels,
        out SpeakerMode outSpeakerMode
    )
    {
        // The in values go in by value and the out values are written by the native call, so the
        // caller can ask which output format results from a given input format.
        TryGetOutputChannelFormat(
            dsp,
            inMask,
            inChannels,
            inSpeakerMode,
            out outMask,
            out outChannels,
            out outSpeakerMode
        )
            .Check();
    }

    public static void Reset(this Dsp dsp)
    {
        TryReset(dsp).Check();
    }

    public static void SetCallback(this Dsp dsp, DspCallbackPtr callback)
    {
        // callback is passed by value and no reference to it is kept here, so whatever it points
        // to has to stay valid for as long as the native side may call it.
        TrySetCallback(dsp, callback).Check();
    }

    public static void SetParameterFloat(this Dsp dsp, int index, float value)
    {
        TrySetParameterFloat(dsp, index, value).Check();
    }

    public static void SetParameterInt(this Dsp dsp, int index, int value)
    {
        TrySetParameterInt(dsp, index, value).Check();
    }

    public static void SetParameterBool(this Dsp dsp, int index, Bool32 value)
    {
        TrySetParameterBool(dsp, index, value).Check();
    }

    public static void SetParameterData(this Dsp dsp, int index, nint data, uint length)
    {
        // data is a raw address and length is its byte count, both forwarded untouched; the caller
        // owns the memory behind data.
        TrySetParameterData(dsp, index, data, length).Check();
    }

    /// <summary>
    /// In each parameter getter binding, the out value sits third and is followed by valuesTr and
    /// valuesTrlen, a caller-supplied byte pointer and its length forwarded as they are; the order
    /// follows the native positional signature.
    /// </summary>
    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterFloat")]
    public static partial Result TryGetParameterFloat(
        this Dsp dsp,
        int index,
        out float value,
        byte* valuesTr,
        int valuesTrlen
    );

    public static float GetParameterFloat(
        this Dsp dsp,
        int index,
        byte* valuesTr,
        int valuesTrlen
    )
    {
        TryGetParameterFloat(dsp, index, out var value, valuesTr, valuesTrlen).Check();
        return value;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterInt")]
    public static partial Result TryGetParameterInt(
        this Dsp dsp,
        int index,
        out int value,
        byte* valuesTr,
        int valuesTrlen
    );

    public static int GetParameterInt(
        this Dsp dsp,
        int index,
        byte* valuesTr,
        int valuesTrlen
    )
    {
        TryGetParameterInt(dsp, index, out var value, valuesTr, valuesTrlen).Check();
        return value;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterBool")]
    public static partial Result TryGetParameterBool(
        this Dsp dsp,
        int index,
        out Bool32 value,
        byte* valuesTr,
        int valuesTrlen
    );

    public static Bool32 GetParameterBool(
        this Dsp dsp,
        int index,
        byte* valuesTr,
        int valuesTrlen
    )
    {
        TryGetParameterBool(dsp, index, out var value, valuesTr, valuesTrlen).Check();
        return value;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterData")]
    public static partial Result TryGetParameterData(
        this Dsp dsp,
        int index,
        out nint data,
        out uint length,
        byte* valuesTr,
        int valuesTrlen
    );

    public static void GetParameterData(
        this Dsp dsp,
        int index,
        out nint data,
        out uint length,
        byte* valuesTr,
        int valuesTrlen
    )
    {
        // data comes back as a raw nint with length bytes behind it; this method copies nothing,
        // so the caller reads that memory directly.
        TryGetParameterData(dsp, index, out data, out length, valuesTr, valuesTrlen)
            .Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetNumParameters")]
    public static partial Result TryGetNumParameters(
        this Dsp dsp,
        out int numParams
    );

    public static int GetNumParameters(this Dsp dsp)
    {
        // The count bounds the index used by the parameter getters, the setters and
        // GetParameterInfo; 4 parameters means indices 0 to 3.
        TryGetNumParameters(dsp, out var numParams).Check();
        return numParams;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetParameterInfo")]
    public static partial Result TryGetParameterInfo(
        this Dsp dsp,
        int index,
        out DspParameterDesc* desc
    );

    public static DspParameterDesc* GetParameterInfo(this Dsp dsp, int index)
    {
        // This returns the DspParameterDesc pointer that the native call wrote, not a copy of the
        // structure, so reading it needs an unsafe context.
        TryGetParameterInfo(dsp, index, out var desc).Check();
        return desc;
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetDataParameterIndex")]
    public static partial Result TryGetDataParameterIndex(
        this Dsp dsp,
        int dataType,
        out int index
    );

    public static int GetDataParameterIndex(this Dsp dsp, int dataType)
    {
        // dataType is a plain int forwarded unchanged; the returned index is meant for the indexed
        // parameter calls such as GetParameterData.
        TryGetDataParameterIndex(dsp, dataType, out var index).Check();
        return index;
    }

    public static void ShowConfigDialog(this Dsp dsp, nint hwnd, Bool32 show)
    {
        // hwnd is a window handle carried as nint; it and show are forwarded unchanged.
        TryShowConfigDialog(dsp, hwnd, show).Check();
    }

    [LibraryImport("fmod", EntryPoint = "FMOD5_DSP_GetInfo")]
    public static partial Result TryGetInfo(
        this Dsp dsp,
        byte* name,
        out uint version,
        out int channels,
        out int configWidth,
        out int configHeight
    );

    public static void GetInfo(
        this Dsp dsp,
        byte* name,
        out uint version,
        out int channels,
        out int configWidth,
        out int configHeight
    )
    {
        // name is a caller-owned buffer for the native call to fill; version, channels and the
        // config size come back through out parameters that are written before Check runs.
        TryGetInfo(
                dsp,
                name,
                out version,
                out channels,
                out configWidth,
                out configHeight
            )
            .Check();
    }
}
