using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A ram-augmented antimatter core. Thrust, mass flow, and exhaust velocity are computed from
/// the ram scoop conditions and the jet power rather than from the generic rocket core pipeline.
/// </summary>
public sealed class AntimatterRamCore : PlumbedCore
{
    // The chamber has no fixed combustion pressure, so the nominal pressure used to scale
    // the nozzle's performance is a fixed reference: throttle simply scales it.
    private const float NOMINAL_PRESSURE = 100_000f; // Pa

    /// <summary>The jet power, in W.</summary>
    public required double JetPower;
    /// <summary>The fraction of the antimatter's rest-mass energy converted to jet kinetic energy, 0 - 1.</summary>
    public required double AnnihilationEfficiency;
    /// <summary>The exhaust velocity of the carried propellant, in m/s.</summary>
    public required double CarriedExhaustVelocity;
    public required SubstancePhase Antimatter;
    public required SubstancePhase ReactionMass;

    /// <summary>The scooped propellant mass flow rate assigned to this core, in kg/s. Set by the vehicle's ram computation.</summary>
    public double ScoopedMassFlowRate;
    /// <summary>The vehicle speed through the medium, in m/s. Set by the vehicle's ram computation.</summary>
    public double RamSpeed;
    /// <summary>The vehicle's speed along this engine's exhaust plume, in m/s.</summary>
    public double RamSpeedAlongThrust;

    // The demanded throttle, stored so mass consumption — which runs after the drive has
    // been computed for the forces — sees by how much to scale the scooped flow.
    private float _throttle;

    /// <summary>A drive carried by the ram alone is floored at this fraction of the jet power.</summary>
    private const double MINIMUM_POWER_FRACTION = 0.01;
    private const int CARRIED_FLOW_BISECTIONS = 40;

    /// <summary>
    /// The propellant is consumed in batches rather than every step, since each consumption is a
    /// multi-component resource transfer. Commanded mass below this carries over to the next step.
    /// </summary>
    private const double CONSUMPTION_BATCH_MASS = 1.0;

    // The propellant commanded but not yet removed from the chamber.
    private double _unconsumedAntimatter;
    private double _unconsumedReactionMass;

    public AntimatterRamCore(string templateId) : base(templateId) { }

    public override float MaxChamberPressure => NOMINAL_PRESSURE;

    public override RocketCoreConditions ComputeConditions(float throttle)
    {
        throttle = Math.Clamp(throttle, 0f, 1f);
        if (throttle <= 0f) return RocketCoreConditions.Zero;

        // Chamber pressure carries the throttle to the nozzle, which divides it back out; the
        // temperature is only a placeholder.
        var chamber = new GasConditions { Pressure = throttle * NOMINAL_PRESSURE, Temperature = 1f };
        return new RocketCoreConditions
        {
            Gas = _nominalGas,
            Core = chamber,
            Exit = chamber,
        };
    }

    public override RocketCoreConditions ComputeDesignConditions() => ComputeConditions(1f);

    public override void UpdateState(double dt, ref RocketCoreState state, RocketCoreCommand command, ReadOnlySpan<MoleState> moleStates)
    {
        base.UpdateState(dt, ref state, command, moleStates);
        // Saved for ConsumePropellant, which runs after the forces and receives no throttle.
        _throttle = state.Throttle;
    }

    /// <summary>
    /// Computes this core's drive from its own jet parameters and its current ram inputs.
    /// </summary>
    public RamDrive ComputeDrive(float throttle)
        => ComputeDrive(throttle, JetPower, AnnihilationEfficiency, CarriedExhaustVelocity,
            ScoopedMassFlowRate, RamSpeed, RamSpeedAlongThrust);

