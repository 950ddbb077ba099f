/*
 * Describes a context hook in 32 bytes: hook ID, hook type and owner ID fill the first 12, bytes
 * 12 to 15 pad, then callback and user data follow as raw nint addresses that nothing here calls
 * or frees.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ImGuiContextHook
{
    [FieldOffset(0)]
    public ImGuiID HookId;
    [FieldOffset(4)]
    public ImGuiContextHookType Type;
    [FieldOffset(8)]
    public ImGuiID Owner;
    [FieldOffset(16)]
    public nint Callback;
    [FieldOffset(24)]
    public nint UserData;

    public ImGuiContextHook()
    {
        HookId = default;
        Type = ImGuiContextHookType.NewFramePre;
        Owner = default;
        Callback = 0;
        UserData = 0;
    }
}
