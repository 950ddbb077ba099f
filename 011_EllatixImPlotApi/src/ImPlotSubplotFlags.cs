/*
 * A flags enum for subplots; None, its only member, is the empty set.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotSubplotFlags
{
    None = 0,
}
