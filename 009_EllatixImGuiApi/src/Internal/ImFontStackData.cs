/*
 * Pairs a font pointer with two float sizes, before and after scaling, packed into 16 bytes: 8 for
 * the pointer, then 4 for each float.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct ImFontStackData
{
    [FieldOffset(0)]
    public ImFontPtr Font;
    [FieldOffset(8)]
    public float FontSizeBeforeScaling;
    [FieldOffset(12)]
    public float FontSizeAfterScaling;

    public ImFontStackData()
    {
        Font = default;
        FontSizeBeforeScaling = 0f;
        FontSizeAfterScaling = 0f;
    }
}
