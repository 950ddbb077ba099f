/*
 * Two 155-element inline buffers, one of key data and one of internal key-owner data, stored in
 * place inside their containing structs.
 */
using Ellatix.ImGuiApi;

namespace Ellatix.ImGuiApi.InlineArrays
{
    [System.Runtime.CompilerServices.InlineArray(155)]
    public struct ImGuiKeyData_155
    {
        public ImGuiKeyData Items;
    }

    [System.Runtime.CompilerServices.InlineArray(155)]
    public struct ImGuiKeyOwnerData_155
    {
        public Ellatix.ImGuiApi.Internal.ImGuiKeyOwnerData Items;
    }
}
