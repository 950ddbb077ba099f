/*
 * Keeps running alloc and free totals, a short index and an inline buffer of recent entries in 60
 * bytes.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 60)]
public struct ImGuiDebugAllocInfo
{
    [FieldOffset(0)]
    public int TotalAllocCount;
    [FieldOffset(4)]
    public int TotalFreeCount;
    [FieldOffset(8)]
    public short LastEntriesIdx;
    /// <summary>
    /// Bytes 10 and 11 pad; the buffer spans 12 to 60, which is 48 bytes, or six 8-byte entries.
    /// </summary>
    [FieldOffset(12)]
    public Ellatix.ImGuiApi.Internal.InlineArrays.ImGuiDebugAllocEntry_6 LastEntriesBuf;

    public ImGuiDebugAllocInfo()
    {
        TotalAllocCount = 0;
        TotalFreeCount = 0;
        LastEntriesIdx = 0;
        LastEntriesBuf = default;
    }
}
