namespace Ellatix.ImGuiApi.Internal;

using Ellatix.Numerics;
using Ellatix.Pointers;
using System.Runtime.InteropServices;

/// <inheritdoc cref="im_gui_h._ImGuiInputTextState" />
[StructLayout(LayoutKind.Explicit, Size = 120)]
public struct ImGuiInputTextState
{
    /// <summary>
    /// Field <c>Ctx</c>.
    /// </summary>
    [FieldOffset(0)]
    public ImGuiContextPtr Ctx;

    /// <summary>
    /// Field <c>Stb</c>.
    /// </summary>
    [FieldOffset(8)]
    public Ptr<ImStbTexteditState> Stb;

    /// <summary>
    /// Field <c>Flags</c>.
    /// </summary>
    [FieldOffset(16)]
    public ImGuiInputTextFlags Flags;

    /// <summary>
    /// Field <c>ID</c>.
    /// </summary>
    [FieldOffset(20)]
    public ImGuiID ID;

    /// <summary>
    /// Field <c>TextLen</c>.
    /// </summary>
    [FieldOffset(24)]
    public int TextLen;

    /// <summary>
    /// Field <c>TextSrc</c>.
    /// </summary>
    [FieldOffset(32)]
    public Ptr<byte> TextSrc;

    /// <summary>
    /// Field <c>TextA</c>.
    /// </summary>
    [FieldOffset(40)]
    public ImVector<byte> TextA;

    /// <summary>
    /// Field <c>TextToRevertTo</c>.
    /// </summary>
    [FieldOffset(56)]
    public ImVector<byte> TextToRevertTo;

    /// <summary>
    /// Field <c>CallbackTextBackup</c>.
    /// </summary>
    [FieldOffset(72)]
    public ImVector<byte> CallbackTextBackup;

    /// <summary>
    /// Field <c>BufCapacity</c>.
    /// </summary>
    [FieldOffset(88)]
    public int BufCapacity;

    /// <summary>
    /// Field <c>Scroll</c>.
    /// </summary>
    [FieldOffset(92)]
    public float2 Scroll;

    /// <summary>
    /// Field <c>CursorAnim</c>.
    /// </summary>
    [FieldOffset(100)]
    public float CursorAnim;

    /// <summary>
    /// Field <c>CursorFollow</c>.
    /// </summary>
    [FieldOffset(104)]
    public Bool8 CursorFollow;

    /// <summary>
    /// Field <c>SelectedAllMouseLock</c>.
    /// </summary>
    [FieldOffset(105)]
    public Bool8 SelectedAllMouseLock;

    /// <summary>
    /// Field <c>Edited</c>.
    /// </summary>
    [FieldOffset(106)]
    public Bool8 Edited;

    /// <summary>
    /// Field <c>WantReloadUserBuf</c>.
    /// </summary>
    [FieldOffset(107)]
    public Bool8 WantReloadUserBuf;

    /// <summary>
    /// Field <c>ReloadSelectionStart</c>.
    /// </summary>
    [FieldOffset(108)]
    public int ReloadSelectionStart;

    /// <summary>
    /// Field <c>ReloadSelectionEnd</c>.
    /// </summary>
    [FieldOffset(112)]
    public int ReloadSelectionEnd;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputTextState" /> struct.
    /// </summary>
    public ImGuiInputTextState()
    {
        // The layout mixes two pointer-sized fields at 0 and 8, flags and an ID at 16 and 20, and
        // a length at 24. Four padding bytes follow so the pointer at 32 stays aligned. Three
        // 16-byte vectors sit at 40, 56 and 72, then the capacity at 88 and the scroll float2 at
        // 92.
        Ctx = default;
        Stb = default;
        Flags = ImGuiInputTextFlags.None;
        ID = default;
        // TextLen and BufCapacity are separate fields at 24 and 88; zeroing one does not affect
        // the other.
        TextLen = 0;
        TextSrc = default;
        TextA = default;
        TextToRevertTo = default;
        CallbackTextBackup = default;
        BufCapacity = 0;
        Scroll = default;
        CursorAnim = 0f;
        // The four one-byte flags at 104 to 107 pack tightly, so the selection ints begin aligned
        // at 108. The four bytes after 116 are trailing padding up to 120.
        CursorFollow = default;
        SelectedAllMouseLock = default;
        Edited = default;
        WantReloadUserBuf = default;
        ReloadSelectionStart = 0;
        ReloadSelectionEnd = 0;
    }
}

/// <summary>
/// Pointer/reference wrapper for <see cref="ImGuiInputTextState" />.
/// </summary>
public unsafe struct ImGuiInputTextStatePtr : INullable
{
    /// <summary>
    /// The wrapper holds only an address; copies share one native state.
    /// </summary>
    private ImGuiInputTextState* _ptr;

    /// <summary>
    /// Initialises a new instance of the <see cref="ImGuiInputTextStatePtr" /> struct.
    /// </summary>
    /// <param name="ptr">The pointer to wrap.</param>
    public ImGuiInputTextStatePtr(ImGuiInputTextState* ptr)
    {
        // A null pointer is kept as given; callers must check IsNull.
        _ptr = ptr;
    }

    /// <summary>
    /// Gets the underlying pointer.
    /// </summary>
    public ImGuiInputTextState* Ptr => _ptr;

    /// <inheritdoc />
    public bool IsNull() => _ptr == null;

    /// <inheritdoc />
    public static implicit operator ImGuiInputTextStatePtr(ImGuiInputTextState* ptr) => new(ptr);

    /// <inheritdoc />
    public static implicit operator ImGuiInputTextState*(ImGuiInputTextStatePtr wrapper) => wrapper.Ptr;
}
