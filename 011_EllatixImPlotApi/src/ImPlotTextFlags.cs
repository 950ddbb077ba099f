/*
 * Text flags; Vertical equals 1024, that is 1 << 10.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotTextFlags
{
    None = 0,
    Vertical = 1024,
}
