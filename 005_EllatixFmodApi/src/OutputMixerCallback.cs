using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Last mix callback.
///
/// This function allows the user to clear the buffer to their silence value.
/// Some sound cards do not clear to 0.  If all sounds rendered are not rendered correctly, the output driver must be doing something different.
/// </summary>
/// <param name="outputState">Structure containing utility functions such as memory allocation and logging as well as plugin data.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result OutputMixerCallback(
    OutputState* outputState
);
