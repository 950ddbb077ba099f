/*
 * Only None is defined, so zero is the sole named value.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotDummyFlags
{
    None = 0,
}
