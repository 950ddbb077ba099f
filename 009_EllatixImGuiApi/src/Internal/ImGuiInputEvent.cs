namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputEvent" />
[StructLayout(LayoutKind.Explicit, Size = 28)]
public struct ImGuiInputEvent
{
    /// <summary>
    /// Field <c>Type</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiInputEventType Type;

    /// <summary>
    /// Field <c>Source</c>.
    /// </summary>
    [FieldOffset(4)]
    public ImGuiInputSource Source;

    /// <summary>
    /// Field <c>EventId</c>.
    /// </summary>
    [FieldOffset(8)]
    public uint EventId;

    /// <summary>
    /// Field <c>MousePos</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventMousePos MousePos;

    /// <summary>
    /// Field <c>MouseWheel</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventMouseWheel MouseWheel;

    /// <summary>
    /// Field <c>MouseButton</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventMouseButton MouseButton;

    /// <summary>
    /// Field <c>MouseViewport</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventMouseViewport MouseViewport;

    /// <summary>
    /// Field <c>Key</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventKey Key;

    /// <summary>
    /// Field <c>Text</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventText Text;

    /// <summary>
    /// Field <c>AppFocused</c>.
    /// </summary>
    [FieldOffset(12)]
    public ImGuiInputEventAppFocused AppFocused;

    /// <summary>
    /// Field <c>AddedByTestEngine</c>.
    /// </summary>
    [FieldOffset(24)]
    public Bool8 AddedByTestEngine;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEvent" /> struct.
    /// </summary>
    public ImGuiInputEvent()
    {
        // All seven payload fields share offset 12 as an overlapping union, so only the member
        // chosen by Type holds meaningful data. Each later assignment overwrites the bytes of the
        // earlier ones. The largest payload takes 12 bytes, ending at 24, where AddedByTestEngine
        // begins; three padding bytes bring the total to 28.
        Type = ImGuiInputEventType.None;
        Source = ImGuiInputSource.None;
        EventId = 0u;
        MousePos = default;
        MouseWheel = default;
        MouseButton = default;
        MouseViewport = default;
        Key = default;
        Text = default;
        AppFocused = default;
        AddedByTestEngine = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputEvent" />.
/// </summary>
public unsafe struct ImGuiInputEventPtr : INullable
{
    /// <summary>
    /// Copies of the wrapper alias one native event.
    /// </summary>
    private ImGuiInputEvent* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputEventPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputEventPtr(ImGuiInputEvent* ptr)
    {
        // A null pointer is accepted; IsNull must be checked before use.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputEvent* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputEventPtr(ImGuiInputEvent* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputEvent*(ImGuiInputEventPtr wrapper) => wrapper.Ptr;
}
