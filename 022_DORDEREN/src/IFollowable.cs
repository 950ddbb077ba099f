/*
 * Object with id, position, velocity, orientation and radius that also exposes an OrbitView.
 */
namespace DORDEREN;

public interface IFollowable : IObjectId, IPosition, IVelocity, IOrientation, IRadius
{
    OrbitView OrbitView { get; }
}
