using System;
using System.Threading;

namespace DORDEREN
{
    /// <summary>
    /// Transfer planning: Hohmann timing, Lambert arcs between two orbits, the porkchop grid the
    /// planner fills, and the single-burn helpers of the burn menu (circularize, match a plane,
    /// leave the parent toward a heliocentric velocity). Δv values are in the velocity-local frame
    /// (VLF) of the orbit at the burn.
    /// </summary>
    public static class OrbitalTransfers
    {
        /// <summary>
        /// Cells per porkchop axis; the planner's porkchop textures are this many texels square.
        /// </summary>
        public const int PorkChopLength = 292;

        private const int MIN_WORKER_COUNT = 2;
        /// <summary>
        /// WaitHandle.WaitAll takes at most 64 handles.
        /// </summary>
        private const int MAX_WORKER_COUNT = 64;
        private const int LAMBERT_ITERATIONS = 200;
        private const double LAMBERT_TOLERANCE = 1e-9;

        public class TransferInfo
        {
            public IOrbiter Source;
            public IOrbiter Target;
            public Vehicle Vehicle;
            /// <summary>
            /// The vehicle's orbit when planning began; the transfer departs from it.
            /// </summary>
            public Orbit Starting;
            public UniverseTime HohmannTimeOfFlight;
            public UniverseTime MinTransferTimeOfFlight;
            public UniverseTime MaxTransferTimeOfFlight;
            public UniverseTime OptimalPhaseAngleTime;
            public PorkChopEntry[,] PorkChopData;
            public int2 BestDvTransferIndex = new(-1, -1);
            public int2 BestDvRelSpeedTransferIndex = new(-1, -1);
            /// <summary>
            /// Periapsis wanted at the target, in meters.
            /// </summary>
            public double RequiredPe = 100 * 1000;

            /// <summary>
            /// snapshotStartingOrbit copies the vehicle's orbit, so later flight does not move the
            /// plan's departure.
            /// </summary>
            public TransferInfo(IOrbiter source, IOrbiter target, Vehicle vehicle, bool snapshotStartingOrbit)
            {
                Source = source;
                Target = target;
                Vehicle = vehicle;
                Starting = snapshotStartingOrbit ? Orbit.CreateFrom(vehicle.Orbit) : vehicle.Orbit;
            }

            /// <summary>
            /// A copy for a worker; the porkchop grid comes along only when asked.
            /// </summary>
            public TransferInfo(TransferInfo other, bool copyPorkChop)
            {
                Source = other.Source;
                Target = other.Target;
                Vehicle = other.Vehicle;
                Starting = other.Starting;
                HohmannTimeOfFlight = other.HohmannTimeOfFlight;
                MinTransferTimeOfFlight = other.MinTransferTimeOfFlight;
                MaxTransferTimeOfFlight = other.MaxTransferTimeOfFlight;
                OptimalPhaseAngleTime = other.OptimalPhaseAngleTime;
                BestDvTransferIndex = other.BestDvTransferIndex;
                BestDvRelSpeedTransferIndex = other.BestDvRelSpeedTransferIndex;
                RequiredPe = other.RequiredPe;
                if (copyPorkChop)
                    PorkChopData = other.PorkChopData;
            }
        }

        /// <summary>
        /// The single burn at the start of a parent departure, on the vehicle's orbit.
        /// </summary>
        public readonly record struct ImpulseBurnData(TrueAnomaly BurnTrueAnomaly);

        public class TransferData
        {
            public UniverseTime Start;
            public UniverseTime Transit;
            public OrbitPointCce Point;
            public double3 TransferDvVlf;
            public double3 RelativeVelocityCci;
            public double3 SourcePositionCci;
            public double3 SourceTransferVelocityCci;
            public double ClosestApproachDistance = double.MaxValue;
            public bool Impacts;
            public bool BadEncounter;
            public bool DepartureInfeasible;
            public UniverseTime CorrectionStart;
            public double3 CorrectionDvVlf;
            public OrbitPointCce CorrectionPoint;
            public ImpulseBurnData ImpulseData;
        }

