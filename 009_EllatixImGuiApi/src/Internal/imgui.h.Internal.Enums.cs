/*
 * Declares internal enumerations that each name only their zero value, so the [Flags] ones can
 * express just the empty set, and ImGuiLocKey names no value at all.
 */
namespace Ellatix.ImGuiApi.Internal;

[Flags]
public enum ImGuiItemStatusFlags
{
    None = 0,
}

[Flags]
public enum ImGuiNextWindowDataFlags
{
    None = 0,
}

[Flags]
public enum ImGuiNavMoveFlags
{
    None = 0,
}

[Flags]
public enum ImGuiScrollFlags
{
    None = 0,
}

[Flags]
public enum ImGuiInputFlags
{
    None = 0,
}

[Flags]
public enum ImGuiMultiSelectFlags
{
    None = 0,
}

[Flags]
public enum ImGuiDebugLogFlags
{
    None = 0,
}

public enum ImGuiInputEventType
{
    None = 0,
}

public enum ImGuiContextHookType
{
    NewFramePre = 0,
}

public enum ImGuiLocKey
{
}
