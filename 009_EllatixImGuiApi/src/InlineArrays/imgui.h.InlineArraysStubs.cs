/*
 * Fixed-length inline buffers: the runtime repeats each struct's single Items field to the count
 * in its InlineArray attribute, so the elements sit contiguously inside whatever struct holds the
 * buffer.
 */
using Ellatix.Numerics;
using Ellatix.Pointers;
using Int8 = sbyte;

namespace Ellatix.ImGuiApi.InlineArrays
{
    [System.Runtime.CompilerServices.InlineArray(5)]
    public struct Bool8_5
    {
        public Bool8 Items;
    }

    [System.Runtime.CompilerServices.InlineArray(13)]
    public struct Ptr_byte__13
    {
        public Ptr<byte> Items;
    }

    [System.Runtime.CompilerServices.InlineArray(17)]
    public struct byte_17
    {
        public byte Items;
    }

    [System.Runtime.CompilerServices.InlineArray(5)]
    public struct float2_5
    {
        public float2 Items;
    }

    [System.Runtime.CompilerServices.InlineArray(33)]
    public struct float4_33
    {
        public float4 Items;
    }

    /// <summary>
    /// This is the same element type as float4_33 but a separate type, because the length is fixed
    /// for each declaration.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(60)]
    public struct float4_60
    {
        public float4 Items;
    }

    [System.Runtime.CompilerServices.InlineArray(5)]
    public struct ushort_5
    {
        public ushort Items;
    }
}
