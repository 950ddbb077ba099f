namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiIDStackTool" />
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct ImGuiIDStackTool
{
    /// <summary>
    /// Field <c>LastActiveFrame</c>.
    /// </summary>
    [FieldOffset(0)]
    public int LastActiveFrame;

    /// <summary>
    /// Field <c>StackLevel</c>.
    /// </summary>
    [FieldOffset(4)]
    public int StackLevel;

    /// <summary>
    /// Field <c>QueryId</c>.
    /// </summary>
    [FieldOffset(8)]
    public ImGuiID QueryId;

    /// <summary>
    /// Field <c>Results</c>.
    /// </summary>
    [FieldOffset(16)]
    public ImVector<ImGuiStackLevelInfo> Results;

    /// <summary>
    /// Field <c>CopyToClipboardOnCtrlC</c>.
    /// </summary>
    [FieldOffset(32)]
    public Bool8 CopyToClipboardOnCtrlC;

    /// <summary>
    /// Field <c>CopyToClipboardLastTime</c>.
    /// </summary>
    [FieldOffset(36)]
    public float CopyToClipboardLastTime;

    /// <summary>
    /// Field <c>ResultPathBuf</c>.
    /// </summary>
    [FieldOffset(40)]
    public ImGuiTextBuffer ResultPathBuf;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiIDStackTool" /> struct.
    /// </summary>
    public ImGuiIDStackTool()
    {
        // Offsets 12 to 15 are left unused so that the vector at 16 lands on an 8-byte boundary.
        // The float at 36 follows three padding bytes after the one-byte flag at 32, and the text
        // buffer at 40 fills the rest up to 56.
        LastActiveFrame = 0;
        StackLevel = 0;
        QueryId = default;
        // Results and ResultPathBuf default to all-zero layouts, which describe no allocated
        // storage on the managed side.
        Results = default;
        CopyToClipboardOnCtrlC = default;
        CopyToClipboardLastTime = 0f;
        ResultPathBuf = default;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiIDStackTool" />.
/// </summary>
public unsafe struct ImGuiIDStackToolPtr : INullable
{
    /// <summary>
    /// The wrapper neither owns nor frees the native tool state it points to.
    /// </summary>
    private ImGuiIDStackTool* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiIDStackToolPtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiIDStackToolPtr(ImGuiIDStackTool* ptr)
    {
        // Null is stored unchanged; IsNull reports it.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiIDStackTool* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiIDStackToolPtr(ImGuiIDStackTool* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiIDStackTool*(ImGuiIDStackToolPtr wrapper) => wrapper.Ptr;
}