        public class PorkChopEntry
        {
            public TransferData TransferData;
            public FlightPlan FlightPlan;

            public PorkChopEntry(TransferData transferData, FlightPlan flightPlan)
            {
                TransferData = transferData;
                FlightPlan = flightPlan;
            }

            /// <summary>
            /// A new entry over the same transfer data and flight plan.
            /// </summary>
            public PorkChopEntry(PorkChopEntry other) : this(other.TransferData, other.FlightPlan) { }
        }

        /// <summary>
        /// One worker per core but one, between 2 and 64.
        /// </summary>
        public static int GetPorkchopWorkerCount() => Math.Clamp(Environment.ProcessorCount - 1, MIN_WORKER_COUNT, MAX_WORKER_COUNT);

        /// <summary>
        /// True when the vehicle already circles the target's parent, so the transfer starts from
        /// the vehicle's own orbit.
        /// </summary>
        public static bool SameSoiTransfer(TransferInfo transferInfo)
            => transferInfo.Vehicle.Parent == transferInfo.Target.Parent;

        /// <summary>
        /// Half the period of the ellipse touching both orbits' semi-major axes.
        /// </summary>
        public static UniverseTime HohmannFlight(Orbit from, Orbit to)
        {
            var a = 0.5 * (Math.Abs(from.SemiMajorAxis) + Math.Abs(to.SemiMajorAxis));
            return new UniverseTime(Math.PI * Math.Sqrt(a * a * a / to.Mu));
        }

        /// <summary>
        /// The next time after the given one when the target leads the source by the angle a
        /// Hohmann transfer needs (π minus the target's travel during the flight), plus offset.
        /// </summary>
        public static UniverseTime AlignmentTime(TransferInfo transferInfo, UniverseTime time, double offsetRadians)
        {
            var source = transferInfo.Source.Orbit;
            var target = transferInfo.Target.Orbit;
            var flight = HohmannFlight(source, target).Seconds();
            var required = Math.PI - target.GetMeanMotion() * flight + offsetRadians;
            var current = target.GetPhaseAngle(time).Value() - source.GetPhaseAngle(time).Value();
            // The lead changes at the difference of the mean motions.
            var rate = target.GetMeanMotion() - source.GetMeanMotion();
            if (!(Math.Abs(rate) > 0.0) || !double.IsFinite(rate))
                return time;
            var wait = MathEx.ToCompassAngle((required - current) * Math.Sign(rate)) / Math.Abs(rate);
            return time + wait;
        }

        /// <summary>
        /// Lambert's problem by universal variables: the velocities that carry a body from r1 to
        /// r2 in the given time about a parent of gravitational parameter mu, going the prograde
        /// way round (about +Z) in less than one revolution. False when no arc is found.
        /// </summary>
        public static bool SuperiorLambert(double mu, double3 r1, double3 r2, UniverseTime timeOfFlight, out double3 v1, out double3 v2)
        {
            v1 = double3.Zero;
            v2 = double3.Zero;
            var seconds = timeOfFlight.Seconds();
            var r1Length = r1.Length();
            var r2Length = r2.Length();
            if (!(seconds > 0.0) || !(r1Length > 0.0) || !(r2Length > 0.0) || !(mu > 0.0))
                return false;

            var cosAngle = Math.Clamp(double3.Dot(r1, r2) / (r1Length * r2Length), -1.0, 1.0);
            var angle = Math.Acos(cosAngle);
            if (double3.Cross(r1, r2).Z < 0.0)
                angle = double.Tau - angle;
            var a = Math.Sin(angle) * Math.Sqrt(r1Length * r2Length / (1.0 - cosAngle));
            if (!double.IsFinite(a) || a == 0.0)
                return false;

            double Y(double z) => r1Length + r2Length + a * (z * S(z) - 1.0) / Math.Sqrt(C(z));
            double Time(double z)
            {
                var y = Y(z);
                return (Math.Pow(y / C(z), 1.5) * S(z) + a * Math.Sqrt(y)) / Math.Sqrt(mu);
            }

            // The flight time grows with z; bisect between the lowest z where y is positive and
            // just under one turn (4π²).
            var upper = 4.0 * Math.PI * Math.PI - 1e-6;
            var lower = -4.0 * Math.PI * Math.PI;
            for (var i = 0; i < 1000 && !(Y(lower) > 0.0); i++)
                lower += 0.1;
            var z = 0.0;
            for (var i = 0; i < LAMBERT_ITERATIONS; i++)
            {
                z = 0.5 * (lower + upper);
                var t = Time(z);
                if (double.IsNaN(t) || t > seconds)
                    upper = z;
                else
                    lower = z;
                if (upper - lower < LAMBERT_TOLERANCE)
                    break;
            }

            var yz = Y(z);
            if (!(yz > 0.0))
                return false;
            var f = 1.0 - yz / r1Length;
            var g = a * Math.Sqrt(yz / mu);
            var gDot = 1.0 - yz / r2Length;
            if (g == 0.0 || !double.IsFinite(g))
                return false;
            v1 = (r2 - f * r1) / g;
            v2 = (gDot * r2 - r1) / g;
            return v1.IsFinite() && v2.IsFinite();
        }

