/*
 * Saves a preview rectangle, three cursor positions, a line text offset and a layout type in 48
 * bytes, with offsets in hex: the rectangle fills 0x00 to 0x10, each float2 takes 8 bytes, and the
 * float and enum end at 0x30.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct ImGuiComboPreviewData
{
    [FieldOffset(0x00)]
    public Ellatix.Numerics.floatRect PreviewRect;
    [FieldOffset(0x10)]
    public Ellatix.Numerics.float2 BackupCursorPos;
    [FieldOffset(0x18)]
    public Ellatix.Numerics.float2 BackupCursorMaxPos;
    [FieldOffset(0x20)]
    public Ellatix.Numerics.float2 BackupCursorPosPrevLine;
    [FieldOffset(0x28)]
    public float BackupPrevLineTextBaseOffset;
    [FieldOffset(0x2C)]
    public ImGuiLayoutType BackupLayout;

    public ImGuiComboPreviewData()
    {
        PreviewRect = default;
        BackupCursorPos = default;
        BackupCursorMaxPos = default;
        BackupCursorPosPrevLine = default;
        BackupPrevLineTextBaseOffset = 0f;
        // Horizontal is set only by this constructor; default or zeroed memory leaves BackupLayout
        // at the enum's zero value.
        BackupLayout = ImGuiLayoutType.Horizontal;
    }
}
