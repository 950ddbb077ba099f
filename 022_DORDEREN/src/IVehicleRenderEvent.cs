/*
 * Render event applied to a Vehicle.
 */
namespace DORDEREN;

public interface IVehicleRenderEvent
{
    void Apply(Vehicle vehicle);
}
