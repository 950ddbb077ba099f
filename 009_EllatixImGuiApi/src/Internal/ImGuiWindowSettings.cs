/*
 * Lays out a 36-byte per-window record with an ID, position, size, viewport, dock and class data,
 * plus four flags. A pointer wrapper of the same shape as the other record wrappers passes the
 * record by address.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 36)]
public unsafe struct ImGuiWindowSettings
{
    [FieldOffset(0)] public ImGuiID ID;
    /// <summary>
    /// Pos, Size and ViewportPos are short2 values of 4 bytes each, so each coordinate is limited
    /// to -32768..32767, unlike the float2 fields of ImGuiWindow.
    /// </summary>
    [FieldOffset(4)] public Ellatix.Numerics.short2 Pos;
    [FieldOffset(8)] public Ellatix.Numerics.short2 Size;
    [FieldOffset(12)] public Ellatix.Numerics.short2 ViewportPos;
    [FieldOffset(16)] public ImGuiID ViewportId;
    [FieldOffset(20)] public ImGuiID DockId;
    [FieldOffset(24)] public ImGuiID ClassId;
    [FieldOffset(28)] public short DockOrder;
    [FieldOffset(30)] public Bool8 Collapsed;
    [FieldOffset(31)] public Bool8 IsChild;
    [FieldOffset(32)] public Bool8 WantApply;
    /// <summary>
    /// Bytes 34 and 35 belong to no field; Size = 36 extends the record past WantDelete.
    /// </summary>
    [FieldOffset(33)] public Bool8 WantDelete;
}

public partial struct ImGuiWindowSettingsPtr : INullable
{
    private unsafe ImGuiWindowSettings* _ptr;

    public unsafe ImGuiWindowSettingsPtr(ImGuiWindowSettings* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiWindowSettings* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiWindowSettingsPtr(ImGuiWindowSettings* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiWindowSettings*(ImGuiWindowSettingsPtr wrapper) => wrapper.Ptr;
}
