/*
 * Lays out a 120-byte record that pairs a window pointer with inline copies of two other records,
 * a Bool8 flag and a float value. Its address is wrapped in a pointer struct that can be tested
 * for null.
 */
using System.Runtime.InteropServices;
using Ellatix.ImGuiApi.Internal.InlineArrays;
using Ellatix.Pointers;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 120)]
public unsafe struct ImGuiWindowStackData
{
    [FieldOffset(0)] public ImGuiWindowPtr Window;
    /// <summary>
    /// The backup is stored by value and spans 80 bytes, from 8 up to 88.
    /// </summary>
    [FieldOffset(8)] public Ellatix.ImGuiApi.Internal.ImGuiLastItemData ParentLastItemDataBackup;
    /// <summary>
    /// This spans 22 bytes, from 88 through 109. Byte 111 and bytes 116 to 119 belong to no field,
    /// and Size = 120 covers them.
    /// </summary>
    [FieldOffset(88)] public Ellatix.ImGuiApi.Internal.ImGuiErrorRecoveryState StackSizesInBegin;
    [FieldOffset(110)] public Bool8 DisabledOverrideReenable;
    [FieldOffset(112)] public float DisabledOverrideReenableAlphaBackup;
}

public partial struct ImGuiWindowStackDataPtr : INullable
{
    private unsafe ImGuiWindowStackData* _ptr;

    public unsafe ImGuiWindowStackDataPtr(ImGuiWindowStackData* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiWindowStackData* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;
    public static unsafe implicit operator ImGuiWindowStackDataPtr(ImGuiWindowStackData* ptr) => new(ptr);
    public static unsafe implicit operator ImGuiWindowStackData*(ImGuiWindowStackDataPtr wrapper) => wrapper.Ptr;
}
