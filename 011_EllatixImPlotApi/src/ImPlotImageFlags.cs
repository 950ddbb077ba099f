/*
 * Flags type with only None defined; zero is its sole name.
 */
namespace Ellatix.ImPlotApi;

[Flags]
public enum ImPlotImageFlags
{
    None = 0,
}
