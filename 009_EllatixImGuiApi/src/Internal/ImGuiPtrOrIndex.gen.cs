using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Index ends at byte 12 (8 + 4), and the last 4 bytes pad the struct to 16 so it stays 8-byte
/// aligned for Ptr.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiPtrOrIndex
{
    [FieldOffset(0)] public nint Ptr;
    /// <summary>
    /// Usually index into a vector/array storing multiple instances of a same type.
    /// </summary>
    [FieldOffset(8)] public int Index;

    /// <summary>
    /// Both members start at zero, so a fresh value holds no pointer and index 0.
    /// </summary>
    public ImGuiPtrOrIndex()
    {
        Ptr = 0;
        Index = 0;
    }
}