    /// <summary>
    /// Computes a scooping antimatter-beam drive.
    ///
    /// Ramming provides propellant mass flux but no velocity boost: an inlet can deliver the
    /// flow at the vehicle speed, but cannot increase the propulsion system's effective exhaust
    /// velocity above that speed. The beam supplies the jet power needed to raise the carried
    /// mixture from the ram-delivery velocity to the target outlet velocity. In rearward thrust
    /// arrangements the component of the ram velocity along the exhaust plume reduces forward
    /// thrust.
    /// </summary>
    public static RamDrive ComputeDrive(double throttle, double jetPower, double annihilationEfficiency,
        double carriedExhaustVelocity, double scoopedMassFlowRate, double speed, double speedAlongThrust)
    {
        throttle = Math.Clamp(throttle, 0.0, 1.0);
        if (!(throttle > 0.0) || !(jetPower > 0.0) || !(annihilationEfficiency > 0.0) ||
            !(carriedExhaustVelocity > 0.0)) return default;

        // Rocket thrust for jet power P at exhaust speed v is 2P/v; for example 1e9 W at 1e6 m/s
        // gives 2000 N at full throttle.
        var requestedThrust = throttle * 2.0 * jetPower / carriedExhaustVelocity;
        // This is twice the converted rest-mass energy per kilogram, so power divided by it gives
        // antimatter mass flow (P = ½·ṁ·2ηc²).
        var antimatterPerUnitThrust = 2.0 * annihilationEfficiency * Constants.SPEED_OF_LIGHT * Constants.SPEED_OF_LIGHT;
        // With no scooped flow the drive runs purely on carried propellant: every newton comes
        // from mass leaving at the carried exhaust velocity.
        if (!(scoopedMassFlowRate > 0.0))
            return new RamDrive(requestedThrust, throttle * jetPower / antimatterPerUnitThrust,
                requestedThrust / carriedExhaustVelocity);

        double carriedMassFlowRate;
        // Try the ram flow first with all the jet power put into it; carried propellant is only
        // drawn when that cannot meet the request.
        if (RamThrust(scoopedMassFlowRate, speed, speedAlongThrust, jetPower) >= requestedThrust)
        {
            // Exit speed the scooped stream needs to give exactly the requested thrust, measured
            // from its speed along the plume.
            var deliveredExhaustVelocity = speedAlongThrust + requestedThrust / scoopedMassFlowRate;
            // Power is the kinetic energy gained by raising the stream from the vehicle speed to
            // that exit speed, floored so the antimatter flow never drops to zero.
            var ramPower = Math.Max(
                0.5 * scoopedMassFlowRate *
                (deliveredExhaustVelocity * deliveredExhaustVelocity - speed * speed),
                MINIMUM_POWER_FRACTION * jetPower);

            // A ram-only drive reports zero carried flow, which the nozzle and ConsumePropellant
            // then treat as no output and no consumption.
            return new RamDrive(requestedThrust, ramPower / antimatterPerUnitThrust, 0.0);
        }

        // The ram flow alone falls short of the target thrust.
        // Solve for the carried propellant mass flow rate that achieves the target total thrust.
        carriedMassFlowRate = 0.0;
        // Upper bound: with no help from the ram the carried flow alone gives 2P/v over v, so the
        // answer lies between zero and this.
        var upperCarriedMassFlowRate = requestedThrust / carriedExhaustVelocity;

        // Bisection needs total thrust to rise with carried flow over the bracket; forty halvings
        // shrink the bracket by about 1e12.
        for (var i = 0; i < CARRIED_FLOW_BISECTIONS; i++)
        {
            var candidateCarriedMassFlowRate = 0.5 * (carriedMassFlowRate + upperCarriedMassFlowRate);
            // The power not spent on the carried propellant is left for the scooped stream.
            var candidateEjectedPower = jetPower -
                0.5 * candidateCarriedMassFlowRate * carriedExhaustVelocity * carriedExhaustVelocity;
            if (RamThrust(scoopedMassFlowRate, speed, speedAlongThrust,
                    candidateEjectedPower) + candidateCarriedMassFlowRate * carriedExhaustVelocity >= requestedThrust)
            {
                upperCarriedMassFlowRate = candidateCarriedMassFlowRate;
            }
            else
            {
                carriedMassFlowRate = candidateCarriedMassFlowRate;
            }
        }

        // The upper bound is returned so the thrust request is always met or exceeded.
        return new RamDrive(requestedThrust, jetPower / antimatterPerUnitThrust,
            upperCarriedMassFlowRate);
    }

    private static double RamThrust(double scoopedMassFlowRate, double speed, double speedAlongThrust,
        double ejectedPower)
    {
        // With no power left the stream leaves at its intake speed, so its thrust is only the
        // speed difference times the flow.
        if (!(ejectedPower > 0.0))
            return scoopedMassFlowRate * (speed - speedAlongThrust);

        // Exit speed comes from energy: v² = u² + 2P/ṁ.
        return scoopedMassFlowRate *
            (Math.Sqrt(speed * speed + 2.0 * ejectedPower / scoopedMassFlowRate) - speedAlongThrust);
    }

