using System;
using Core;

namespace DORDEREN;

/// <summary>
/// Prints forces, in newtons, in the unit that suits their size.
/// </summary>
public static class ForceReference
{
    public static void ToNearest(double newtons, ref SpanBuilder sb)
    {
        switch (Math.Abs(newtons))
        {
            case double.NaN: sb.Append("NaN".AsSpan()); return;
            case < 1e3: sb.Append(newtons, "F2".AsSpan()); sb.Append(" N".AsSpan()); return;
            case < 1e6: sb.Append(newtons * 1e-3, "F2".AsSpan()); sb.Append(" kN".AsSpan()); return;
            default: sb.Append(newtons * 1e-6, "F2".AsSpan()); sb.Append(" MN".AsSpan()); return;
        }
    }
}
