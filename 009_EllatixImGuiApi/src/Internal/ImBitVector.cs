/*
 * Lays out a 16-byte struct whose only field, a vector of uint words, starts at offset 0.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct ImBitVector
{
    [FieldOffset(0)]
    public ImVector<uint> Storage;

    public ImBitVector()
    {
        Storage = default;
    }
}
