/*
 * Holds typing-select state at fixed offsets: the current request, a 64-byte inline search buffer,
 * the focus scope, the last request frame and time, and a single-char-mode lock. The pointer
 * wrapper converts implicitly to and from a raw pointer and exposes the inline buffer as a byte
 * span over the pointed-to memory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.Localization;
using Ellatix.ImGuiApi.Internal.InlineArrays;

namespace Ellatix.ImGuiApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 104)]
public struct ImGuiTypingSelectState
{
    [FieldOffset(0)]
    public ImGuiTypingSelectRequest Request; // Current request

    /// <summary>
    /// Inline 64 bytes at 24 to 87, putting FocusScope at 88; the wrapper's span length uses the
    /// same 64.
    /// </summary>
    [FieldOffset(24)]
    public unsafe fixed byte SearchBuffer[64]; // Search buffer

    [FieldOffset(88)]
    public ImGuiID FocusScope;

    [FieldOffset(92)]
    public int LastRequestFrame;

    [FieldOffset(96)]
    public float LastRequestTime;

    /// <summary>
    /// One byte at 100; the remaining 3 bytes pad the struct to 104.
    /// </summary>
    [FieldOffset(100)]
    public Bool8 SingleCharModeLock; // After a certain single char repeat count we lock into SingleCharMode.

    public ImGuiTypingSelectState()
    {
        Request = default;
        FocusScope = default;
        LastRequestFrame = 0;
        LastRequestTime = 0f;
        SingleCharModeLock = default;
    }
}

public struct ImGuiTypingSelectStatePtr : INullable
{
    private unsafe ImGuiTypingSelectState* _ptr;

    public unsafe ImGuiTypingSelectStatePtr(ImGuiTypingSelectState* ptr)
    {
        _ptr = ptr;
    }

    public unsafe ImGuiTypingSelectState* Ptr => _ptr;

    public unsafe bool IsNull() => _ptr == null;

    public static unsafe implicit operator ImGuiTypingSelectStatePtr(ImGuiTypingSelectState* ptr)
    {
        return new ImGuiTypingSelectStatePtr(ptr);
    }

    public static unsafe implicit operator ImGuiTypingSelectState*(ImGuiTypingSelectStatePtr wrapper)
    {
        return wrapper.Ptr;
    }

    public unsafe Span<byte> SearchBuffer
    {
        get
        {
            // The span starts at the buffer's first byte inside the pointed-to struct, so writes
            // go straight to that memory; reading it needs a non-null _ptr.
            return MemoryMarshal.CreateSpan(ref _ptr->SearchBuffer[0], 64);
        }
    }
}
