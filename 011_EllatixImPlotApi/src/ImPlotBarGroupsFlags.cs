/*
 * Bar-group flags; Horizontal and Stacked occupy bits 10 and 11 and can be combined.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotBarGroupsFlags
{
    None = 0,
    Horizontal = 1 << 10,
    Stacked = 1 << 11,
}
