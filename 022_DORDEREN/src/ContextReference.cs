/*
 * Base for data references that write their text into a caller-supplied span. Subclasses provide
 * Format(ref SpanBuilder); the format-aware overload throws FormatException for any non-empty
 * specifier, TryFormat returns false with zero characters written when the builder overflows, and
 * both ToString overloads format into a 128-character stack buffer and copy out what was written.
 */
using System;
using Core;

namespace DORDEREN
{
    public abstract partial class ContextReference : IDataReference, ISpanFormattable, IFormattable
    {
        public abstract bool IsValid();
        public abstract void OnDataLoad(Mod mod);
        protected abstract void Format(ref SpanBuilder sb);

        protected virtual void Format(ReadOnlySpan<char> format, ref SpanBuilder sb)
        {
            if (!format.IsEmpty)
                throw new FormatException($"'{format}' is not a valid {GetType().Name} format specifier.");
            Format(ref sb);
        }

        public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider)
        {
            var sb = new SpanBuilder(destination);
            Format(format, ref sb);
            charsWritten = sb.Overflowed ? 0 : sb.Length;
            return !sb.Overflowed;
        }

        /// <summary>
        /// The format provider is ignored; only the format string is used.
        /// </summary>
        public string ToString(string? format, IFormatProvider? formatProvider) => ToString(128, format.AsSpan());

        public override string ToString() => ToString(128, default(ReadOnlySpan<char>));

        private string ToString(int capacity, ReadOnlySpan<char> format)
        {
            Span<char> buffer = stackalloc char[capacity];
            var sb = new SpanBuilder(buffer);
            Format(format, ref sb);
            return sb.Written.ToString();
        }
    }
}
