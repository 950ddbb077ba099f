/*
 * Line flags on bits 10–14; Segments|Loop equals 1024+2048=3072.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotLineFlags
{
    None = 0,
    Segments = 1 << 10,
    Loop = 1 << 11,
    SkipNaN = 1 << 12,
    NoClip = 1 << 13,
    Shaded = 1 << 14
}