    public override void ConsumePropellant(Span<MoleState> moleStates, float mass)
    {
        // The throttle saved by UpdateState is used because the mass passed in holds no split
        // between components.
        var drive = ComputeDrive(_throttle);
        if (!(drive.CarriedMassFlowRate > 0.0)) return;

        // Split this half-step's consumption between the antimatter and reaction-mass
        // components in the carried mixture's production proportions. One internal
        // resource transfer is done per component per batch rather than on every step.
        var antimatterFraction = drive.AntimatterMassFlowRate / drive.CarriedMassFlowRate;
        _unconsumedAntimatter += mass * antimatterFraction;
        _unconsumedReactionMass += mass * (1.0 - antimatterFraction);
        // Below one kilogram the amounts carry over, so small steps still add up and are not lost.
        if (_unconsumedAntimatter + _unconsumedReactionMass < CONSUMPTION_BATCH_MASS) return;

        // Both components are taken in the same batch so their ratio stays as produced.
        ResourceManager.MassChange(ResourceManager, moleStates, Antimatter,
            -(float)_unconsumedAntimatter, out _);
        ResourceManager.MassChange(ResourceManager, moleStates, ReactionMass,
            -(float)_unconsumedReactionMass, out _);
        _unconsumedAntimatter = 0;
        _unconsumedReactionMass = 0;
    }

    /// <summary>
    /// Sets every ram-capable core's inputs from the vehicle's scoop conditions. The flow is split
    /// evenly between the cores that can scoop.
    /// </summary>
    public static void SetRamInputs(in ModuleUpdateContext context, double scoopedMassFlowRate,
        double3 velocityCci, doubleQuat body2Cci)
    {
        var cores = context.Modules.Get<RocketCore>();
        var count = 0;
        // Count first so the scooped flow can be shared evenly; with no ram cores nothing is
        // written.
        foreach (var core in cores) if (core is AntimatterRamCore) count++;
        if (count == 0) return;

        var speed = velocityCci.Length();
        foreach (var core in cores)
        {
            if (core is not AntimatterRamCore c) continue;
            c.ScoopedMassFlowRate = scoopedMassFlowRate / count;
            c.RamSpeed = speed;

            // How fast the vehicle is moving along this engine's exhaust plume. Ramming air taken
            // in along the plume has only the speed it already had along that line, so a thrust
            // reversed engine cannot count its whole ram mass flux as propulsion.
            c.RamSpeedAlongThrust = 0.0;
            if (c.Rocket is { Nozzles: { Length: > 0 } nozzles })
            {
                // Only the first nozzle sets the plume direction; the others are taken to point
                // the same way.
                var nozzle = nozzles[0];
                var asmb2VehicleAsmb = nozzle.Parent.Asmb2VehicleAsmb;
                // The direction is negated and moved from assembly to vehicle to inertial axes so
                // it can be dotted with the inertial velocity.
                var exhaustDirectionVehicle = Float3Ex.Transform(
                    -nozzle.ExhaustDirectionAsmb, floatQuat.Pack(ref asmb2VehicleAsmb));
                var exhaustDirectionCci = Double3Ex.Transform(
                    double3.Unpack(ref exhaustDirectionVehicle), body2Cci);
                c.RamSpeedAlongThrust = double3.Dot(exhaustDirectionCci, velocityCci);
            }
        }
    }

    /// <summary>True if any ram core is actively firing.</summary>
    public static bool AnyRamCoreFiring(in ModuleUpdateContext context)
    {
        // False when no rocket core updater exists, as no core can then be firing.
        if (!ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>.TryGetOrCreateFrom(
                context.Updaters, out var updater)) return false;

        var states = updater.GetReadOnlyStates();
        var cores = context.Modules.Get<RocketCore>();
        for (var i = 0; i < cores.Length; i++)
            if (cores[i] is AntimatterRamCore && states[cores[i].StatesIdx].Throttle > 0f) return true;

        return false;
    }

    private static readonly GasProperties _nominalGas = new GasProperties { Gamma = 1.6666666f, SpecificGasConstant = 8248.966f };
}
