/*
 * Pairs a color index with a saved float4 value in 20 bytes: 4 for Col, then 16 for BackupValue.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct ImGuiColorMod
{
    [FieldOffset(0)]
    public ImGuiCol Col;
    [FieldOffset(4)]
    public Ellatix.Numerics.float4 BackupValue;

    public ImGuiColorMod()
    {
        Col = ImGuiCol.Text;
        BackupValue = default;
    }
}
