/*
 * Exposes a mean radius as a double.
 */
namespace DORDEREN;

public interface IRadius
{
    double MeanRadius { get; }
}
