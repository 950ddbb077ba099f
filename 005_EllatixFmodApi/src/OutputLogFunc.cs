using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Used to log FMOD messages.
/// </summary>
/// <param name="level">Debug level flag, after filtering with FMOD's normal level setting.</param>
/// <param name="file">Filename of source code line that produced the message.</param>
/// <param name="line">Line of source code that produced the message.</param>
/// <param name="function">Function of source code that produced the message.</param>
/// <param name="str">Debug message. Newline characters are not included as they are no longer needed for use with Debug.Print.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void OutputLogFunc(
    DebugFlags level,
    byte* file,
    int line,
    byte* function,
    byte* str
);
