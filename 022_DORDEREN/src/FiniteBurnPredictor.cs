/*
 * Turns an impulsive delta-v at a node into a finite burn centred on that node and predicts where
 * it ends. Plan rotates the VLF delta-v into the parent's CCI frame, sizes the burn with Duration,
 * and sets ignition half that duration before the node; Predict then passes the ignition state to
 * Fly. DeltaVAfter, SecondsFor and Burnout share one phase model of constant thrust and linear
 * mass loss, which ThrustAndGravity reuses while StepThrough integrates. TryFindStop scans a
 * finished arc for a relative-speed threshold, and the goal structs measure how far a cutoff state
 * misses a target.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public static class FiniteBurnPredictor
{
    /// <summary>
    /// StepThrough divides the circular-orbit period at the current radius by this count to get its
    /// largest integration step.
    /// </summary>
    const int STEPS_PER_ORBIT = 64;
    const int CROSSING_CHECKS_PER_INTERVAL = 8;
    const int CROSSING_BISECTIONS = 40;
    const double CROSSING_RADIUS_SLACK = 0.05;
    const int STOP_CHECKS_PER_INTERVAL = 8;
    const int STOP_BISECTIONS = 40;
    /// <summary>
    /// Burnout ends this fraction of the start mass short of zero, so the mass used by the rocket
    /// equation stays positive up to burnout.
    /// </summary>
    const double BURNOUT_MASS_FRACTION = 1.0e-6;

    /// <summary>
    /// Plans the burn around the node and flies it with the parent's gravitational parameter; pass
    /// fixedSeconds to burn for a set time instead of until the delta-v is delivered.
    /// </summary>
    public static FiniteBurnResult Predict(
        Orbit orbit,
        UniverseTime impulseTime,
        double3 deltaVVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        double? fixedSeconds = null)
    {
        Plan(
            orbit,
            impulseTime,
            deltaVVlf,
            phases,
            fixedSeconds,
            out var ignition,
            out var positionCci,
            out var velocityCci,
            out var directionCci,
            out var deltaV,
            out var maxSeconds);
        return Fly(orbit.Parent.Mu, ignition, positionCci, velocityCci, directionCci, phases, deltaV, maxSeconds);
    }

    /// <summary>
    /// Spends the phases in order until deltaV is met. Example: if the first phase gives 100 m/s
    /// over its MaxSeconds and deltaV is 150, its full time is added and the second phase is timed
    /// for the last 50 m/s. If the phases run out, delivered stays below deltaV and the sum of
    /// every MaxSeconds is returned; a zero, negative or NaN deltaV gives 0.
    /// </summary>
    public static double Duration(ReadOnlySpan<FiniteBurnPhase> phases, double deltaV, out double delivered)
    {
        double seconds = 0;
        delivered = 0;
        foreach (var phase in phases)
        {
            double remaining = deltaV - delivered;
            if (!(remaining > 0)) break;

            // Past burnout DeltaVAfter returns infinity, so a phase whose MaxSeconds reaches
            // burnout always counts as enough.
            double available = DeltaVAfter(in phase, phase.MaxSeconds);
            if (available >= remaining)
            {
                seconds += SecondsFor(in phase, remaining);
                delivered = deltaV;
                return seconds;
            }

            seconds += phase.MaxSeconds;
            delivered += available;
        }

        return seconds;
    }

    /// <summary>
    /// Finds the first time in the arc when the velocity relative to stop.RelativeTo, projected on
    /// its direction at ignition, has fallen to stop.Speed. It samples 257 evenly spaced times, so
    /// a 60 s arc is checked every 0.234 s, then bisects between the last sample above the speed
    /// and the first at or below it. Returns false, with time left at cutoff, when the arc has no
    /// length or never falls that far.
    /// </summary>
    public static bool TryFindStop(
        in FiniteBurnResult arc,
        IParentBody parent,
        FiniteBurnStop stop,
        out UniverseTime time)
    {
        time = arc.Cutoff;
        double span = arc.Seconds;
        if (!(span > 0)) return false;

        double3 arriving = RelativeVelocity(
                in arc,
                span,
                parent,
                stop,
                0).NormalizeOrZero();
        const int checks = 256;
        double previous = 0;
        for (int i = 0; i <= checks; i++)
        {
            double t = span * i / checks;
            if (!(SpeedAboveStop(in arc, span, parent, stop, arriving, t) <= 0))
            {
                previous = t;
                continue;
            }

            double crossed = t;
            // If the first sample is already at or below the speed there is no earlier bound, and
            // ignition itself is returned.
            for (int j = 0; j < STOP_BISECTIONS && i > 0; j++)
            {
                double middle = 0.5 * (previous + crossed);
                if (SpeedAboveStop(in arc, span, parent, stop, arriving, middle) <= 0)
                    crossed = middle;
                else previous = middle;
            }

            time = arc.Ignition + new UniverseTime(crossed);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Positive while the component along the arriving direction is still above the stop speed.
    /// </summary>
    static double SpeedAboveStop(
        in FiniteBurnResult arc,
        double seconds,
        IParentBody parent,
        FiniteBurnStop stop,
        double3 arriving,
        double secondsIn)
    {
        return double3.Dot(
            RelativeVelocity(in arc, seconds, parent, stop, secondsIn),
            arriving) - stop.Speed;
    }

    /// <summary>
    /// Evaluates the arc at secondsIn and re-expresses that state relative to stop.RelativeTo at
    /// the same moment, keeping only the velocity.
    /// </summary>
    static double3 RelativeVelocity(
        in FiniteBurnResult arc,
        double seconds,
        IParentBody parent,
        FiniteBurnStop stop,
        double secondsIn)
    {
        arc.StateAt(secondsIn, seconds, out var position, out var velocity);
        Orbit.CciToCci(
            arc.Ignition + new UniverseTime(secondsIn),
            parent,
            position,
            velocity,
            stop.RelativeTo,
            out _,
            out var relativeVelocity,
            out _);
        return relativeVelocity;
    }

    /// <summary>
    /// Reports a sphere-of-influence change at secondsIn: the parent's own parent once mayLeave is
    /// set and the distance exceeds the parent's sphere, otherwise the first listed child whose
    /// sphere contains the position. candidates are indexes into parent.Children; each such child
    /// must be an IParentBody, and parent must be an IOrbiter when it is left, or the casts throw.
    /// </summary>
    static bool CrossedAt(
        in FiniteBurnResult arc,
        double seconds,
        IParentBody parent,
        bool mayLeave,
        ReadOnlySpan<int> candidates,
        double secondsIn,
        out IParentBody into)
    {
        arc.StateAt(secondsIn, seconds, out var positionCci, out _);
        if (mayLeave && positionCci.Length() > parent.SphereOfInfluence)
        {
            into = ((IOrbiter)parent).Parent;
            return true;
        }

        var time = candidates.IsEmpty ? arc.Ignition : arc.Ignition + new UniverseTime(secondsIn);
        foreach (var ordinal in candidates)
        {
            var child = parent.Children[ordinal];
            var body = (IParentBody)child;
            // Child positions are taken at the matching universe time so both positions describe
            // the same moment.
            var relative = positionCci - child.Orbit.GetStateVectorsAt(time).PositionCci;
            if (relative.Length() < body.SphereOfInfluence)
            {
                into = body;
                return true;
            }
        }

        into = null;
        return false;
    }

    /// <summary>
    /// Removes burn time already used from the front of phases, compacting the rest in place and
    /// returning how many remain. Each phase counts for the lesser of MaxSeconds and burnout; whole
    /// phases are consumed first, the first partly used one loses usedSeconds of time and mass, and
    /// later ones are kept unchanged. Example: phases of 10 s and 20 s with 15 s used drop the
    /// first and keep the second as 15 s, starting 5 s of mass flow lighter, returning 1.
    /// </summary>
    public static int Remaining(Span<FiniteBurnPhase> phases, double usedSeconds)
    {
        int remaining = 0;
        foreach (var original in phases)
        {
            double available = Math.Min(original.MaxSeconds, Burnout(in original));
            if (usedSeconds >= available)
            {
                usedSeconds -= available;
                continue;
            }

            var phase = original;
            phase.StartMass = original.StartMass - original.MassFlowRate * usedSeconds;
            phase.MaxSeconds = original.MaxSeconds - usedSeconds;
            phases[remaining++] = phase;
            usedSeconds = 0;
        }

        return remaining;
    }

    /// <summary>
    /// Rotates the VLF delta-v into the parent's CCI frame at the node, sizes the burn and centres
    /// it there, so a 60 s burn for a node at T ignites at T minus 30 s. The thrust direction stays
    /// fixed in CCI for the whole burn. One limit is always infinite: without fixedSeconds the burn
    /// stops on delta-v with unlimited time, with it the burn stops on time with unlimited delta-v.
    /// </summary>
    public static void Plan(
        Orbit orbit,
        UniverseTime impulseTime,
        double3 deltaVVlf,
        ReadOnlySpan<FiniteBurnPhase> phases,
        double? fixedSeconds,
        out UniverseTime ignition,
        out double3 positionCci,
        out double3 velocityCci,
        out double3 directionCci,
        out double deltaV,
        out double maxSeconds)
    {
        var current = orbit.GetStateVectorsAt(impulseTime);
        var direction = deltaVVlf.Transform(current.GetVlf2ParentCci().OrIdentity());
        double duration = fixedSeconds ?? Duration(phases, direction.Length(), out _);
        ignition = impulseTime - 0.5 * duration;

        var state = orbit.GetStateVectorsAt(ignition);
        positionCci = state.PositionCci;
        velocityCci = state.VelocityCci;
        directionCci = direction.NormalizeOrZero();
        deltaV = fixedSeconds == null ? direction.Length() : double.PositiveInfinity;
        maxSeconds = fixedSeconds ?? double.PositiveInfinity;
    }

    /// <summary>
    /// Seconds until the phase is down to BURNOUT_MASS_FRACTION of its start mass; a phase without
    /// mass flow never burns out.
    /// </summary>
    static double Burnout(in FiniteBurnPhase phase)
    {
        return phase.MassFlowRate > 0
                   ? (1.0 - BURNOUT_MASS_FRACTION) * phase.StartMass / phase.MassFlowRate
                   : double.PositiveInfinity;
    }

    /// <summary>
    /// Rocket equation with exhaust speed Thrust/MassFlowRate: 1000 N at 1 kg/s from 100 kg for 50
    /// s gives 1000·ln(100/50) ≈ 693 m/s. Without mass flow the acceleration is constant, and
    /// asking for more time than burnout yields infinity.
    /// </summary>
    static double DeltaVAfter(in FiniteBurnPhase phase, double seconds)
    {
        if (!(seconds > 0) || !(phase.Thrust > 0)) return 0;
        if (!(phase.MassFlowRate > 0))
            return phase.Thrust / phase.StartMass * seconds;

        if (seconds > Burnout(in phase)) return double.PositiveInfinity;
        return phase.Thrust / phase.MassFlowRate
               * Math.Log(phase.StartMass / (phase.StartMass - phase.MassFlowRate * seconds));
    }

    /// <summary>
    /// Inverts DeltaVAfter as t = m0/ṁ·(1 − e^(−Δv/ve)), so 693 m/s in that example gives 100·(1 −
    /// 0.5) = 50 s; without mass flow it is Δv·m0/F.
    /// </summary>
    static double SecondsFor(in FiniteBurnPhase phase, double deltaV)
    {
        if (!(phase.MassFlowRate > 0))
            return deltaV * phase.StartMass / phase.Thrust;

        double velocity = phase.Thrust / phase.MassFlowRate;
        return phase.StartMass / phase.MassFlowRate * (1.0 - Math.Exp(-deltaV / velocity));
    }

    /// <summary>
    /// Point-mass gravity plus thrust along a fixed CCI direction, with mass falling linearly from
    /// the phase's StartMass. StepStart must hold the phase seconds elapsed at the start of each
    /// step, because stage times are relative to the step; a Mu of zero or less turns gravity off.
    /// </summary>
    struct ThrustAndGravity(double mu, double3 directionCci, FiniteBurnPhase phase)
        : IRigidBodyDerivatives
    {
        double3 direction = directionCci;
        FiniteBurnPhase burn = phase;
        public readonly double Mu = mu;
        public double StepStart;

        public readonly RigidBodyRates Evaluate(int stage, double stageSeconds, in RigidBodyState state)
        {
            double radius = state.Position.Length();
            double3 gravity = Mu > 0
                ? -Mu / (radius * radius * radius) * state.Position
                : double3.Zero;
            double mass = burn.StartMass - burn.MassFlowRate * (StepStart + stageSeconds);
            return new RigidBodyRates
            {
                Velocity = state.Velocity,
                Acceleration = gravity + burn.Thrust / mass * direction,
            };
        }
    }

    /// <summary>
    /// Integrates seconds of flight in DormandPrince8 steps no longer than 1/64 of the circular
    /// period at the current radius, so a radius with a 6400 s period gets 100 s steps, shorter as
    /// the craft moves inward. from is the phase time already elapsed and is written to StepStart
    /// before each step so the mass stays continuous. Without gravity the whole span is one step; a
    /// non-positive or NaN interval ends the loop.
    /// </summary>
    static void StepThrough(ref ThrustAndGravity system, ref RigidBodyState state, double from, double seconds)
    {
        double elapsed = 0;
        while (elapsed < seconds)
        {
            double radius = state.Position.Length();
            double step = system.Mu > 0
                ? Math.PI * 2.0 * Math.Sqrt(radius * radius * radius / system.Mu) / STEPS_PER_ORBIT
                : double.PositiveInfinity;
            double interval = Math.Min(seconds - elapsed, step);
            if (!(interval > 0)) break;

            system.StepStart = from + elapsed;
            state = DormandPrince8.Step(ref system, in state, interval);
            elapsed += interval;
        }
    }
}

/// <summary>
/// The miss is the cutoff velocity minus circular speed √(μ/r) along normal × radial direction,
/// zero only for a circular orbit in the plane of normal travelling in that sense.
/// </summary>
public readonly struct CircularOrbitGoal(double3 normalCci) : IFiniteBurnGoal
{
    readonly double3 normal = normalCci;

    public double3 Miss(IParentBody parent, UniverseTime cutoff, double3 positionCci, double3 velocityCci)
    {
        double radius = positionCci.Length();
        var clockwise = double3.Cross(normal, positionCci / radius).NormalizeOrZero();
        return velocityCci - clockwise * Math.Sqrt(parent.Mu / radius);
    }
}

/// <summary>
/// Compares the cutoff velocity with the target orbit's velocity at the true anomaly of the cutoff
/// position, so only the shape of the path matters, not timing along it.
/// </summary>
public readonly struct SameOrbitGoal(Orbit orbit) : IFiniteBurnGoal
{
    readonly Orbit target = orbit;

    public double3 Miss(IParentBody parent, UniverseTime cutoff, double3 positionCci, double3 velocityCci)
    {
        var state = target.GetStateVectorsAt(target.GetTrueAnomaly(positionCci));
        return velocityCci - state.VelocityCci;
    }
}

/// <summary>
/// Propagates the cutoff state as a conic out to exitRadius and compares the velocity there with
/// the wanted exit velocity; if the conic never reaches that radius the cutoff velocity is used.
/// </summary>
public readonly struct ExitVelocityGoal(double radius, double3 exitVelocityCci) : IFiniteBurnGoal
{
    readonly double exitRadius = radius;
    readonly double3 exitVelocity = exitVelocityCci;

    public double3 Miss(IParentBody parent, UniverseTime cutoff, double3 positionCci, double3 velocityCci)
    {
        var state = Orbit.CreateFromStateCci(parent, cutoff, positionCci, velocityCci);
        double3 predicted = state.GetVelocityCciAtRadius(new Radius(exitRadius)) ?? velocityCci;
        return predicted - exitVelocity;
    }
}

/// <summary>
/// Propagates the cutoff state to the arrival time and divides the position miss by the seconds
/// left, clamped to at least 1, giving a velocity-sized error: a 1000 m miss with 500 s to go reads
/// 2 m/s.
/// </summary>
public readonly struct ArrivalGoal(UniverseTime arrival, double3 arrivalPositionCci) : IFiniteBurnGoal
{
    readonly UniverseTime arrivalTime = arrival;
    readonly double3 arrivalPosition = arrivalPositionCci;

    public double3 Miss(IParentBody parent, UniverseTime cutoff, double3 positionCci, double3 velocityCci)
    {
        var state = Orbit.CreateFromStateCci(parent, cutoff, positionCci, velocityCci);
        double seconds = Math.Max((arrivalTime - cutoff).Seconds(), 1);
        return (state.GetStateVectorsAt(arrivalTime).PositionCci - arrivalPosition) / seconds;
    }
}
