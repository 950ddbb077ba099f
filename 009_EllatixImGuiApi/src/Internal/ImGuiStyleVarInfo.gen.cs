/*
 * Packs a count, a data type and an offset into 4 bytes, one byte, one byte and two bytes, and
 * shows them as uint or enum properties whose getters widen without loss.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 4), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiStyleVarInfo
{
    [FieldOffset(0)] private byte _count;
    [FieldOffset(1)] private byte _dataType;
    [FieldOffset(2)] private ushort _offset;

    /// <summary>
    /// Setting 300 keeps only the low byte, so Count reads back as 44.
    /// </summary>
    public uint Count { readonly get => _count; set => _count = (byte)value; }
    public ImGuiDataType DataType { readonly get => (ImGuiDataType)_dataType; set => _dataType = (byte)value; }
    public uint Offset { readonly get => _offset; set => _offset = (ushort)value; }

    public ImGuiStyleVarInfo()
    {
        Count = 0u;
        DataType = ImGuiDataType.S8;
        Offset = 0u;
    }
}
