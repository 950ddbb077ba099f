/*
 * Lays a 24-byte text index over native memory at fixed byte offsets: a vector of line offsets and
 * an end offset. A pointer wrapper holds a raw pointer to such a struct, converts implicitly to
 * and from that pointer, and reports whether it is null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// EndOffset covers bytes 16 to 19, so the declared size of 24 leaves 4 trailing bytes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ImGuiTextIndex
{
    [FieldOffset(0)]
    public ImVector<int> LineOffsets;

    [FieldOffset(16)]
    public int EndOffset; // Index of the end of the buffer

    public ImGuiTextIndex()
    {
        LineOffsets = default;
        EndOffset = 0;
    }
}

public struct ImGuiTextIndexPtr : INullable
{
    private unsafe ImGuiTextIndex* _ptr;

    public unsafe ImGuiTextIndexPtr(ImGuiTextIndex* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTextIndex* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTextIndexPtr(ImGuiTextIndex* ptr)
    {
        return new ImGuiTextIndexPtr(ptr);
    }

    public static unsafe implicit operator ImGuiTextIndex*(ImGuiTextIndexPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
