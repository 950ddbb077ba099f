using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Explicit offsets and total size mirror the native record byte for byte, so fields must not be
/// moved, resized or reordered without the native layout changing too.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct ImGuiTableSettings
{
    [FieldOffset(0)]
    public ImGuiID ID; // 0x00000000: Table instance identifier (for persistent data)

    [FieldOffset(4)]
    public ImGuiTableFlags SaveFlags; // 0x00000004: Copy of Flags relevant for persistent saving

    [FieldOffset(8)]
    public float RefScale; // 0x00000008: Reference scale to be able to rescale columns on font/dpi changes.

    /// <summary>
    /// Count and max are 16-bit, so a table can record at most 32767 columns here.
    /// </summary>
    [FieldOffset(12)]
    public short ColumnsCount; // 0x0000000C

    [FieldOffset(14)]
    public short ColumnsCountMax; // 0x0000000E

    [FieldOffset(16)]
    public Bool8 WantApply; // 0x00000010: Set when loaded from .ini data (to enable merging/loading .ini data into an already running context)

    /// <summary>
    /// Zeroes every field explicitly, since a struct with a parameterless constructor runs it on
    /// new() but not on default.
    /// </summary>
    public ImGuiTableSettings()
    {
        ID = default;
        SaveFlags = ImGuiTableFlags.None;
        RefScale = 0f;
        ColumnsCount = 0;
        ColumnsCountMax = 0;
        WantApply = default;
    }
}

/// <summary>
/// Wraps a raw native pointer with no ownership; the pointed memory must outlive every copy of this
/// wrapper.
/// </summary>
public struct ImGuiTableSettingsPtr : INullable
{
    private unsafe ImGuiTableSettings* _ptr;

    public unsafe ImGuiTableSettingsPtr(ImGuiTableSettings* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTableSettings* Ptr => _ptr;

    /// <summary>
    /// Only checks for null, not whether the memory is still valid.
    /// </summary>
    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTableSettingsPtr(ImGuiTableSettings* ptr)
    {
        return new ImGuiTableSettingsPtr(ptr);
    }

    public static unsafe implicit operator ImGuiTableSettings*(ImGuiTableSettingsPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
