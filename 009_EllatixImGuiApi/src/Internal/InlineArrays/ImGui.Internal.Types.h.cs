/*
 * Inline buffers for internal types, mostly two elements long, with 4-, 6- and 8-element ones. The
 * runtime lays each struct's lone Items field out count times in a row, so indexing the buffer as
 * a span reads the elements in place.
 */
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Int8 = sbyte;

namespace Ellatix.ImGuiApi.Internal.InlineArrays
{
    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct ImDrawListPtr_2
    {
        public ImDrawListPtr Items;
    }

    [System.Runtime.CompilerServices.InlineArray(6)]
    public struct ImGuiDebugAllocEntry_6
    {
        public ImGuiDebugAllocEntry Items;
    }

    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct ImGuiDockNodePtr_2
    {
        public ImGuiDockNodePtr Items;
    }

    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct ImGuiID_2
    {
        public ImGuiID Items;
    }

    /// <summary>
    /// As with any inline array, the indexer is bounds-checked, so an index past 7 throws instead
    /// of reading past the buffer.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(8)]
    public struct byte_8
    {
        public byte Items;
    }

    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct float2_2
    {
        public float2 Items;
    }

    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct floatRect_2
    {
        public floatRect Items;
    }

    [System.Runtime.CompilerServices.InlineArray(2)]
    public struct uint_2
    {
        public uint Items;
    }

    [System.Runtime.CompilerServices.InlineArray(8)]
    public struct uint_8
    {
        public uint Items;
    }

    [System.Runtime.CompilerServices.InlineArray(4)]
    public struct ushort_4
    {
        public ushort Items;
    }
}