        /// <summary>
        /// Stumpff functions C(z) and S(z).
        /// </summary>
        private static double C(double z)
        {
            if (z > 1e-8) return (1.0 - Math.Cos(Math.Sqrt(z))) / z;
            if (z < -1e-8) return (Math.Cosh(Math.Sqrt(-z)) - 1.0) / -z;
            return 0.5 - z / 24.0;
        }

        private static double S(double z)
        {
            if (z > 1e-8)
            {
                var s = Math.Sqrt(z);
                return (s - Math.Sin(s)) / (s * s * s);
            }
            if (z < -1e-8)
            {
                var s = Math.Sqrt(-z);
                return (Math.Sinh(s) - s) / (s * s * s);
            }
            return 1.0 / 6.0 - z / 120.0;
        }

        /// <summary>
        /// The Lambert arc from the source at td.Start to the target td.Transit later. Sets the
        /// departure state, the arrival velocity relative to the target and the departure Δv: from
        /// the vehicle's orbit when it shares the target's parent, otherwise the velocity to leave
        /// the source with, in the VLF of the source's orbit.
        /// </summary>
        public static bool SolveLambert(TransferInfo transferInfo, ref TransferData td)
        {
            var sameSoi = SameSoiTransfer(transferInfo);
            var source = sameSoi ? transferInfo.Starting : transferInfo.Source.Orbit;
            var target = transferInfo.Target.Orbit;
            var departure = source.GetStateVectorsAt(td.Start);
            var arrival = target.GetStateVectorsAt(td.Start + td.Transit);
            if (!SuperiorLambert(target.Mu, departure.PositionCci, arrival.PositionCci, td.Transit, out var v1, out var v2))
                return false;

            td.SourcePositionCci = departure.PositionCci;
            td.SourceTransferVelocityCci = v1;
            td.RelativeVelocityCci = v2 - arrival.VelocityCci;
            td.TransferDvVlf = ToVlf(departure, v1 - departure.VelocityCci);
            return td.TransferDvVlf.IsFinite();
        }

