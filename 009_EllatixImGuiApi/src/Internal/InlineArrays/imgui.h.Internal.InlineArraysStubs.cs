/*
 * A single 155-element inline buffer of shorts for internal use.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Internal;
using Int8 = sbyte;

namespace Ellatix.ImGuiApi.Internal.InlineArrays
{
    [System.Runtime.CompilerServices.InlineArray(155)]
    public struct short_155
    {
        public short Items;
    }
}
