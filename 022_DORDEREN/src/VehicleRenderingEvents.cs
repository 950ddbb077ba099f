/*
 * Event types applied to a vehicle through Apply. Each passes its recorded data to the handler for
 * a dock, a ground impact, a destruction or a water splash.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class DockingEvent : IVehicleRenderEvent
{
	public required Vehicle OtherVehicle;
	public required DockingPort OtherDockingPort;
	public required DockingPort DockingPort;

	public void Apply(Vehicle vehicle)
	{
		// Whether the main viewport follows this vehicle, along with the vehicle's size and zoom,
		// is read before docking changes them.
		var camera = Program.MainViewport.GetCamera();
		var focusing = ReferenceEquals(camera.Following, vehicle);
		var prevsize = vehicle.MeanRadius;
		var prevzoom = vehicle.OrbitView;

		Vehicle? mainVehicle = DockingPort.Dock(vehicle, OtherVehicle, OtherDockingPort, out PoseChange poseChange);
		if (focusing && mainVehicle != null)
		{ // refocus
			mainVehicle.OrbitView = prevzoom;
			// Scales the zoom by the size ratio so the docked result is framed like the old
			// vehicle. A radius going from 10 to 20 halves DistancePower.
			mainVehicle.OrbitView.DistancePower *= prevsize / mainVehicle.MeanRadius;
			camera.SetFollow(mainVehicle, camera.TidalLocking, true, true);
			Program.GetOrbitController().SetPoseChange(poseChange);
		}
	}
}

public class GroundImpactEvent : IVehicleRenderEvent
{
	public required float ImpactKineticEnergy;
	public required float ImpactVelocity;
	public required IParentBody Parent;
	public required Vehicle Vehicle;
	public required double3 ImpactDirCcf;
	public required double3 ImpactPosCcf;

	/// <summary>
	/// True when the impact originated from a launch pad.
	/// </summary>
	public required bool IsLaunchPad;

	public void Apply(Vehicle vehicle)
	{
		// Only Celestial bodies spawn ground-impact effects, and other parents drop the event.
		if (Parent is not Celestial celestial)
			return;

		// skip effect spawning while impact effects are suppressed for this vehicle
		if (vehicle.IsImpactFxSuppressed()) return;

		celestial.TrySpawnGroundImpact(this);
	}
}

public class VehicleDestructionEvent : IVehicleRenderEvent
{
	public required VehicleDestructionCause Cause;
	public required float PeakGLoad;
	public required float PeakDynamicPressure;

	/// <summary>
	/// The event itself is passed along, so the destruction can use its cause and peak loads.
	/// </summary>
	public void Apply(Vehicle vehicle) => Universe.DestroyVehicleFromEvent(vehicle, this);
}

public class WaterSplashEvent : IVehicleRenderEvent
{
	public required float ImpactKineticEnergy;
	public required IParentBody Parent;
	public required Vehicle Vehicle;
	public required double OceanRadius;

	public void Apply(Vehicle vehicle)
	{
		// As with ground impacts, only a Celestial parent can spawn the splash.
		if (Parent is not Celestial celestial)
			return;

		// skip effect spawning while impact effects are suppressed for this vehicle
		if (vehicle.IsImpactFxSuppressed()) return;

		celestial.TrySpawnWaterSplash(this);
	}
}
