/*
 * Reserves exactly 8 raw bytes, held as an inline byte array at offset 0.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 8)]
public struct ImGuiDataTypeStorage
{
    [FieldOffset(0)]
    public Ellatix.ImGuiApi.Internal.InlineArrays.byte_8 Data;

    public ImGuiDataTypeStorage()
    {
        Data = default;
    }
}
