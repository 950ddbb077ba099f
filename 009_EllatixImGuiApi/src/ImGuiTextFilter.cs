using Ellatix.Pointers;
using System.Runtime.InteropServices;
using Ellatix.Pointers.Extensions;

namespace Ellatix.ImGuiApi;

/// <summary>
/// Represents the <c>ImGuiTextFilter</c> struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x118)]
public unsafe struct ImGuiTextFilter
{
    /// <summary>
    /// Represents the <c>ImGuiTextFilter.ImGuiTextRange</c> struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x10)]
    public struct ImGuiTextRange
    {
        /// <summary>
        /// The <c>b</c> field.
        /// </summary>
        [FieldOffset(0x0000)]
        public byte* B;

        /// <summary>
        /// The <c>e</c> field.
        /// </summary>
        [FieldOffset(0x0008)]
        public byte* E;

        /// <summary>
        /// Creates a new instance of <see cref="ImGuiTextRange"/>.
        /// </summary>
        public ImGuiTextRange(ReadOnlySpan<byte> range)
        {
            // The range borrows the span's memory by address: B and E stay valid only while the
            // source bytes stay pinned and alive, because nothing here copies them.
            B = range.AsPointer();
            // E is one past the last byte, so the range is half-open. For example, a 5-byte span
            // starting at B gives E equal to B plus 5, and an empty span gives E equal to B.
            E = B + range.Length;
        }
    }

    /// <summary>
    /// The <c>InputBuf</c> field.
    /// </summary>
    [FieldOffset(0x0000)]
    public fixed byte InputBuf[256];

    /// <summary>
    /// The <c>Filters</c> field.
    /// </summary>
    [FieldOffset(0x0100)]
    public ImVector<ImGuiTextRange> Filters;

    /// <summary>
    /// The <c>CountGrep</c> field.
    /// </summary>
    [FieldOffset(0x0110)]
    public int CountGrep;

    /// <summary>
    /// See <see cref="InputBuf"/>.
    /// </summary>
    private static int InputBufSize => 256;

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiTextFilter"/>.
    /// </summary>
    public ImGuiTextFilter()
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="ImGuiTextFilter"/>.
    /// </summary>
    public ImGuiTextFilter(ImString defaultFilter = default) : this()
    {
        // When the default filter is null, the buffer is left zeroed and Build is not called, so
        // the filter starts with no ranges.
        if (!defaultFilter.IsNull())
        {
            // InputBuf is a fixed buffer inside the struct, so it is pinned to get a pointer it
            // can write through.
            fixed (byte* buffer = InputBuf)
            {
                var span = new Span<byte>(buffer, InputBufSize);
                var sourceSpan = defaultFilter.AsSpan();

                // Input longer than the 256-byte buffer is cut to exactly 256 bytes. In that case
                // no terminating zero byte fits inside InputBuf.
                if (sourceSpan.Length > InputBufSize)
                {
                    sourceSpan = sourceSpan[..InputBufSize];
                }

                sourceSpan.CopyTo(span);
                // Build runs only after the text has been copied in, because it parses InputBuf
                // into the Filters ranges.
                this.Build();
            }
        }
    }
}
