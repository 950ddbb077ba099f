using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// System callback for all FMOD_SYSTEM_CALLBACK types.
/// </summary>
/// <param name="system">The System object that fired the callback.</param>
/// <param name="type">The callback type enumeration.</param>
/// <param name="commandData1">Callback specific data, check the [FMOD_SYSTEM_CALLBACK_TYPE](fmod_common.md#fmod_system_callback_type-1) documentation for more details.</param>
/// <param name="commandData2">Callback specific data, check the [FMOD_SYSTEM_CALLBACK_TYPE](fmod_common.md#fmod_system_callback_type) documentation for more details.</param>
/// <param name="userData">Pointer set through System::setUserData.</param>
/// <returns>The result.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate Result SystemCallback(
    FmodSystem system,
    SystemCallbackType type,
    nint commandData1,
    nint commandData2,
    nint userData
);
