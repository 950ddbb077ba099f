/*
 * Table and texture enumerations, plus stbrp_node, whose private int, int and nint fields fix only
 * its size and layout.
 */
using System;

namespace Ellatix.ImGuiApi;

public struct stbrp_node
{
    private int x;
    private int y;
    private nint next;
}

public enum ImGuiTableBgTarget
{
    None = 0,
    RowBg0,
    RowBg1,
    CellBg,
}

[Flags]
public enum ImGuiTableRowFlags
{
    None = 0,
    Headers = 1 << 0,
}

public enum ImTextureFormat
{
    RGBA32,
    Alpha8,
}

public enum ImTextureStatus
{
    Ok,
    Destroyed,
    WantCreate,
    WantUpdates,
    WantDestroy,
}
