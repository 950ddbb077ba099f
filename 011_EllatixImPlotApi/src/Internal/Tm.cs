using System;
using System.Runtime.InteropServices;

namespace Ellatix.ImPlotApi.Internal;

/// <summary>
/// C's broken-down time, struct tm, as the ImPlot time calls read and write it: nine ints, then (on
/// glibc) a long offset from UTC and a zone name pointer, 56 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct Tm
{
    [FieldOffset(0)] public int Sec;
    [FieldOffset(4)] public int Min;
    [FieldOffset(8)] public int Hour;
    [FieldOffset(12)] public int MDay;
    [FieldOffset(16)] public int Mon;
    [FieldOffset(20)] public int Year;
    [FieldOffset(24)] public int WDay;
    [FieldOffset(28)] public int YDay;
    [FieldOffset(32)] public int IsDst;
    [FieldOffset(40)] public long GmtOff;
    [FieldOffset(48)] public nint Zone;

    /// <summary>
    /// The fields of a DateTime as C counts them: years from 1900, months from 0, and daylight
    /// saving left for the native side to work out.
    /// </summary>
    public static Tm From(DateTime d) => new()
    {
        Sec = d.Second, Min = d.Minute, Hour = d.Hour, MDay = d.Day, Mon = d.Month - 1, Year = d.Year - 1900,
        WDay = (int)d.DayOfWeek, YDay = d.DayOfYear - 1, IsDst = -1,
    };

    public DateTime ToDateTime(DateTimeKind kind) => new(Year + 1900, Mon + 1, MDay, Hour, Min, Sec, kind);
}
