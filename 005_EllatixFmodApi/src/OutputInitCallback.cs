using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Allocate a device.
///
/// Return a pointer that contains all the information about the output state. Can allocate in memory here and save the address in outputstate->plugindata for use later.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="selecteddriver">The device number to enumerate.</param>
/// <param name="flags">Initialization flags, see FMOD_INITFLAGS.</param>
/// <param name="outputRate">The device rate (Hz).</param>
/// <param name="speakerMode">The device speaker mode.</param>
/// <param name="speakerModeChannels">The device number of channels for the given speaker mode.</param>
/// <param name="outputFormat">The device audio format (i.e. pcmfloat or pcm16).</param>
/// <param name="dspBufferLength">DSP buffer length, also known as "DSP block size".</param>
/// <param name="dspNumBuffers">DSP number of buffers.</param>
/// <param name="dspNumAdditionalbuffers">Number of buffers to process.</param>
/// <param name="extraDriverData">Extra information, e.g. FmodOutputConfig structure pointer.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputInitCallback(
    OutputState* outputState,
    int selecteddriver,
    InitFlags flags,
    int* outputRate,
    SpeakerMode* speakerMode,
    int* speakerModeChannels,
    SoundFormat* outputFormat,
    int dspBufferLength,
    int* dspNumBuffers,
    int* dspNumAdditionalbuffers,
    nint extraDriverData
);
