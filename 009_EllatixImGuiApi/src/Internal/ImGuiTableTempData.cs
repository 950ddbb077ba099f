using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Size of 136 includes padding, such as the four bytes between offsets 12 and 16 that align the
/// vector to eight.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 136)]
public struct ImGuiTableTempData
{
    [FieldOffset(0)]
    public int TableIndex; // 0x00000000: Index in g.Tables.Buf[] pool

    [FieldOffset(4)]
    public float LastTimeActive; // 0x00000004: Last timestamp this structure was used

    [FieldOffset(8)]
    public float AngledHeadersExtraWidth; // 0x00000008: Used in EndTable()

    /// <summary>
    /// Starts at 16 rather than 12 because the vector holds a pointer that needs eight-byte
    /// alignment.
    /// </summary>
    [FieldOffset(16)]
    public ImVector<ImGuiTableHeaderData> AngledHeadersRequests; // 0x00000010

    [FieldOffset(32)]
    public float2 UserOuterSize; // 0x00000020: outer_size.x passed to BeginTable()

    [FieldOffset(40)]
    public ImDrawListSplitter DrawSplitter; // 0x00000028

    /// <summary>
    /// The backups from here on are restored to the host window when the table ends, so they must
    /// be written at the end of BeginTable and read back in the same frame.
    /// </summary>
    [FieldOffset(64)]
    public floatRect HostBackupWorkRect; // 0x00000040: Backup of InnerWindow->WorkRect at the end of BeginTable()

    [FieldOffset(80)]
    public floatRect HostBackupParentWorkRect; // 0x00000050: Backup of InnerWindow->ParentWorkRect at the end of BeginTable()

    [FieldOffset(96)]
    public float2 HostBackupPrevLineSize; // 0x00000060: Backup of InnerWindow->DC.PrevLineSize at the end of BeginTable()

    [FieldOffset(104)]
    public float2 HostBackupCurrLineSize; // 0x00000068: Backup of InnerWindow->DC.CurrLineSize at the end of BeginTable()

    [FieldOffset(112)]
    public float2 HostBackupCursorMaxPos; // 0x00000070: Backup of InnerWindow->DC.CursorMaxPos at the end of BeginTable()

    [FieldOffset(120)]
    public float HostBackupColumnsOffset; // 0x00000078: Backup of OuterWindow->DC.ColumnsOffset at the end of BeginTable()

    [FieldOffset(124)]
    public float HostBackupItemWidth; // 0x0000007C: Backup of OuterWindow->DC.ItemWidth at the end of BeginTable()

    [FieldOffset(128)]
    public int HostBackupItemWidthStackSize; // 0x00000080: Backup of OuterWindow->DC.ItemWidthStack.Size at the end of BeginTable()

    /// <summary>
    /// Every field is set so managed construction matches a zero-filled native record.
    /// </summary>
    public ImGuiTableTempData()
    {
        TableIndex = 0;
        LastTimeActive = 0f;
        AngledHeadersExtraWidth = 0f;
        AngledHeadersRequests = default;
        UserOuterSize = default;
        DrawSplitter = default;
        HostBackupWorkRect = default;
        HostBackupParentWorkRect = default;
        HostBackupPrevLineSize = default;
        HostBackupCurrLineSize = default;
        HostBackupCursorMaxPos = default;
        HostBackupColumnsOffset = 0f;
        HostBackupItemWidth = 0f;
        HostBackupItemWidthStackSize = 0;
    }
}

/// <summary>
/// Carries the address only; reading through a null or freed pointer faults, and IsNull does not
/// catch freed memory.
/// </summary>
public struct ImGuiTableTempDataPtr : INullable
{
    private unsafe ImGuiTableTempData* _ptr;

    public unsafe ImGuiTableTempDataPtr(ImGuiTableTempData* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTableTempData* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTableTempDataPtr(ImGuiTableTempData* ptr)
    {
        return new ImGuiTableTempDataPtr(ptr);
    }

    public static unsafe implicit operator ImGuiTableTempData*(ImGuiTableTempDataPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
