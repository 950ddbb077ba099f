/*
 * Describes a 32-byte record whose whole body is one inline Colors array of eight 4-byte uint
 * entries starting at offset 0. A pointer wrapper lets the record be referenced and tested for
 * null without copying it.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 32)]
public unsafe struct ImGuiWindowDockStyle
{
    [FieldOffset(0)] public uint_8 Colors;
}

public partial struct ImGuiWindowDockStylePtr : INullable
{
    private unsafe ImGuiWindowDockStyle* _ptr;

    public unsafe ImGuiWindowDockStylePtr(ImGuiWindowDockStyle* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiWindowDockStyle* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiWindowDockStylePtr(ImGuiWindowDockStyle* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiWindowDockStyle*(ImGuiWindowDockStylePtr wrapper) => wrapper.Ptr;
}
