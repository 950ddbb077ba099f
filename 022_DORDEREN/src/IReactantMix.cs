/*
 * Exposes the ReactantMix an object holds.
 */
namespace DORDEREN;

public interface IReactantMix
{
    ReactantMix ReactantMix { get; }
}
