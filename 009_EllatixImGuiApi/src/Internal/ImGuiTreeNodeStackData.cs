/*
 * Describes one 40-byte tree-node stack entry at explicit offsets: the node's ID and tree flags,
 * the item flags and rect kept for nav landing, and three DrawLines fields. The pointer wrapper
 * gives nullable, implicitly convertible access to an entry held elsewhere.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct ImGuiTreeNodeStackData
{
    [FieldOffset(0)]
    public ImGuiID ID;

    [FieldOffset(4)]
    public ImGuiTreeNodeFlags TreeFlags;

    [FieldOffset(8)]
    public ImGuiItemFlags ItemFlags; // Used for nav landing

    /// <summary>
    /// NavRect takes 16 bytes (12 to 27), which is why DrawLinesX1 starts at 28.
    /// </summary>
    [FieldOffset(12)]
    public floatRect NavRect; // Used for nav landing

    [FieldOffset(28)]
    public float DrawLinesX1;

    [FieldOffset(32)]
    public float DrawLinesToNodesY2;

    /// <summary>
    /// This short ends at byte 38; the last 2 bytes pad the struct to its declared 40.
    /// </summary>
    [FieldOffset(36)]
    public short DrawLinesTableColumn;

    public ImGuiTreeNodeStackData()
    {
        ID = default;
        TreeFlags = ImGuiTreeNodeFlags.None;
        ItemFlags = ImGuiItemFlags.None;
        NavRect = default;
        DrawLinesX1 = 0f;
        DrawLinesToNodesY2 = 0f;
        DrawLinesTableColumn = 0;
    }
}

public struct ImGuiTreeNodeStackDataPtr : INullable
{
    private unsafe ImGuiTreeNodeStackData* _ptr;

    public unsafe ImGuiTreeNodeStackDataPtr(ImGuiTreeNodeStackData* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTreeNodeStackData* Ptr => _ptr;

    /// <summary>
    /// Only the stored pointer is tested; neither implicit conversion checks it, so a wrapper
    /// around null converts back to null.
    /// </summary>
    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTreeNodeStackDataPtr(ImGuiTreeNodeStackData* ptr)
    {
        return new ImGuiTreeNodeStackDataPtr(ptr);
    }

    public static unsafe implicit operator ImGuiTreeNodeStackData*(ImGuiTreeNodeStackDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