        /// <summary>
        /// The vehicle's plan with the transfer burn at start: on its own orbit when it shares the
        /// target's parent, otherwise as the burn that leaves its parent with dvVlf (given in the
        /// VLF of the parent's orbit). endPoint is the plan's last point and apDistance its
        /// closest approach inside the target's sphere of influence (double.MaxValue when it
        /// enters none): the passes around the target's parent are left to the callers, the pork
        /// chop's workers and the refinement, which search them themselves.
        /// </summary>
        public static bool BuildFlightPlan(ref FlightPlan fp, TransferInfo transferInfo, UniverseTime start, double3 dvVlf, out OrbitPointCce endPoint, out double apDistance)
        {
            endPoint = default;
            apDistance = double.MaxValue;
            var vehicleOrbit = transferInfo.Starting;
            var burnTime = start;
            var burnVlf = dvVlf;
            if (!SameSoiTransfer(transferInfo))
            {
                if (transferInfo.Vehicle.Parent is not Celestial parent
                    || !TryPlanDeparture(parent, vehicleOrbit, dvVlf, start, out var departure))
                    return false;
                burnTime = departure.Start;
                burnVlf = departure.TransferDvVlf;
            }

            fp.SetFirstOrbit(Orbit.CreateFrom(vehicleOrbit));
            var first = fp.Patches[0];
            var burnPatch = fp.CalculateBurnPatch(first, first.Orbit.GetTimeSincePeriapsisThisOrbit(burnTime), burnVlf, burnTime);
            first.EndTime = burnTime;
            first.EndTrueAnomaly = first.Orbit.GetTrueAnomaly(first.Orbit.GetTimeSincePeriapsisThisOrbit(burnTime));
            first.EndTransition = PatchTransition.Burn;
            fp.Patches.Add(burnPatch);
            fp.ComputeCompleteTrajectory(out var errors, encounterFilter: transferInfo.Target);
            if (errors || fp.Patches.Count == 0)
                return false;

            var last = fp.Patches[^1];
            endPoint = last.Orbit.GetPointAt(last.EndTime.IsEndOfTime() ? last.StartTime : last.EndTime);
            foreach (var patch in fp.Patches)
                if (patch.EncounterBody == transferInfo.Target)
                    apDistance = Math.Min(apDistance, patch.ClosestDistance);
            return true;
        }

        /// <summary>
        /// True when the plan enters the target's sphere of influence, or passes it closer than
        /// soiRadius; distance is the closest pass found.
        /// </summary>
        public static bool InterceptsBody(TransferInfo transferInfo, FlightPlan fp, double soiRadius, out double distance)
        {
            distance = double.MaxValue;
            foreach (var patch in fp.Patches)
            {
                if (patch.EndTransition == PatchTransition.Encounter && patch.EncounterBody == transferInfo.Target)
                {
                    distance = patch.ClosestDistance;
                    return true;
                }

                if (patch.PrimaryBody != transferInfo.Target.Parent)
                    continue;
                patch.CalculateSetTargetData(transferInfo.Target);
                if (patch.TryFindClosestApproach(transferInfo.Target) is { } approach)
                    distance = Math.Min(distance, approach.ClosestDistance);
            }
            return distance < soiRadius;
        }

        /// <summary>
        /// The Δv that makes the orbit circular at the given time: horizontal, at circular speed.
        /// </summary>
        public static double3 DvVlfToCircularize(Orbit orbit, UniverseTime time)
        {
            var state = orbit.GetStateVectorsAt(time);
            var radius = state.PositionCci.Length();
            var horizontal = double3.Cross(double3.Cross(state.PositionCci, state.VelocityCci), state.PositionCci).NormalizeOrZero();
            var circular = horizontal * Math.Sqrt(orbit.Mu / radius);
            return ToVlf(state, circular - state.VelocityCci);
        }

        /// <summary>
        /// The Δv that turns the velocity into the target orbit's plane at the given time,
        /// keeping the speed and the sense of motion.
        /// </summary>
        public static double3 DvVlfToMatchPlane(Orbit orbit, Orbit target, UniverseTime time)
        {
            var state = orbit.GetStateVectorsAt(time);
            var normal = target.GetOrbitNormalCci().NormalizeOrZero();
            var inPlane = (state.VelocityCci - double3.Dot(state.VelocityCci, normal) * normal).NormalizeOrZero();
            return ToVlf(state, inPlane * state.VelocityCci.Length() - state.VelocityCci);
        }

        /// <summary>
        /// The speed a path with no orbital energy has at the sphere of influence: slower and the
        /// vehicle would still be bound when it gets there.
        /// </summary>
        public static double ComputeMinimumDepartureSpeed(double mu, double sphereOfInfluence)
            => double.IsFinite(sphereOfInfluence) && sphereOfInfluence > 0.0 ? Math.Sqrt(2.0 * mu / sphereOfInfluence) : 0.0;

