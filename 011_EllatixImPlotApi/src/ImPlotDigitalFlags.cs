/*
 * Flags type with only None; no other bit is named.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotDigitalFlags
{
    None = 0,
}
