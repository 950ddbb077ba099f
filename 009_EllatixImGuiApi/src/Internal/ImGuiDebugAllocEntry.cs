/*
 * Packs a frame count and two 16-bit alloc and free counters into 8 bytes; a short holds at most
 * 32767, so larger counts do not fit.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 8)]
public struct ImGuiDebugAllocEntry
{
    [FieldOffset(0)]
    public int FrameCount;
    [FieldOffset(4)]
    public short AllocCount;
    [FieldOffset(6)]
    public short FreeCount;

    public ImGuiDebugAllocEntry()
    {
        FrameCount = 0;
        AllocCount = 0;
        FreeCount = 0;
    }
}
