using Ellatix.Numerics;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

/// <summary>
/// Destroys the parts of a vehicle that exceeded their crash tolerance, spawning
/// explosions and debris. When the player's vehicle is split and loses control, the
/// largest controllable fragment becomes the controlled vehicle.
/// </summary>
public class PartFailureEvent : IVehicleRenderEvent {
    public required List<Part> FailedParts;
    public required bool DestroyWholeVehicle;

    // Fragments produced by the failures, reused across applies.
    private readonly List<Vehicle> _fragments = [];

    public void Apply(Vehicle vehicle) {
        if (vehicle.IsDisposed) {
            return;
        }

        // A whole-vehicle failure skips per-part handling: one explosion, heavy debris, then the
        // crew is killed with the vehicle.
        if (DestroyWholeVehicle) {
            Log.Warning($"Vehicle '{vehicle.Id}' destroyed - {FailedParts.Count} parts exceeded their crash tolerance at once");

            // One explosion for the whole vehicle before it is destroyed.
            var propellantMass = vehicle.PropellantMass;
            var ctx = new ExplosionContext {
                Vehicle = vehicle,
                PropellantMassKg = propellantMass,
                IntensityJ = propellantMass * 1e6f,
                AmbientPressurePa = vehicle.PhysicsEnvironment.AtmosphericPressure,
                Cause = VehicleDestructionCause.ExcessiveGForce,
            };

            ExplosionSystem.SpawnForDestruction(in ctx);

            PartFailure.ShedDebris(vehicle, 12, null, true);
            Universe.DestroyVehicle(vehicle, CrewDisposition.Kill);
            return;
        }

        // Captured before destruction, since isolating parts can clear the controlled vehicle.
        var wasPlayerVehicle = Program.ControlledVehicle == vehicle;

        // Spawn one explosion per failed part before IsolateAndDestroy changes the
        // vehicle's structure, while the part's propellant can still be measured.
        foreach (var part in FailedParts) {
            // The owner is reread per part because earlier isolations may have moved the part to
            // another vehicle or disposed it.
            var owner = part.Tree.OwningVehicle;
            if (owner == null || owner.IsDisposed) {
                continue;
            }

            var propellantMass = ComputeFragmentPropellantMassKg(owner, part);
            var ctx = new ExplosionContext {
                Vehicle = owner,
                Part = part,
                PropellantMassKg = propellantMass,
                IntensityJ = propellantMass * 1e6f,
                AmbientPressurePa = owner.PhysicsEnvironment.AtmosphericPressure,
                Cause = VehicleDestructionCause.ExcessiveGForce,
                RoutedExplosionId = ClassifyPartFailureExplosionId(part),
            };

            ExplosionSystem.SpawnForDestruction(in ctx);
        }

        _fragments.Clear();
        // Counts only parts whose owner survives, so the debris rolls depend on order and on
        // skipped parts.
        var index = 0;
        foreach (var part in FailedParts) {
            var owner = part.Tree.OwningVehicle;
            if (owner == null || owner.IsDisposed) {
                continue;
            }

            // About half the failed parts shed debris around themselves.
            if (PartFailure.RollForDebris(owner.Hash, index++, 0.5)) {
                PartFailure.ShedDebris(owner, 2, part, false);
            }

            // Appends the split-off vehicles to _fragments, which the control handover below
            // scans.
            PartFailure.IsolateAndDestroy(owner, part, _fragments);
        }

        // Control passes only when the player's vehicle lost control; ties on part count keep the
        // first fragment found.
        if (wasPlayerVehicle && Program.ControlledVehicle == null) {
            Vehicle? largest = null;
            foreach (var fragment in _fragments) {
                if (fragment.IsDisposed || !fragment.IsControllable) {
                    continue;
                }

                if (largest == null || fragment.Parts.Count > largest.Parts.Count) {
                    largest = fragment;
                }
            }

            if (largest != null) {
                Program.ControlledVehicle = largest;
            }
        }
    }

    /// <summary>
    /// Parts holding a tank or a solid grain segment use the default explosion;
    /// bare structure gets a small pop.
    /// </summary>
    private static string? ClassifyPartFailureExplosionId(Part part) {
        // A null id leaves the explosion choice to the default path.
        if (part.Modules.HasAny<Tank>() || part.Modules.HasAny<SolidGrainSegment>()) {
            return null;
        }

        return "PopSmallExplosion";
    }

    /// <summary>
    /// Sum of the propellant masses held by the tanks and solid grain segments of a specific part.
    /// </summary>
    private static float ComputeFragmentPropellantMassKg(Vehicle vehicle, Part part) {
        var sum = 0f;
        ReadOnlySpan<MoleState> states = vehicle.Parts.Moles.States;
        foreach (var tank in vehicle.Parts.Tanks.Modules) {
            // Compares FullPart so a module on any component of the same full part counts toward
            // it.
            if (tank.Parent.FullPart != part.FullPart) {
                continue;
            }

            foreach (var mole in tank.Moles) {
                var mass = states[mole.StatesIdx].Mass;
                // Non-positive mole masses are ignored so they cannot reduce the total.
                if (mass > 0f) {
                    sum += mass;
                }
            }
        }

        foreach (var segment in vehicle.Parts.Segments.Modules) {
            if (segment.Parent.FullPart != part.FullPart || segment.Grain is not { } grain) {
                continue;
            }

            var mass = states[grain.StatesIdx].Mass;
            if (mass > 0f) {
                sum += mass;
            }
        }

        return sum;
    }
}
