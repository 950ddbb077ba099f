namespace Ellatix.ImGuiApi.Internal;

using Ellatix.Numerics;
using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiGroupData" />
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct ImGuiGroupData
{
    /// <summary>
    /// Field <c>WindowID</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiID WindowID;

    /// <summary>
    /// Field <c>BackupCursorPos</c>.
    /// </summary>
    [FieldOffset(4)]
    public float2 BackupCursorPos;

    /// <summary>
    /// Field <c>BackupCursorMaxPos</c>.
    /// </summary>
    [FieldOffset(12)]
    public float2 BackupCursorMaxPos;

    /// <summary>
    /// Field <c>BackupCursorPosPrevLine</c>.
    /// </summary>
    [FieldOffset(20)]
    public float2 BackupCursorPosPrevLine;

    /// <summary>
    /// Field <c>BackupIndent</c>.
    /// </summary>
    [FieldOffset(28)]
    public float BackupIndent;

    /// <summary>
    /// Field <c>BackupGroupOffset</c>.
    /// </summary>
    [FieldOffset(32)]
    public float BackupGroupOffset;

    /// <summary>
    /// Field <c>BackupCurrLineSize</c>.
    /// </summary>
    [FieldOffset(36)]
    public float2 BackupCurrLineSize;

    /// <summary>
    /// Field <c>BackupCurrLineTextBaseOffset</c>.
    /// </summary>
    [FieldOffset(44)]
    public float BackupCurrLineTextBaseOffset;

    /// <summary>
    /// Field <c>BackupActiveIdIsAlive</c>.
    /// </summary>
    [FieldOffset(48)]
    public ImGuiID BackupActiveIdIsAlive;

    /// <summary>
    /// Field <c>BackupDeactivatedIdIsAlive</c>.
    /// </summary>
    [FieldOffset(52)]
    public Bool8 BackupDeactivatedIdIsAlive;

    /// <summary>
    /// Field <c>BackupHoveredIdIsAlive</c>.
    /// </summary>
    [FieldOffset(53)]
    public Bool8 BackupHoveredIdIsAlive;

    /// <summary>
    /// Field <c>BackupIsSameLine</c>.
    /// </summary>
    [FieldOffset(54)]
    public Bool8 BackupIsSameLine;

    /// <summary>
    /// Field <c>EmitItem</c>.
    /// </summary>
    [FieldOffset(55)]
    public Bool8 EmitItem;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiGroupData" /> struct.
    /// </summary>
    public ImGuiGroupData()
    {
        // The offsets run without gaps: three float2 values at 4, 12 and 20 take 8 bytes each,
        // floats at 28 and 32, a float2 at 36, a float at 44 and an ID at 48. The four single-byte
        // flags at 52 to 55 close the struct at exactly 56 bytes.
        WindowID = default;
        BackupCursorPos = default;
        BackupCursorMaxPos = default;
        BackupCursorPosPrevLine = default;
        BackupIndent = 0f;
        BackupGroupOffset = 0f;
        BackupCurrLineSize = default;
        BackupCurrLineTextBaseOffset = 0f;
        // The three "IsAlive" backups are unlike one another: the first is an ID of 4 bytes and
        // the other two are single-byte booleans. Changing one of them to match the others would
        // shift every offset that follows.
        BackupActiveIdIsAlive = default;
        BackupDeactivatedIdIsAlive = default;
        BackupHoveredIdIsAlive = default;
        BackupIsSameLine = default;
        EmitItem = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiGroupData" />.
/// </summary>
public unsafe struct ImGuiGroupDataPtr : INullable
{
    /// <summary>
    /// Copying this wrapper copies only the address, never the group data itself.
    /// </summary>
    private ImGuiGroupData* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiGroupDataPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiGroupDataPtr(ImGuiGroupData* ptr)
    {
        // A null pointer is kept as given; check IsNull before reading fields.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiGroupData* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiGroupDataPtr(ImGuiGroupData* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiGroupData*(ImGuiGroupDataPtr wrapper) => wrapper.Ptr;
}
