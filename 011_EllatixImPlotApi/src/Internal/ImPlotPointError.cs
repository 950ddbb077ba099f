using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi.Internal;

/// <summary>
/// A point with its negative and positive error (four doubles), reached only through
/// <see cref="ImPlotPointErrorPtr"/>.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 32)]
public struct ImPlotPointError
{
}
