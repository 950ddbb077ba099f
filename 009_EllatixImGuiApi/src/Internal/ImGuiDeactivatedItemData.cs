/*
 * Records an item ID, a frame number and two one-byte flags; these use 10 bytes, and the last two
 * pad the struct to 12.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct ImGuiDeactivatedItemData
{
    [FieldOffset(0)]
    public ImGuiID ID;
    [FieldOffset(4)]
    public int ElapseFrame;
    [FieldOffset(8)]
    public Bool8 HasBeenEditedBefore;
    [FieldOffset(9)]
    public Bool8 IsAlive;

    public ImGuiDeactivatedItemData()
    {
        ID = default;
        ElapseFrame = 0;
        HasBeenEditedBefore = default;
        IsAlive = default;
    }
}
