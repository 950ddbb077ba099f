using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Ellatix.Monitor.Subprocess;

/// <summary>How many bytes a pipe holds unread, as its system tells.</summary>
internal static partial class PipeBytes
{
    /// <summary>Linux's ioctl request for the bytes a pipe or socket holds unread.</summary>
    private const nuint FIONREAD = 0x541B;

    /// <summary>The bytes waiting in <paramref name="pipe"/>, or -1 where this system cannot tell (macOS: its ioctl is variadic, which P/Invoke cannot call there).</summary>
    public static int Waiting(SafePipeHandle pipe)
    {
        if (OperatingSystem.IsLinux())
        {
            return Ioctl((int)pipe.DangerousGetHandle(), FIONREAD, out int count) == 0 ? count : -1;
        }
        if (OperatingSystem.IsWindows())
        {
            return PeekNamedPipe(pipe, 0, 0, 0, out int available, 0) ? available : -1;
        }
        return -1;
    }

    [LibraryImport("libc", EntryPoint = "ioctl")]
    private static partial int Ioctl(int fd, nuint request, out int count);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PeekNamedPipe(SafePipeHandle pipe, nint buffer, int size, nint read, out int available, nint left);
}
