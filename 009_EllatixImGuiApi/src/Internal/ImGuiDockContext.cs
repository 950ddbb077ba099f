/*
 * Groups dock state in 56 bytes: a storage table at 0, vectors of requests and node settings at 16
 * and 32, then a rebuild flag at 48 with padding up to 56.
 */
using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct ImGuiDockContext
{
    [FieldOffset(0)]
    public ImGuiStorage Nodes;
    [FieldOffset(16)]
    public ImVector<ImGuiDockRequest> Requests;
    [FieldOffset(32)]
    public ImVector<ImGuiDockNodeSettings> NodesSettings;
    [FieldOffset(48)]
    public Bool8 WantFullRebuild;

    public ImGuiDockContext()
    {
        Nodes = default;
        Requests = default;
        NodesSettings = default;
        WantFullRebuild = default;
    }
}
