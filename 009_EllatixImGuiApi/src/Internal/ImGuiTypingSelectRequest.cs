using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.Pointers;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// Flags and length fill the first eight bytes so the buffer pointer lands on an eight-byte
/// boundary.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct ImGuiTypingSelectRequest
{
    [FieldOffset(0)]
    public ImGuiTypingSelectFlags Flags; // Flags passed to GetTypingSelectRequest()

    [FieldOffset(4)]
    public int SearchBufferLen;

    /// <summary>
    /// Points at native bytes, not a managed string; only SearchBufferLen bytes are meaningful.
    /// </summary>
    [FieldOffset(8)]
    public Ptr<byte> SearchBuffer;

    [FieldOffset(16)]
    public Bool8 SelectRequest; // Set when buffer was modified this frame, requesting a selection.

    [FieldOffset(17)]
    public Bool8 SingleCharMode; // Notify when buffer contains same character repeated, to cycle through first letter.

    /// <summary>
    /// Signed byte because values stay small, from 1 to 4.
    /// </summary>
    [FieldOffset(18)]
    public sbyte SingleCharSize; // Length in bytes of first letter codepoint (1 for ascii, 2-4 for UTF-8)

    /// <summary>
    /// Resets the pointer to default so a fresh request never refers to stale memory.
    /// </summary>
    public ImGuiTypingSelectRequest()
    {
        Flags = ImGuiTypingSelectFlags.None;
        SearchBufferLen = 0;
        SearchBuffer = default;
        SelectRequest = default;
        SingleCharMode = default;
        SingleCharSize = 0;
    }
}

/// <summary>
/// Non-owning wrapper; the request record lives in native memory.
/// </summary>
public struct ImGuiTypingSelectRequestPtr : INullable
{
    private unsafe ImGuiTypingSelectRequest* _ptr;

    public unsafe ImGuiTypingSelectRequestPtr(ImGuiTypingSelectRequest* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTypingSelectRequest* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTypingSelectRequestPtr(ImGuiTypingSelectRequest* ptr)
    {
        return new ImGuiTypingSelectRequestPtr(ptr);
    }

    public static unsafe implicit operator ImGuiTypingSelectRequest*(ImGuiTypingSelectRequestPtr wrapper)
    {
        return wrapper.Ptr;
    }
}
