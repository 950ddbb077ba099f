using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Called when a bank is about to be loaded.
///
/// Return an instance if you would like to load the bank yourself, return FMOD_OK but do not set bank to leave it to the default behavior of loading the bank using the original behavior of the command. Alternatively you may return an error code to cause this CommandReplay::loadBank command to fail with the same error.
/// If this callback is not set then the bank will be loaded with _System::loadBankMemory_.
/// </summary>
/// <param name="replay">Pointer to the CommandReplay that is executing the command.</param>
/// <param name="commandIndex">Index of the CommandReplay::loadBank command.</param>
/// <param name="bankGuid">The bank GUID or null.</param>
/// <param name="bankFileName">The bank file name or null.</param>
/// <param name="flags">Flags passed to the original CommandReplay::loadBank command.</param>
/// <param name="bank">Pointer to receive a Bank pointer.</param>
/// <param name="userData">User data set with CommandReplay::setUserData.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate Result CommandReplayLoadBankCallback(
    CommandReplay replay,
    int commandIndex,
    Guid* bankGuid,
    byte* bankFileName,
    LoadBankFlags flags,
    Bank* bank,
    nint userData
);