        /// <summary>
        /// The burn on the vehicle's orbit that leaves the parent with the burn's departure
        /// velocity (VLF of the parent's orbit at the burn's time). The burn is placed where the
        /// escape hyperbola's asymptote points along that velocity, at the first such pass after
        /// now.
        /// </summary>
        public static bool CalculateParentBurnToVehicle(Celestial parent, Vehicle vehicle, Burn burn, out TransferData transferData)
            => TryPlanDeparture(parent, vehicle.Orbit, burn.ParentDepartureVelocityVlf, burn.Time, out transferData, Universe.GetElapsedTime());

        private static bool TryPlanDeparture(Celestial parent, Orbit vehicleOrbit, double3 departureVelocityParentVlf, UniverseTime departureTime, out TransferData transferData, UniverseTime? after = null)
        {
            transferData = new TransferData();
            var mu = ((IParentBody)parent).Mu;
            var excessSpeed = departureVelocityParentVlf.Length();
            if (!(excessSpeed > 0.0) || !(mu > 0.0))
                return false;

            // The wanted excess velocity, from the parent's orbit frame into the parent's CCI.
            var parentState = parent.Orbit.GetStateVectorsAt(departureTime);
            var excessParentCci = departureVelocityParentVlf.Transform(parentState.GetVlf2ParentCci().OrIdentity());
            var excessCci = excessParentCci.Transform(parent.GetCci2ParentCci().Inverse());

            // Project it into the vehicle's orbital plane, where the burn can act.
            var normal = vehicleOrbit.GetOrbitNormalCci().NormalizeOrZero();
            var excessDirection = (excessCci - double3.Dot(excessCci, normal) * normal).NormalizeOrZero();
            if (excessDirection == double3.Zero)
                return false;

            // Iterate: the burn radius sets the hyperbola, whose asymptote sets the burn place.
            var radius = vehicleOrbit.SemiMajorAxis > 0.0 ? vehicleOrbit.SemiMajorAxis : vehicleOrbit.Periapsis;
            var burnDirection = excessDirection;
            for (var i = 0; i < 8; i++)
            {
                var eccentricity = 1.0 + radius * excessSpeed * excessSpeed / mu;
                var asymptote = Math.Acos(-1.0 / eccentricity);
                // Periapsis lies the asymptote angle behind the outgoing direction, in the sense of
                // the vehicle's motion.
                burnDirection = excessDirection.Transform(doubleQuat.CreateFromAxisAngle(normal, -asymptote));
                radius = vehicleOrbit.GetRadiusAt(vehicleOrbit.GetTrueAnomaly(burnDirection));
            }

            var burnTrueAnomaly = vehicleOrbit.GetTrueAnomaly(burnDirection);
            var from = after ?? departureTime;
            if (vehicleOrbit.TimeOfTrueAnomaly(burnTrueAnomaly, from) is not { } burnTime)
                return false;

            var state = vehicleOrbit.GetStateVectorsAt(burnTime);
            var burnRadius = state.PositionCci.Length();
            var periapsisSpeed = Math.Sqrt(excessSpeed * excessSpeed + 2.0 * mu / burnRadius);
            var prograde = double3.Cross(normal, state.PositionCci).NormalizeOrZero();
            var dvCci = prograde * periapsisSpeed - state.VelocityCci;

            transferData.Start = burnTime;
            transferData.Point = vehicleOrbit.GetPointAt(burnTime);
            transferData.TransferDvVlf = ToVlf(state, dvCci);
            transferData.ImpulseData = new ImpulseBurnData(burnTrueAnomaly);
            return transferData.TransferDvVlf.IsFinite();
        }

        /// <summary>
        /// A CCI Δv in the VLF frame of a state, direction turned and length kept.
        /// </summary>
        private static double3 ToVlf(in StateVectors state, double3 deltaVCci)
            => deltaVCci.Transform(state.GetVlf2ParentCci().OrIdentity().Inverse());
    }
}
