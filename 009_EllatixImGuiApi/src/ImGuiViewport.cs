using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiViewport</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x68)]
public unsafe struct ImGuiViewport
{
    /// <summary>
    /// The <c>ID</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public ImGuiID ID;

    /// <summary>
    /// See <see cref="ImGuiViewportFlags"/>.
    /// </summary>
    [FieldOffset(0x0004)]
    public ImGuiViewportFlags Flags;

    /// <summary>
    /// Main Area: Position of the viewport (Dear ImGui coordinates are the same as OS desktop/native coordinates)
    /// </summary>
    [FieldOffset(0x0008)]
    public float2 Pos;

    /// <summary>
    /// Main Area: Size of the viewport.
    /// </summary>
    [FieldOffset(0x0010)]
    public float2 Size;

    /// <summary>
    /// The <c>FramebufferScale</c> field.
    /// </summary>
    [FieldOffset(0x0018)]
    public float2 FramebufferScale;

    /// <summary>
    /// Work Area: Position of the viewport minus task bars, menus bars, status bars (>= Pos)
    /// </summary>
    [FieldOffset(0x0020)]
    public float2 WorkPos;

    /// <summary>
    /// Work Area: Size of the viewport minus task bars, menu bars, status bars (<= Size)
    /// </summary>
    [FieldOffset(0x0028)]
    public float2 WorkSize;

    /// <summary>
    /// The <c>DpiScale</c> field.
    /// </summary>
    [FieldOffset(0x0030)]
    public float DpiScale;

    /// <summary>
    /// (Advanced) 0: no parent. Instruct the platform back-end to setup a parent/child relationship between platform windows.
    /// </summary>
    [FieldOffset(0x0034)]
    public ImGuiID ParentViewportId;

    /// <summary>
    /// The <c>DrawData</c> field.
    /// </summary>
    [FieldOffset(0x0038)]
    public ImDrawDataPtr DrawData;

    /// <summary>
    /// The <c>RendererUserData</c> field.
    /// </summary>
    [FieldOffset(0x0040)]
    public nint RendererUserData;

    /// <summary>
    /// (Advanced) Platform instance for backup of platform-specific data for this viewport.
    /// </summary>
    [FieldOffset(0x0048)]
    public nint PlatformUserData;

    /// <summary>
    /// (Advanced) Platform/backend native handles: e.g. Win32 HWND, GLFW WIndow* etc.
    /// </summary>
    [FieldOffset(0x0050)]
    public nint PlatformHandle;

    /// <summary>
    /// The <c>PlatformHandleRaw</c> field.
    /// </summary>
    [FieldOffset(0x0058)]
    public nint PlatformHandleRaw;

    /// <summary>
    /// (Advanced) Is the viewport's platform window created by us? (as opposed to e.g. window managed by user)
    /// </summary>
    [FieldOffset(0x0060)]
    public Bool8 PlatformWindowCreated;

    /// <summary>
    /// The <c>PlatformRequestMove</c> field.
    /// </summary>
    [FieldOffset(0x0061)]
    public Bool8 PlatformRequestMove;

    /// <summary>
    /// The <c>PlatformRequestResize</c> field.
    /// </summary>
    [FieldOffset(0x0062)]
    public Bool8 PlatformRequestResize;

    /// <summary>
    /// The <c>PlatformRequestClose</c> field.
    /// </summary>
    [FieldOffset(0x0063)]
    public Bool8 PlatformRequestClose;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiViewport"/>.
    /// </summary>
    public ImGuiViewport()
    {
    }
}

/// <summary>
/// Represents a pointer to a <see cref="ImGuiViewport"/>.
/// </summary>
public unsafe partial struct ImGuiViewportPtr(ImGuiViewport* ptr) : INullable
{
    /// <summary>
    /// Points to the underlying data.
    /// </summary>
    public ImGuiViewport* Ptr { get; } = ptr;

    /// <summary>
    /// Checks if this pointer is null.
    /// </summary>
    public bool IsNull()
    {
        // The check only tests the address. Viewports are owned by the native context, so the
        // pointer does not keep one alive. The layout is 0x68 bytes. Pointer-sized handles start
        // at 0x38, 8-byte aligned after ParentViewportId at 0x34, and are followed by four
        // one-byte flags at 0x60 to 0x63, with padding to 0x68. Per the field notes, WorkPos is at
        // or beyond Pos and WorkSize is at most Size.
        return (nint)Ptr == nint.Zero;
    }

    /// <summary>
    /// Converts a <see cref="ImGuiViewport"/> to a <see cref="ImGuiViewportPtr"/>.
    /// </summary>
    public static implicit operator ImGuiViewportPtr(ImGuiViewport* ptr) => new ImGuiViewportPtr(ptr);

    /// <summary>
    /// Converts a <see cref="ImGuiViewportPtr"/> to a <see cref="ImGuiViewport"/>.
    /// </summary>
    public static implicit operator ImGuiViewport*(ImGuiViewportPtr wrapper) => wrapper.Ptr;

}
