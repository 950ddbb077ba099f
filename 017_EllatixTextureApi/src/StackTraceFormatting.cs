/*
 * Turns a captured StackTrace into short readable lines of the form method : file : line for load
 * diagnostics. Leading frames whose namespace starts with Ellatix are skipped. Frames without
 * source or method info, or from assemblies named Microsoft or System, are dropped, and output
 * stops after the requested count.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ellatix.TextureApi;

internal static class StackTraceFormatting
{
    public static IList<string> FriendlyStackTraceStrings(this StackTrace? stackTrace, int stackFrameCount)
    {
        // A null trace yields a one-element list holding a placeholder message.
        if (stackTrace == null)
        {
            const int SIZE = 1;
            List<string> list = new(SIZE);
            CollectionsMarshal.SetCount(list, SIZE);
            var span = CollectionsMarshal.AsSpan(list);
            const int IDX = 0;
            span[IDX] = "No stack trace";
            return list;
        }

        var indent = "";
        List<string> stackFrameStrings = new();
        // Frames up to the first one outside a Ellatix namespace are skipped, so the output starts
        // at caller code.
        var startIndex = GetFirstClientStackFrameIndex(stackTrace);
        for (int i = startIndex; i < stackTrace.FrameCount; i++)
        {
            var sf = stackTrace.GetFrame(i);
            if (sf == null || IsIgnoredStackFrame(sf)) continue;
            stackFrameStrings.Add(BuildStackFrameString(indent, sf));
            // Counts only emitted frames, and a count of 0 or less never reaches zero here, so
            // every remaining frame is kept.
            if (--stackFrameCount == 0) break;
            // Each later frame is indented by one more space, showing call depth.
            indent += " ";
        }

        return stackFrameStrings;
    }

    private static string BuildStackFrameString(string stackIndent, StackFrame stackFrame) =>
        $"{stackIndent}{stackFrame.GetMethod()!.Name} : {stackFrame.GetFileName()} : {stackFrame.GetFileLineNumber()}";

    private static int GetFirstClientStackFrameIndex(StackTrace stackTrace)
    {
        for (var i = 0; i < stackTrace.FrameCount; i++)
        {
            var frame = stackTrace.GetFrame(i);
            string? frameNamespace = frame?.GetMethod()?.DeclaringType?.Namespace;
            // Frames whose namespace cannot be resolved are passed over rather than returned.
            if (frameNamespace != null && !frameNamespace.StartsWith("Ellatix")) return i;
        }

        // If every frame is in a Ellatix namespace, the result is an empty list.
        return stackTrace.FrameCount;
    }

    private static bool IsIgnoredStackFrame(StackFrame? stackFrame)
    {
        if (!stackFrame.HasSource() || !stackFrame.HasMethod()) return true;

        var assemblyName = stackFrame.GetMethod()?.DeclaringType?.Assembly.FullName;
        return assemblyName == null || assemblyName.StartsWith("Microsoft") || assemblyName.StartsWith("System");
    }
}
