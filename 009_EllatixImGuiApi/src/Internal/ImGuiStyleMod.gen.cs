/*
 * Stores a style variable index and an 8-byte backup that is read either as two ints or two
 * floats, since both fields share offset 4 and writing one overwrites the other.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 12), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiStyleMod
{
    [FieldOffset(0)] public ImGuiStyleVar VarIdx;
    [FieldOffset(4)] public int2 BackupInt;
    [FieldOffset(4)] public float2 BackupFloat;

    public ImGuiStyleMod()
    {
        VarIdx = ImGuiStyleVar.Alpha;
        BackupInt = default;
        BackupFloat = default;
    }
}
