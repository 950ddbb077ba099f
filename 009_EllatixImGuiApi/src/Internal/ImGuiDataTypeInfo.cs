/*
 * Describes a data type in 32 bytes: a byte size at 0, then three byte pointers for its name,
 * print format and scan format, each in its own 8-byte slot.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ImGuiDataTypeInfo
{
    [FieldOffset(0)]
    public nuint Size;
    [FieldOffset(8)]
    public Ellatix.Pointers.Ptr<byte> Name;
    [FieldOffset(16)]
    public Ellatix.Pointers.Ptr<byte> PrintFmt;
    [FieldOffset(24)]
    public Ellatix.Pointers.Ptr<byte> ScanFmt;

    public ImGuiDataTypeInfo()
    {
        Size = 0;
        Name = default;
        PrintFmt = default;
        ScanFmt = default;
    }
}
