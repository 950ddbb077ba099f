/*
 * Checks the span-backed string builder's overflow rules, that UTF-8 strings and string arrays
 * reach native code as NUL-terminated bytes, and how UTF-8 include paths combine.
 */
using System.Runtime.InteropServices;
using Core;
using Ellatix.Strings;
using Xunit;

namespace Tests.Foundation;

public static partial class TextTests
{
    /// <summary>
    /// strlen from the C library counts bytes up to the terminator, so it shows what pointer a
    /// RefString8 passes.
    /// </summary>
    [LibraryImport("libc.so.6", EntryPoint = "strlen")]
    private static partial nuint StrLen(RefString8 text);

    [Fact]
    public static void SpanBuilderKeepsWhatFitsAndFlagsTheRest()
    {
        // Eight chars fit exactly: id_ (3), 42 (2), 255 as FF (2) and ! (1).
        Span<char> buffer = stackalloc char[8];
        var sb = new SpanBuilder(buffer);
        sb.Append("id_");
        sb.Append(42);
        sb.Append(255, "X");
        sb.Append('!');
        Assert.Equal("id_42FF!", sb.Written.ToString());
        Assert.False(sb.Overflowed);

        sb.Append('?');
        Assert.True(sb.Overflowed);
        Assert.Equal(8, sb.Length);

        sb.Clear();
        sb.Append("too long for it");
        Assert.True(sb.Overflowed);
        // The string that does not fit is not partly written.
        Assert.Equal(0, sb.Length);
    }

    [Fact]
    public static void NativeCallsReceiveUtf8Strings()
    {
        Assert.Equal((nuint)5, StrLen((RefString8)"shade\0"u8));

        var array = (RefString8Array)new[] { "Erde", "Mönd" };
        ReadOnlySpan<Ellatix.Pointers.Ptr<byte>> items = array;
        Assert.Equal("Mönd", Utf8.GetString(items[1]));
        Assert.Equal("Erde", Utf8.GetString(items[0]));
    }

    [Fact]
    public static void IncludePathsResolveBesideTheirSource()
    {
        var dir = Utf8.Path.GetDirectoryName("shaders/lit/mesh.frag"u8);
        Assert.Equal("shaders/lit/common.glsl", Utf8.Path.Combine(dir, "common.glsl"u8).ToString());
        Assert.Equal("/abs/x.glsl", Utf8.Path.Combine(dir, "/abs/x.glsl"u8).ToString());
        // A bare file name has no directory, so the result is the other name alone.
        Assert.Equal("x.glsl", Utf8.Path.Combine(Utf8.Path.GetDirectoryName("mesh.frag"u8), "x.glsl"u8).ToString());
    }
}
