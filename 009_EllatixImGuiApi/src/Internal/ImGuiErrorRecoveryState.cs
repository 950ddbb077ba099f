namespace Ellatix.ImGuiApi.Internal;

using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiErrorRecoveryState" />
[StructLayout(LayoutKind.Explicit, Size = 22)]
public struct ImGuiErrorRecoveryState
{
    /// <summary>
    /// Field <c>SizeOfWindowStack</c>.
    /// </summary>
    [FieldOffset(0)]
    public short SizeOfWindowStack;

    /// <summary>
    /// Field <c>SizeOfIDStack</c>.
    /// </summary>
    [FieldOffset(2)]
    public short SizeOfIDStack;

    /// <summary>
    /// Field <c>SizeOfTreeStack</c>.
    /// </summary>
    [FieldOffset(4)]
    public short SizeOfTreeStack;

    /// <summary>
    /// Field <c>SizeOfColorStack</c>.
    /// </summary>
    [FieldOffset(6)]
    public short SizeOfColorStack;

    /// <summary>
    /// Field <c>SizeOfStyleVarStack</c>.
    /// </summary>
    [FieldOffset(8)]
    public short SizeOfStyleVarStack;

    /// <summary>
    /// Field <c>SizeOfFontStack</c>.
    /// </summary>
    [FieldOffset(10)]
    public short SizeOfFontStack;

    /// <summary>
    /// Field <c>SizeOfFocusScopeStack</c>.
    /// </summary>
    [FieldOffset(12)]
    public short SizeOfFocusScopeStack;

    /// <summary>
    /// Field <c>SizeOfGroupStack</c>.
    /// </summary>
    [FieldOffset(14)]
    public short SizeOfGroupStack;

    /// <summary>
    /// Field <c>SizeOfItemFlagsStack</c>.
    /// </summary>
    [FieldOffset(16)]
    public short SizeOfItemFlagsStack;

    /// <summary>
    /// Field <c>SizeOfBeginPopupStack</c>.
    /// </summary>
    [FieldOffset(18)]
    public short SizeOfBeginPopupStack;

    /// <summary>
    /// Field <c>SizeOfDisabledStack</c>.
    /// </summary>
    [FieldOffset(20)]
    public short SizeOfDisabledStack;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiErrorRecoveryState" /> struct.
    /// </summary>
    public ImGuiErrorRecoveryState()
    {
        // Every field is assigned explicitly because a struct constructor with no parameters must
        // leave nothing unset; all eleven counts start at zero, the same bytes a default instance
        // has. The eleven 2-byte counts fill offsets 0 to 20, which is why Size is 22 with no
        // padding.
        SizeOfWindowStack = 0;
        SizeOfIDStack = 0;
        SizeOfTreeStack = 0;
        SizeOfColorStack = 0;
        SizeOfStyleVarStack = 0;
        SizeOfFontStack = 0;
        SizeOfFocusScopeStack = 0;
        SizeOfGroupStack = 0;
        SizeOfItemFlagsStack = 0;
        SizeOfBeginPopupStack = 0;
        SizeOfDisabledStack = 0;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiErrorRecoveryState" />.
/// </summary>
public unsafe struct ImGuiErrorRecoveryStatePtr : INullable
{
    /// <summary>
    /// The wrapper holds only a raw address, so copies of it share the same native memory and the
    /// wrapper never owns or frees it.
    /// </summary>
    private ImGuiErrorRecoveryState* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiErrorRecoveryStatePtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiErrorRecoveryStatePtr(ImGuiErrorRecoveryState* ptr)
    {
        // A null pointer is accepted here without complaint; callers must check IsNull before
        // dereferencing.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiErrorRecoveryState* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiErrorRecoveryStatePtr(ImGuiErrorRecoveryState* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiErrorRecoveryState*(ImGuiErrorRecoveryStatePtr wrapper) => wrapper.Ptr;
}
