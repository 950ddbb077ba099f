using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Request an output port for platform specific but non critical sounds.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="portType">Platform specific port type. Refer to each platform's output header for specific values supported.</param>
/// <param name="portIndex">Platform specific port index. Refer to each platform's output headers for specific values supported.</param>
/// <param name="portId">Unique identifier for the output port.</param>
/// <param name="portRate">Port rate in Hz.</param>
/// <param name="portChannels">Channel count for port.</param>
/// <param name="portFormat">Sample format for port.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputOpenPortCallback(
    OutputState* outputState,
    PortType portType,
    PortIndex portIndex,
    int* portId,
    int* portRate,
    int* portChannels,
    SoundFormat* portFormat
);
