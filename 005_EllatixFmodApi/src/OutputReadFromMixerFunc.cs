using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Used to request more data from FMOD's mixer.
/// How it works
/// * typedef in fmod_common.h - to view prototype now.
/// * if an output supports FMOD_OUTPUT_METHOD_MIX opposed to FMOD_OUTPUT_METHOD_MIX_BUFFERED, then it must supply the WRITE callback.
/// * if an output supports FMOD_OUTPUT_METHOD_MIX_BUFFERED, then the READ callback must be supplied in FmodOutputInitCallback_t.
/// * It is user's responsibility to call [FMOD_OUTPUT_STATE_READFROMMIXER](fmod_output.md#fmod_output_state_readfrommixer) - in FmodOutputMixerCallback_t.
/// * if FMOD_SPEAKERMODE_RAW is used, the buffer will be at the output rate and output channel count, using the output format.
///
/// * If an output supports FMOD_OUTPUT_METHOD_MIX_DIRECT, then READ callback isn't supplied at [FMOD_OUTPUT_DESCRIPTION](fmod_output.md#fmod_output_description_type) initialization time and will be `NULL`
///   within the output plugin.
/// * Instead, the user must call the WRITE callback from FmodOutputMixerCallback_t to get FMOD to mix the next buffer that needs to be output.
/// * if an output is FMOD_OUTPUT_METHOD_MIX_BUFFERED, then the buffersize that is returned at init time
///   will provide the exact size for the FMOD_OUTPUT_READFROMMIXER output buffer.
///
/// * if an output is FMOD_OUTPUT_METHOD_MIX_DIRECT, the size of the buffer requested may not be what was 
///   expected (i.e. small mix buffersize that is less than what the FIFO requires) - so output implementations
///   must be able to cope with that by buffering locally, and/or, preallocating some number of buffers larger than the return size.
///
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data</param>
/// <param name="buffer">Mixer buffer</param>
/// <param name="length">Mixer buffer length</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputReadFromMixerFunc(
    OutputState* outputState,
    nint buffer, /* Mixer buffer. */
    uint length  /* Mixer buffer length. */
);
