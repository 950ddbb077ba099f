/*
 * Lays out a 12-byte record of an int index and two float widths at offsets 0, 4 and 8, and its
 * parameterless constructor sets all three to zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 12), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiShrinkWidthItem
{
    [FieldOffset(0)] public int Index;
    [FieldOffset(4)] public float Width;
    [FieldOffset(8)] public float InitialWidth;

    public ImGuiShrinkWidthItem()
    {
        Index = 0;
        Width = 0f;
        InitialWidth = 0f;
    }
}
