using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Contains count information for banks.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct BankInfo
{
    /// <summary>
    /// Size must be set to the structure size (56) before the call, or the engine rejects it.
    /// </summary>
    [FieldOffset(0)]
    public int Size;             /* Size of this structure. This field is required to allow this structure to grow in the future. */

    /* User data passed to user file callbacks */
    [FieldOffset(8)]
    public nint UserData;
    /// <summary>
    /// A 4-byte int is followed by padding, so that the callback pointers start at 24 in 8-byte
    /// steps, giving 24 + 4 × 8 = 56.
    /// </summary>
    [FieldOffset(16)]
    public int UserDataLength;
    [FieldOffset(24)]
    public FileOpenCallbackPtr OpenCallback;
    [FieldOffset(32)]
    public FileCloseCallbackPtr CloseCallback;
    [FieldOffset(40)]
    public FileReadCallbackPtr ReadCallback;
    [FieldOffset(48)]
    public FileSeekCallbackPtr SeekCallback;
}
