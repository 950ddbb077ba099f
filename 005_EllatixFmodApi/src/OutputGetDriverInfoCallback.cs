using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Return strings for device list.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <param name="id">The device number to enumerate.</param>
/// <param name="name">String containing the name of the device.</param>
/// <param name="nameLen">Length of name string.</param>
/// <param name="guid">GUID for device.</param>
/// <param name="systemRate">The OS reported rate of the device.</param>
/// <param name="speakerMode">The OS reported speaker mode of the device.</param>
/// <param name="speakerModeChannels">The OS reported number of channels for the current speaker mode of the device.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputGetDriverInfoCallback(
    OutputState* outputState,
    int id,
    byte* name,
    int nameLen,
    Guid* guid,
    int* systemRate,
    SpeakerMode* speakerMode,
    int* speakerModeChannels
);
