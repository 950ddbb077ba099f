/*
 * Fixes the 72-byte layout of a stack level record: a 4-byte ID, a signed frame counter and a
 * success flag packed at bytes 4 and 5, the data type at 8, and a 57-byte inline description from
 * 12 to 69, with the rest as padding.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Strings;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 72), System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public struct ImGuiStackLevelInfo
{
    [FieldOffset(0)] public ImGuiID ID;
    [FieldOffset(4)] public sbyte QueryFrameCount;
    /// <summary>
    /// Obtained by DebugHookIdInfo()
    /// </summary>
    [FieldOffset(5)] public Bool8 QuerySuccess;
    [FieldOffset(8)] public ImGuiDataType DataType;
    [FieldOffset(12)] public unsafe fixed byte Desc[57];

    public ImGuiStackLevelInfo()
    {
        ID = default;
        QueryFrameCount = 0;
        QuerySuccess = default;
        DataType = ImGuiDataType.S8;
    }
}
