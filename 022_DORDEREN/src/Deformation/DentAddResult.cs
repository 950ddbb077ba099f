/*
 * Names the four possible outcomes of adding a dent.
 */
namespace DORDEREN.Deformation;

public enum DentAddResult
{
    Added,
    Merged,
    Replaced,
    Dropped,
}
