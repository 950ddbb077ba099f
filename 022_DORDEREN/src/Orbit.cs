/*
 * Core of the orbit model. An orbit holds a readonly set of orbital elements (_data), the last
 * state set by UpdatePosition, and a cached polyline of points for drawing and picking. Factories
 * choose the Elliptical, Parabolic or Hyperbolic subclass from either the semi-major axis or the
 * specific energy of given state vectors; CreateFromStateCci first derives the elements from a
 * position and velocity. Subclasses supply the conic-specific anomaly, position and velocity math.
 * This class builds the frame chain orbit → parent CCI → parent CCE and the time conversions on
 * top of that math, wrapping times by the period only for bound orbits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using DORDEREN.Rendering;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;

namespace DORDEREN
{
    public abstract partial class Orbit : IEquatable<Orbit>
    {
        /// <summary>
        /// The orbital elements backing this orbit.
        /// </summary>
        private readonly OrbitData _data;

        /// <summary>
        /// Owned by this orbit once handed to UpdateCachedPoints, and disposed in the finalizer.
        /// </summary>
        private MemoryOwner<OrbitPointCce>? _cachedPoints; // cached points of the orbit line
        /// <summary>
        /// Distance of the farthest cached point from the parent, in meters. IsVisible uses it as
        /// the radius of the culling sphere.
        /// </summary>
        private double _maxRadiusLength;
        private StateVectors _stateVectors;
        /// <summary>
        /// Stays 0 when the cached times never drop.
        /// </summary>
        private int _wrapAroundIndex = 0; // first cached point whose time wraps back past periapsis

        /// <summary>
        /// Used as the band on |e − 1| for parabolic eccentricity, and, scaled by the state's
        /// energy, in GetOrbitType.
        /// </summary>
        internal const double PARABOLIC_TOLERANCE = 1e-06;
        private const double DepthPriorityScale = 0.999;
        /// <summary>
        /// SubmitGroundTrackRun scales ground-track positions by this factor toward the parent's
        /// center before drawing them.
        /// </summary>
        private const double GroundTrackDepthPriorityScale = 0.998;
        /// <summary>
        /// Matches the default pick radius of GetNearestPoint, measured in aspect-corrected NDC
        /// units.
        /// </summary>
        public const float GRAB_SCREEN_PERCENT = 0.025f;
        public const float PASSIVE_GRAB_SCREEN_PERCENT = 0.0125f;

        /// <summary>
        /// The line color for this orbit.
        /// </summary>
        public byte4 OrbitLineColor;

        /// <summary>
        /// Number of points in the cached orbit line.
        /// </summary>
        public int LineCount => _cachedPoints?.Length ?? 0;

        /// <summary>
        /// Universe time at the most recent periapsis passage of this orbit.
        /// </summary>
        public UniverseTime TimeAtPeriapsis => _data.TimeAtPeriapsis;

        /// <summary>
        /// Orbit eccentricity.
        /// </summary>
        public double Eccentricity => _data.Eccentricity;

        /// <summary>
        /// Orbit semi-major axis in meters.
        /// </summary>
        public double SemiMajorAxis => _data.SemiMajorAxis;

        /// <summary>
        /// Orbit semi-minor axis in meters.
        /// </summary>
        public double SemiMinorAxis => _data.SemiMinorAxis;

        /// <summary>
        /// Orbit inclination in radians.
        /// </summary>
        public double Inclination => _data.Inclination;

        /// <summary>
        /// Orbit longitude of ascending node in radians.
        /// </summary>
        public double LongitudeOfAscendingNode => _data.LongitudeOfAscendingNode;

        /// <summary>
        /// Orbit argument of periapsis in radians.
        /// </summary>
        public double ArgumentOfPeriapsis => _data.ArgumentOfPeriapsis;

        /// <summary>
        /// Orbit periapsis distance in meters.
        /// </summary>
        public double Periapsis => _data.Periapsis;

        /// <summary>
        /// Orbit apoapsis distance in meters.
        /// </summary>
        public double Apoapsis => _data.Apoapsis;

        /// <summary>
        /// Orbit period in seconds.
        /// </summary>
        public double Period => _data.Period;

        /// <summary>
        /// Standard gravitational parameter in cubic meters per second squared.
        /// </summary>
        public double Mu => Parent.Mu;

        /// <summary>
        /// Parent body mass in kilograms.
        /// </summary>
        public double ParentMass => Parent.Mass;

        /// <summary>
        /// Rotation from the orbit frame into the parent's CCI frame.
        /// </summary>
        public doubleQuat Orb2ParentCci => _data.Orb2ParentCci;

        /// <summary>
        /// The parent body.
        /// </summary>
        public IParentBody Parent { get; private set; }

        /// <summary>
        /// Implicit conversion operator to convert <c>Orbit</c> to its underlying <c>OrbitData</c>.
        /// This enables implicit passing of an <c>Orbit</c> to methods expecting <c>OrbitData</c> without explicitly calling a property or method.
        /// </summary>
        /// <param name="o">The <c>Orbit</c> instance to convert.</param>
        /// <returns>The underlying <c>OrbitData</c> backing the provided <c>Orbit</c>.</returns>
        public static implicit operator OrbitData(Orbit o) => o._data;

        /// <summary>
        /// Item1 of GetOrbitalEnergies, v²/2 − μ/r.
        /// </summary>
        public static double GetOrbitalEnergy(in StateVectors stateVectors, double mu) => GetOrbitalEnergies(in stateVectors, mu).Item1;

        /// <summary>
        /// The specific orbital energy v²/2 - mu/r and the potential term mu/r of a state.
        /// </summary>
        public static (double OrbitalEnergy, double PotentialEnergy) GetOrbitalEnergies(in StateVectors stateVectors, double mu)
        {
            // r is the distance from the parent's center, so a position at the center makes the
            // potential infinite.
            var potential = mu / stateVectors.PositionCci.Length();
            return (stateVectors.VelocityCci.LengthSquared() / 2.0 - potential, potential);
        }
        /// <summary>
        /// Private, so only the nested subclasses can call this constructor. The state vectors stay
        /// default until UpdatePosition runs.
        /// </summary>
        private Orbit(IParentBody primaryBody, OrbitData orbitData, byte4 orbitLineColor)
        {
            Parent = primaryBody;
            _data = orbitData;
            OrbitLineColor = orbitLineColor;
            _cachedPoints = null;
        }

        /// <summary>
        /// Returns the pooled point buffer when the orbit is collected.
        /// </summary>
        ~Orbit()
        {
            _cachedPoints?.Dispose();
            _cachedPoints = null;
        }

        /// <summary>
        /// Classifies from the state stored by UpdatePosition, not from the elements.
        /// </summary>
        public OrbitType GetOrbitType()
        {
            var orbitalEnergies = GetOrbitalEnergies(in _stateVectors, Mu);
            return GetOrbitType(orbitalEnergies.Item1, orbitalEnergies.Item2);
        }

        public static OrbitType GetOrbitType(double orbitalEnergy, double potentialEnergy)
        {
            // The parabolic band scales with the state's energy, because E + 2·(μ/r) = v²/2 + μ/r.
            // Example: v²/2 = 1000 and μ/r = 1000 give E = 0 and a band of 1e-6·2000 = 0.002.
            // Invalid is left for values that are neither positive nor negative, such as NaN.
            if (MathEx.IsNearlyZero(orbitalEnergy, PARABOLIC_TOLERANCE * (orbitalEnergy + 2.0 * potentialEnergy)))
                return OrbitType.Parabolic;
            else if (orbitalEnergy > 0.0)
                return OrbitType.Hyperbolic;
            else if (orbitalEnergy < 0.0)
                return OrbitType.Elliptical;

            return OrbitType.Invalid;
        }

        /// <summary>
        /// Writes the elements, then the orbiter's CCE velocity, its speed and the time of
        /// periapsis. Labels are aligned to the length of the longest label name plus one, 24 + 1 =
        /// 25.
        /// </summary>
        public virtual void AppendOrbitTo(IOrbiter orbiter, TreeString tree)
        {
            var alignment = nameof(LongitudeOfAscendingNode).Length + 1;
            _data.AppendOrbitTo(tree);
            var velocity = Vector3Reference.FromVector3D(orbiter.GetVelocityCce());
            tree.Add("VelocityWorldVector", (ISpanFormattable)velocity, alignment);
            Span<char> buffer = stackalloc char[128];
            tree.Add("OrbitalSpeed", DistanceReference.ToNearestPerSecond(orbiter.OrbitalSpeed, buffer).ToString(), alignment);
            var timeAtPeriapsis = TimeSpanReference.FromSeconds(this.TimeAtPeriapsis.Seconds());
            tree.Add("EpochTime", (ISpanFormattable)timeAtPeriapsis, alignment);
        }

        /// <summary>
        /// Position in the parent-centered inertial frame at the given true anomaly.
        /// </summary>
        public double3 GetPositionCci(TrueAnomaly ta) => GetPositionOrb(ta).Transform(Orb2ParentCci);
        public double3 GetPositionCci(UniverseTime timeSincePe) => GetPositionOrb(timeSincePe).Transform(Orb2ParentCci);
        public double3 GetPositionCci(EccentricAnomaly ea) => GetPositionOrb(ea).Transform(Orb2ParentCci);
        public double3 GetPositionCci(MeanAnomaly ma) => GetPositionOrb(ma).Transform(Orb2ParentCci);

        /// <summary>
        /// CCE positions chain orbit → parent CCI → parent CCE through GetOrb2ParentCce.
        /// </summary>
        public double3 GetPositionCce(TrueAnomaly ta) => GetPositionOrb(ta).Transform(GetOrb2ParentCce());
        public double3 GetPositionCce(UniverseTime timeSincePe) => GetPositionOrb(timeSincePe).Transform(GetOrb2ParentCce());
        public double3 GetPositionCce(EccentricAnomaly ea) => GetPositionOrb(ea).Transform(GetOrb2ParentCce());
        public double3 GetPositionCce(MeanAnomaly ma) => GetPositionOrb(ma).Transform(GetOrb2ParentCce());

        public abstract double GetMeanMotion();
        public abstract double3 GetPositionOrb(TrueAnomaly ta);
        public abstract double3 GetPositionOrb(UniverseTime timeSincePe);
        public abstract double3 GetPositionOrb(EccentricAnomaly ea);
        public abstract double3 GetPositionOrb(MeanAnomaly ma);
        public abstract TrueAnomaly GetTrueAnomaly(Radius r);
        public abstract TrueAnomaly GetTrueAnomaly(UniverseTime timeSincePe);
        public abstract EccentricAnomaly GetEccentricAnomaly(TrueAnomaly ta);
        public abstract MeanAnomaly GetMeanAnomaly(TrueAnomaly ta);
        public abstract MeanAnomaly GetMeanAnomaly(EccentricAnomaly ea);

        /// <summary>
        /// Picks the conic formula from energies rather than from a subclass, so it can run before
        /// an Orbit exists, as in CreateFromStateCci. For the elliptical and hyperbolic cases a =
        /// p/(1 − e²), which is negative when e &gt; 1, matching what Hyperbolic.GetTimeFromPeTo
        /// expects. Example: p = 7000 km and e = 0.1 give a ≈ 7070.7 km. An unclassified type gives
        /// zero.
        /// </summary>
        public static UniverseTime GetTimeFromPeTo(TrueAnomaly ta, double eccentricity, double orbitalEnergy,
            double potentialEnergy, double semiLatusRectumMeter, double mu)
        {
            switch (GetOrbitType(orbitalEnergy, potentialEnergy))
            {
                case OrbitType.Elliptical:
                    double semiMajorAxis = semiLatusRectumMeter / (1.0 - eccentricity * eccentricity);
                    var period = double.Tau * Math.Sqrt(Math.Pow(semiMajorAxis, 3.0) / mu);
                    {
                        return Elliptical.GetTimeFromPeTo(ta, eccentricity, period);
                    }
                case OrbitType.Parabolic:
                    return Parabolic.GetTimeFromPeTo(ta, semiLatusRectumMeter, mu);
                case OrbitType.Hyperbolic:
                    double semiMajorAxis1 = semiLatusRectumMeter / (1.0 - eccentricity * eccentricity);
                    return Hyperbolic.GetTimeFromPeTo(ta, eccentricity, semiMajorAxis1, mu);
            }

            return UniverseTime.Zero;
        }
        public abstract UniverseTime GetTimeFromPeTo(TrueAnomaly ta);
        public abstract UniverseTime GetTimeFromPeTo(EccentricAnomaly ea);
        public abstract bool IsCoherent();
        public abstract double GetOrbitalSpeed(double radiusMeters);
        public abstract double3 GetVelocityOrb(UniverseTime timeSincePe);
        public abstract double3 GetVelocityOrb(TrueAnomaly ta);
        public abstract double3 GetPeriapsisPositionOrb();
        public abstract double3 GetApoapsisPositionOrb();
        public abstract double SemiLatusRectum();
        /// <summary>
        /// Measured from the stored state's time and not wrapped, so on a bound orbit it can span
        /// many periods.
        /// </summary>
        public UniverseTime GetElapsedTimeSincePeriapsis() => StateVectors.StateTime - TimeAtPeriapsis;
        public UniverseTime GetElapsedTimeSincePeriapsis(UniverseTime time) => time - TimeAtPeriapsis;

        public abstract double GetAsymptoticVelocity();

        public abstract double3 GetPositionLvc(UniverseTime time, double3 chaserPositionThisOrb);

        public abstract bool DrawUi(Viewport inViewport, Astronomical.UiContext uiContext, DrawUiFlags flags, double3 velocityCce);

        #region New functionality
        public OrbitData GetData() => _data;
        public bool AllPointsInDanger => _allPointsInDanger;
        /// <summary>
        /// Null until UpdateCachedPoints records at least one danger boundary.
        /// </summary>
        public IReadOnlyList<(double3 position, UniverseTime time, bool isDangerStart)> DangerArcMarkers => _dangerArcMarkers!;

        /// <summary>
        /// Takes ownership of points and needs at least one point, since span[0] is read
        /// unconditionally.
        /// </summary>
        /// <summary>
        /// The farthest cached point from the parent, the radius used to cull the orbit.
        /// </summary>
        private void ComputeMaxRadius()
        {
            // Requires points to be cached. The maximum starts at zero, so it never reports a
            // negative radius.
            _maxRadiusLength = 0.0;
            foreach (var point in _cachedPoints!.Span)
                _maxRadiusLength = Math.Max(_maxRadiusLength, point.PositionCce.Length());
        }

        /// <summary>
        /// Takes ownership of points, which must hold at least one point because span[0] is read
        /// unconditionally. The wrap index, danger ranges, danger markers and maximum radius are
        /// all recomputed here, so they always describe the same buffer.
        /// </summary>
        public void UpdateCachedPoints(MemoryOwner<OrbitPointCce> points)
        {
            _cachedPoints = points;
            _wrapAroundIndex = 0;
            var span = _cachedPoints.Span;

            // find where the point times wrap around past periapsis
            var previousTime = span[0].TimeSincePe;
            // The wrap index is the first point whose time is below its predecessor's, where the
            // sampled times roll over into the next pass. Only the first drop is recorded.
            // Example: times 10, 20, 30, −30, −20 give index 3.
            for (int i = 1; i < _cachedPoints.Length; i++)
            {
                var time = span[i].TimeSincePe;
                if (time < previousTime)
                {
                    _wrapAroundIndex = i;
                    break;
                }
                previousTime = time;
            }

            // collect contiguous ranges of points inside the danger zone
            List<(int rangeStart, int rangeEnd)>? dangerRanges = null;
            // Ranges are half-open [start, end) over contiguous in-danger points, and a range
            // still open at the end closes at Length. Example: flags F T T F T give ranges (1, 3)
            // and (4, 5), with allInDanger false.
            var rangeStart = span[0].InDangerZone ? 0 : -1;
            var allInDanger = span[0].InDangerZone;
            for (int i = 1; i < _cachedPoints.Length; i++)
            {
                if (span[i].InDangerZone)
                {
                    if (rangeStart < 0)
                        rangeStart = i;
                }
                else
                {
                    allInDanger = false;
                    if (rangeStart >= 0)
                    {
                        (dangerRanges ??= new()).Add((rangeStart, i));
                        rangeStart = -1;
                    }
                }
            }
            if (rangeStart >= 0)
                (dangerRanges ??= new()).Add((rangeStart, _cachedPoints.Length));
            _allPointsInDanger = allInDanger;

            // mark where each danger range starts and ends
            List<(double3 position, UniverseTime time, bool isDangerStart)>? markers = null;
            if (dangerRanges != null && dangerRanges.Count > 0)
            {
                var count = _cachedPoints.Length;
                foreach (var (start, end) in dangerRanges)
                {
                    // A start marker is added only where danger begins after the first point. An
                    // end marker, at the last in-danger point end − 1, is added only where danger
                    // stops before the last point. Ranges touching either end of the line get no
                    // marker at that end. Example from above: a start at 1, an end at 2 and a
                    // start at 4.
                    if (start > 0)
                    {
                        var startPoint = span[start];
                        (markers ??= new()).Add((startPoint.PositionCce, startPoint.TimeSincePe, true));
                    }
                    if (end < count)
                    {
                        var endPoint = span[end - 1];
                        (markers ??= new()).Add((endPoint.PositionCce, endPoint.TimeSincePe, false));
                    }
                }
            }

            _dangerPointRanges = dangerRanges;
            _dangerArcMarkers = markers;
            ComputeMaxRadius();
        }

        public double3 GetVelocityCci(UniverseTime timeSincePe) => GetVelocityOrb(timeSincePe).Transform(Orb2ParentCci);
        public double3 GetVelocityCci(TrueAnomaly ta) => GetVelocityOrb(ta).Transform(Orb2ParentCci);

        public double3 GetVelocityCce(UniverseTime timeSincePe) => GetVelocityOrb(timeSincePe).Transform(GetOrb2ParentCce());

        public double3 GetVelocityCce(TrueAnomaly ta) => GetVelocityOrb(ta).Transform(GetOrb2ParentCce());

        /// <summary>
        /// Returns null for radii the orbit never reaches: non-finite, non-positive, inside
        /// periapsis, or beyond apoapsis on a bound orbit. GetTrueAnomaly(radius) returns the
        /// outbound anomaly, so the velocity is the one moving away from periapsis.
        /// </summary>
        public double3? GetVelocityCciAtRadius(Radius radius)
        {
            var r = radius.Value();
            if (!double.IsFinite(r) || r <= 0.0 || r < Periapsis)
                return null;
            if (IsBound() && r > Apoapsis)
                return null;
            return GetVelocityCci(GetTrueAnomaly(radius));
        }

        /// <summary>
        /// Rotates the chaser's CCI position into this orbit's frame before the subclass computes
        /// the offset to the target.
        /// </summary>
        public double3 GetPositionLvc(in StateVectors chaserState) => GetPositionLvc(chaserState.StateTime, chaserState.PositionCci.Transform(GetParentCci2Orb()));

        /// <summary>
        /// Constructs the appropriate Orbit subclass (Elliptical, Parabolic, or Hyperbolic) from the given parent body and orbit parameters.
        /// </summary>
        /// <param name="parent">The parent body.</param>
        /// <param name="orbit">The orbital elements.</param>
        /// <param name="orbitLineColor">The line color for the orbit.</param>
        /// <param name="stateVectors">The state vectors for the orbit. If set, the orbit type is derived from them and they become the orbit's position;
        /// otherwise the orbit is positioned at the current universe time.</param>
        /// <returns>An Orbit instance representing the specified orbital parameters around a parent body.</returns>
        public static Orbit Create(IParentBody parent, OrbitData orbit, byte4 orbitLineColor, StateVectors? stateVectors = null)
        {
            // Without state vectors the subclass is chosen from the semi-major axis, with
            // parabolic tested first: +infinity is parabolic, a negative value hyperbolic, and a
            // positive value elliptical. The stored state is then propagated to the current
            // universe time.
            if (stateVectors == null)
            {
                // from orbital parameters
                Orbit orbit1 = orbit switch
                {
                    _ when IsParabolic(orbit.SemiMajorAxis, parent.Mu) => new Parabolic(parent, orbit, orbitLineColor),
                    _ when IsHyperbolic(orbit.SemiMajorAxis, parent.Mu) => new Hyperbolic(parent, orbit, orbitLineColor),
                    _ when IsElliptical(orbit.SemiMajorAxis, parent.Mu) => new Elliptical(parent, orbit, orbitLineColor),
                    _ => throw new Exception($"Unknown orbit type: {orbit.Eccentricity}\n{orbit}")
                };

                // Update the position of the orbit to the current game time
                var sv = orbit1.GetStateVectorsAt(Universe.GetElapsedTime());
                orbit1.UpdatePosition(sv);

                return orbit1;
            }

            // Specific state vectors were provided
            var (energy, potential) = GetOrbitalEnergies(in stateVectors.DangerousGetValueOrNullReference(), parent.Mu);
            // With state vectors, the type comes from their energy instead. The given state
            // becomes the stored state without being checked against the elements.
            var orbitType = GetOrbitType(energy, potential);
            Orbit orbit2 = orbitType switch
            {
                OrbitType.Parabolic => new Parabolic(parent, orbit, orbitLineColor),
                OrbitType.Hyperbolic => new Hyperbolic(parent, orbit, orbitLineColor),
                OrbitType.Elliptical => new Elliptical(parent, orbit, orbitLineColor),
                _ => throw new Exception($"Unknown orbit type: {orbit.Eccentricity}\n{orbit}")
            };

            // Update the position of the orbit to the provided state vectors
            orbit2.UpdatePosition(stateVectors.Value);
            return orbit2;
        }
        public static Orbit CreateFrom(IParentBody primaryBody, OrbitData orbitData, StateVectors stateVectors, byte4 orbitLineColor)
        {
            return Create(primaryBody, orbitData, orbitLineColor, stateVectors);
        }
        public static Orbit CreateFrom(Orbit orbit)
        {
            return Create(orbit.Parent, orbit.GetData(), orbit.OrbitLineColor, orbit.StateVectors);
        }

        /// <summary>
        /// Converts a CCI position and velocity into elements. hVector = r × v, and eVector = ((v²
        /// − μ/r)·r − (r·v)·v)/μ. h holds eVector's length, which is the eccentricity stored in the
        /// orbit data.
        /// </summary>
        public static Orbit CreateFromStateCci(IParentBody parent, UniverseTime stateTime, double3 positionCci, double3 velocityCci, byte4 orbitLineColor)
        {
            var mu = parent.Mu;
            var hVector = double3.Cross(positionCci, velocityCci);
            var eVector = (velocityCci.Dot(velocityCci) - mu / positionCci.Length()) * positionCci - positionCci.Dot(velocityCci) * velocityCci;
            eVector /= mu;

            var r = positionCci.Length();
            var v = velocityCci.LengthSquared();
            var specificKineticEnergy = v / 2.0 - mu / r;
            var h = eVector.Length();
            // For radial motion (zero r × v) the position direction stands in for the normal.
            // reference is the node direction Z × hVector; when it is zero it falls back to +X, so
            // Ω is 0. isCircularEquitorial is set when that node line is zero and the inclination
            // is near zero.
            var inclination = hVector.LengthSquared().Equals(0.0) ? MathEx.SafeAcos(positionCci.Z / positionCci.Length()) : MathEx.SafeAcos(hVector.Z / hVector.Length());
            var reference = hVector.LengthSquared().Equals(0.0) ? double3.Cross(positionCci, double3.UnitZ) : double3.Cross(double3.UnitZ, hVector);
            var isCircularEquitorial = reference.LengthSquared().Equals(0.0) && inclination.IsNearlyZero();
            if (reference.LengthSquared().Equals(0.0))
                reference = double3.UnitX;
            // acos gives [0, π], so a node direction with negative Y is mirrored to 2π − angle.
            var longitudeOfAscendingNode = MathEx.SafeAcos(reference.X / reference.Length());
            if (reference.Y < 0.0)
                longitudeOfAscendingNode = double.Tau - longitudeOfAscendingNode;

            // compute semimajor axis and analogues, along with eccentricity
            double semiMajorAxis;
            double semiMinorAxis;
            double focalDistance;
            double periapsis;
            double periapsisClosest;
            double period;
            var orbitalEnergy = specificKineticEnergy;
            // Uses the same energy rule as GetOrbitType, with potential μ/r. In each branch
            // focalDistance holds the semi-latus rectum, and it is passed as such below. Example
            // (elliptical): E = −μ/(2·7000 km) gives a = 7000 km and p = a(1 − e²).
            switch (GetOrbitType(specificKineticEnergy, mu / r))
            {
                case OrbitType.Elliptical:
                    {
                        var eSquared = 1.0 - h * h;
                        semiMajorAxis = -mu / (2.0 * specificKineticEnergy);
                        semiMinorAxis = semiMajorAxis * Math.Sqrt(eSquared);
                        focalDistance = semiMajorAxis * eSquared;
                        periapsis = semiMajorAxis * (1.0 - h);
                        periapsisClosest = semiMajorAxis * (1.0 + h);
                        period = Bound.GetPeriod(parent.Mass, semiMajorAxis);
                        break;
                    }
                // a and b are infinite, p = |r × v|²/μ, and periapsis is p/2. The period and the
                // a(1 + e) slot are NaN.
                case OrbitType.Parabolic:
                    semiMajorAxis = double.PositiveInfinity;
                    semiMinorAxis = double.PositiveInfinity;
                    focalDistance = hVector.LengthSquared() / mu;
                    periapsis = focalDistance / 2.0;
                    periapsisClosest = double.NaN;
                    period = double.NaN;
                    break;
                case OrbitType.Hyperbolic:
                    {
                        var e_m_1 = h * h - 1.0;
                        // a = −(|r × v|²/μ)/(e² − 1) is negative, so a(1 − e) gives a positive
                        // periapsis.
                        semiMajorAxis = -(hVector.LengthSquared() / mu) / (eVector.LengthSquared() - 1.0);
                        semiMinorAxis = semiMajorAxis * Math.Sqrt(e_m_1);
                        focalDistance = Math.Abs(semiMajorAxis * e_m_1);
                        periapsis = semiMajorAxis * (1.0 - h);
                        periapsisClosest = semiMajorAxis * (1.0 + h);
                        period = double.NaN;
                        break;
                    }
                default:
                    throw new Exception($"unclassifiable orbital energy: {specificKineticEnergy}\nParent: {parent.Id} Time: {stateTime.Seconds()}secs.\nPositionCci: {positionCci.ToString("F10")}\nVelocityCci: {velocityCci.ToString("F10")}");
            }

            double argumentOfPeriapsis;
            // For inclined orbits, ω is the angle from the node to the eccentricity vector,
            // mirrored when that vector points below the reference plane; a near-zero eccentricity
            // puts periapsis at the node. For equatorial orbits, ω is measured from +X and
            // mirrored when the orbit is retrograde (hVector.Z < 0).
            if (!isCircularEquitorial)
            {
                if (h.IsNearlyZero())
                    argumentOfPeriapsis = 0.0;
                else
                    argumentOfPeriapsis = MathEx.SafeAcos(reference.Dot(eVector) / (reference.Length() * h));
                if (eVector.Z < 0.0)
                    argumentOfPeriapsis = double.Tau - argumentOfPeriapsis;
            }
            else
            {
                argumentOfPeriapsis = Math.Atan2(eVector.Y, eVector.X);
                if (hVector.Z < 0.0)
                    argumentOfPeriapsis = double.Tau - argumentOfPeriapsis;
            }

            // The true anomaly is read from the position after rotating it into the new orbit
            // frame. TimeAtPeriapsis is then found by stepping back from stateTime by the time
            // from periapsis to that anomaly.
            var orbit2Cci = CreateOrb2ParentCci(longitudeOfAscendingNode, inclination, argumentOfPeriapsis);
            var position2 = positionCci.Transform(orbit2Cci.Inverse());
            var ta = new TrueAnomaly(MathEx.ToOrbitAngle(Math.Atan2(position2.Y, position2.X)));
            var timeFromPeriapsisToTrueAnomaly = GetTimeFromPeTo(ta, h, orbitalEnergy, mu / r, focalDistance, mu);
            var timeAtPeriapsis = stateTime - timeFromPeriapsisToTrueAnomaly;

            // construct orbit
            var orbitData = new OrbitData(timeAtPeriapsis, h, semiMajorAxis, semiMinorAxis, inclination, longitudeOfAscendingNode, argumentOfPeriapsis, period, periapsis, periapsisClosest, orbit2Cci);
            var stateVectors = new StateVectors(stateTime, positionCci, velocityCci, ta);
            return CreateFrom(parent, orbitData, stateVectors, orbitLineColor);
        }

        /// <summary>
        /// a, b and c are the orbit frame's X (periapsis direction), Y and Z (normal) axes
        /// expressed in the parent frame under the Ω–i–ω rotation. They are written as the rotation
        /// matrix's rows, and each is normalized before the quaternion is built.
        /// </summary>
        public static doubleQuat CreateOrb2ParentCci(double longitudeOfAscendingNode, double inclination, double argumentOfPeriapsis)
        {
            double cosLongitudeOfAscendingNode = Math.Cos(longitudeOfAscendingNode);
            double sinLongitudeOfAscendingNode = Math.Sin(longitudeOfAscendingNode);
            double cosInclination = Math.Cos(inclination);
            double sinInclination = Math.Sin(inclination);
            double cosArgumentOfPeriapsis = Math.Cos(argumentOfPeriapsis);
            double sinArgumentOfPeriapsis = Math.Sin(argumentOfPeriapsis);

            double3 a = (new double3(cosLongitudeOfAscendingNode * cosArgumentOfPeriapsis - sinLongitudeOfAscendingNode * sinArgumentOfPeriapsis * cosInclination,
                sinLongitudeOfAscendingNode * cosArgumentOfPeriapsis + cosLongitudeOfAscendingNode * sinArgumentOfPeriapsis * cosInclination,
                sinInclination * sinArgumentOfPeriapsis)).Normalized();
            double3 b = (new double3(-cosLongitudeOfAscendingNode * sinArgumentOfPeriapsis - sinLongitudeOfAscendingNode * cosArgumentOfPeriapsis * cosInclination,
                -sinLongitudeOfAscendingNode * sinArgumentOfPeriapsis + cosLongitudeOfAscendingNode * cosArgumentOfPeriapsis * cosInclination,
                sinInclination * cosArgumentOfPeriapsis)).Normalized();
            double3 c = (new double3(sinLongitudeOfAscendingNode * sinInclination,
                -cosLongitudeOfAscendingNode * sinInclination,
                cosInclination)).Normalized();
            return doubleQuat.CreateFromRotationMatrix(new double4x4(a.X, a.Y, a.Z 
                , 0.0, b.X, b.Y, b.Z, 0.0, c.X, c.Y, c.Z, 0.0, 0.0, 0.0, 0.0, 1.0));

        }

        /// <summary>
        /// Inclination is the angle of the rotated orbit normal from +Z. The node line is Z ×
        /// normal; when it vanishes, Ω is 0 and untransformed +X stands in for the node. ω is the
        /// negated angle of the node direction in the orbit frame, where periapsis lies on +X. Both
        /// angles are wrapped by ToCompassAngle.
        /// </summary>
        public static void GetPlaneAnglesFromOrb2Reference(doubleQuat orb2Reference, out double longitudeOfAscendingNode,
            out double inclination, out double argumentOfPeriapsis)
        {
            double3 orbitNormalVector = Double3Ex.Transform(double3.UnitZ, orb2Reference);
            inclination = MathEx.SafeAcos(orbitNormalVector.Z);

            double3 rotated = double3.Cross(double3.UnitZ, orbitNormalVector);
            double3 longitudeOfAscendingNodeVector;
            if (rotated.IsNearlyZero())
            {
                longitudeOfAscendingNodeVector = double3.UnitX;
                longitudeOfAscendingNode = 0.0;
            }
            else
            {
                longitudeOfAscendingNodeVector = rotated.Transform(orb2Reference.Inverse());
                longitudeOfAscendingNode = Math.Atan2(rotated.Y, rotated.X);
            }

            argumentOfPeriapsis = Math.Atan2(-longitudeOfAscendingNodeVector.Y, longitudeOfAscendingNodeVector.X);

            longitudeOfAscendingNode = longitudeOfAscendingNode.ToCompassAngle();
            argumentOfPeriapsis = argumentOfPeriapsis.ToCompassAngle();
        }

        /// <summary>
        /// Changes only the parent reference. Mu and the CCE rotations then read from the new
        /// parent, while the elements stay unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetParent(IParentBody parent) => this.Parent = parent;

        /// <summary>
        /// Gets the true anomaly of a parent-centered inertial vector projected onto the orbital plane.
        /// </summary>
        public TrueAnomaly GetTrueAnomaly(double3 vectorCci)
        {
            // 1. Project the state onto the orbital plane axes
            double xProjected = double3.Dot(vectorCci, Double3Ex.Transform(double3.UnitX, Orb2ParentCci));
            // The axes are the orbit frame's X (periapsis direction) and Y rotated into CCI. Any
            // component along the normal is ignored, and the result lies in [−π, π].
            double yProjected = double3.Dot(vectorCci, Double3Ex.Transform(double3.UnitY, Orb2ParentCci));

            // 2. Calculate true anomaly [-pi, pi] directly from the orbital plane coordinates
            double angle = Math.Atan2(yProjected, xProjected);

            return new TrueAnomaly(angle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Radians GetRelativeInclination(Orbit otherOrbit)
        {
            var normalOtherCci = otherOrbit.GetOrbitNormalCci();
            var normalCci = GetOrbitNormalCci();
            return MathEx.Angle(normalCci, normalOtherCci);
        }

        /// <summary>
        /// Gets the Orbit normal vector transformed from Orb2ParentCci frame to a parent centered cartesian inertial frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetOrbitNormalCci() => Double3Ex.Transform(double3.UnitZ, Orb2ParentCci);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public doubleQuat GetOrb2ParentCci()
        {
            return Orb2ParentCci;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public doubleQuat GetParentCci2Orb()
        {
            return Orb2ParentCci.Inverse();
        }

        /// <summary>
        /// Composes orbit → parent CCI, then parent CCI → parent CCE, in that order;
        /// GetParentCce2Orb composes the inverse chain.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public doubleQuat GetOrb2ParentCce()
        {
            var orb2ParentCci = GetOrb2ParentCci();
            return doubleQuat.Concatenate(orb2ParentCci, Parent.GetCci2Cce());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public doubleQuat GetParentCce2Orb()
        {
            var parentCci2Orb = GetParentCci2Orb();
            return doubleQuat.Concatenate(Parent.GetCce2Cci(), parentCci2Orb);
        }

        /// <summary>
        /// Sums Ω, ω and the current true anomaly into an angle around the parent. For inclinations
        /// of 90° or more, ω and ν are subtracted instead. Example: Ω = 1, ω = 0.5, ν = 2 gives 3.5
        /// rad when prograde and 1 − 2.5 = −1.5 rad when retrograde, before ToOrbitAngle wraps it.
        /// </summary>
        public Radians GetPhaseAngle(UniverseTime gameTime)
        {
            var directionality = Inclination < double.Pi / 2 ? 1 : -1;
            var phase = LongitudeOfAscendingNode + ArgumentOfPeriapsis * directionality + GetTrueAnomaly(GetTimeSincePeriapsisThisOrbit(gameTime)).Value() * directionality;
            phase = MathEx.ToOrbitAngle(phase);
            return new Radians(phase);
        }

        /// <summary>
        /// Finds the next time after <paramref name="gameTime"/> at which this orbit reaches the given radius, together with the true anomaly there.
        /// Returns null when the radius is never reached.
        /// </summary>
        public (UniverseTime time, TrueAnomaly direction)? GetNextTimeOfRadius(UniverseTime gameTime, Radius radius)
        {
            // Unreachable radii return null: inside periapsis, or beyond apoapsis when e < 1. A
            // radius is crossed at +ν and −ν. Both times are computed, and the earliest one
            // strictly after gameTime is returned with its anomaly.
            if (radius < Periapsis || (Eccentricity < 1.0 && radius > Apoapsis))
                return null;

            var tA = GetTrueAnomaly(radius);
            var tADir = -tA;

            var timeA = TimeOfTrueAnomaly(tA, gameTime);
            var timeADir = TimeOfTrueAnomaly(tADir, gameTime);

            // Edge case: Solution passed
            bool solution1Invalid = timeA == null || timeA <= gameTime;
            bool solution2Invalid = timeADir == null || timeADir <= gameTime;

            // default here is null for the nullable tuple.
            if (solution1Invalid && solution2Invalid)
                return default;

            if (solution1Invalid) // solution1 is invalid, so return timeADir (solution2)
                return (timeADir!.Value, tADir);

            if (solution2Invalid)
                return (timeA!.Value, tA);

            // Both solutions are valid, so return whichever comes first.
            if (timeADir < timeA)
                return (timeADir!.Value, tADir);

            return (timeA!.Value, tA);
        }

        /// <summary>
        /// Solves the parametric equation r = a(1-e^2) / (1 + ecos(th)) where theta (th) = [alpha - O - w],
        /// then solves the ray position relative to the parent to get the orbit radius.s
        /// </summary>
        public double GetRadiusAt(Radians phaseAngle)
        {
            // What the function below does is to transform the continuum of phaseAngle to the negative space for retrograde orbits.
            int directionality = Inclination < double.Pi / 2 ? 1 : -1;

            // Removes the Ω and ω part of the phase sum to recover ν, using the same
            // directionality sign as GetPhaseAngle.
            return GetRadiusAt(new TrueAnomaly(phaseAngle.Value() - (LongitudeOfAscendingNode + ArgumentOfPeriapsis * directionality)));
        }

        public double GetRadiusAt(TrueAnomaly tA)
        {
            // r = p/(1 + e cos ν). For open orbits beyond the asymptote the result is negative.
            return SemiLatusRectum() * (1.0 / (1.0 + Eccentricity * Math.Cos(tA.Value())));
        }

        /// <summary>
        /// Gets the <see cref="TrueAnomaly"/> at the ascending node relative to another orbit's plane, computed from the
        /// node line <c>n = n_other × n_this</c> of the two orbit normals.
        /// </summary>
        public TrueAnomaly GetAscendingNode(Orbit otherOrbit)
        {
            var thisNormal = GetOrbitNormalCci();
            var otherNormal = otherOrbit.GetOrbitNormalCci();
            var node = double3.Cross(otherNormal, thisNormal).NormalizeOrZero();
            return GetTrueAnomaly(node);
        }

        public TrueAnomaly GetDescendingNode(Orbit otherOrbit)
        {
            var node = GetAscendingNode(otherOrbit);
            if (node == TrueAnomaly.NaN)
                return TrueAnomaly.NaN;
            // The descending node lies half a turn past the ascending one. Example: an ascending
            // node at −π/2 gives π/2.
            return (node + double.Pi) % double.Tau;
        }

        /// <summary>
        /// Removes the vector's component along the normal, then measures its angle from the
        /// periapsis direction. That direction is +X turned by −Ω about Z and then by ω about the
        /// negated normal; scaling it by Periapsis does not change the angle. The angle lies in [0,
        /// π]. Its side is resolved by the angle to normal × periapsis, giving 2π − angle on the
        /// far side.
        /// </summary>
        public TrueAnomaly GetFromVector(double3 vectorCci)
        {
            double3 normalOfOrbit = -GetOrbitNormalCci().NormalizeOrZero();
            double3 vectorWithoutNormal = Double3Ex.Exclude(normalOfOrbit, vectorCci);
            double3 unitX = double3.UnitX.Transform(QuaternionEx.AngleAxis(-LongitudeOfAscendingNode, double3.UnitZ));
            double3 longitudeVector = unitX.Transform(QuaternionEx.AngleAxis(ArgumentOfPeriapsis, normalOfOrbit));

            longitudeVector *= Periapsis;

            Radians angle = MathEx.Angle(longitudeVector, vectorWithoutNormal);

            if (Math.Abs(MathEx.Angle(vectorWithoutNormal, double3.Cross(normalOfOrbit, longitudeVector)).Value()) < Math.PI / 2)

                return new TrueAnomaly(angle.Value());
            else

                return new TrueAnomaly(double.Tau - angle.Value());
        }

        /// <summary>
        /// Gets the normalized prograde direction of this orbit at a given game time.
        /// </summary>
        public double3 GetProgradeCci(UniverseTime gameTime)
        {
            return Double3Ex.NormalizeOrZero(GetStateVectorsAt(gameTime).VelocityCci);
        }

        /// <summary>
        /// Gets the normalized up direction of this orbit at a given game time.
        /// </summary>
        public double3 GetUpCci(UniverseTime gameTime)
        {
            return Double3Ex.NormalizeOrZero(GetStateVectorsAt(gameTime).PositionCci);
        }

        /// <summary>
        /// Gets the normalized radialCci of the position relative to this orbit at a given game time.
        /// </summary>
        public double3 GetRadialCci(UniverseTime gameTime)
        {
            double3 up = GetUpCci(gameTime);
            double3 progradeCci = GetProgradeCci(gameTime);
            // Removes the prograde part from up, leaving the part of up that is perpendicular to
            // the velocity.
            return Double3Ex.NormalizeOrZero(Double3Ex.Exclude(progradeCci, up));
        }

        /// <summary>
        /// Gets the unnormalized velocityCci of the orbiter relative to this orbit at a given game time.
        /// </summary>
        public double3 GetVelocityCciAt(UniverseTime gameTime)
        {
            return GetStateVectorsAt(gameTime).VelocityCci;
        }

        /// <summary>
        /// Bound orbits wrap into one period, then move values above half a period back by one
        /// period, giving a signed offset from the nearest periapsis. Example: a period of 100 s
        /// and 170 s after TimeAtPeriapsis give 70, then −30.
        /// </summary>
        public UniverseTime GetTimeSincePeriapsisThisOrbit(UniverseTime gameTime)
        {
            UniverseTime timeSincePeriapsis;

            // closed orbits wrap the time since periapsis into the current period
            if (this.IsBound())
            {
                timeSincePeriapsis = (gameTime - TimeAtPeriapsis) % new UniverseTime(Period);
                // keep the value within half a period of periapsis
                if (timeSincePeriapsis > Period / 2.0)
                    timeSincePeriapsis -= Period;
            }
            // parabolic and hyperbolic orbits are open, so the time since periapsis grows monotonically
            else
            {
                timeSincePeriapsis = gameTime - TimeAtPeriapsis;
            }

            return timeSincePeriapsis;
        }

        /// <summary>
        /// Gets the absolute game time for when the orbiter will be at the given true anomaly (assuming no further maneuvers).
        /// </summary>
        public UniverseTime GetGameTimeFor(TrueAnomaly ta)
        {
            // The remaining time is measured from the stored state, so the state time is added
            // back to get an absolute time.
            UniverseTime timeUntil = GetRemainingTimeTo(ta);
            timeUntil += StateVectors.StateTime;
            return timeUntil;
        }

        public virtual UniverseTime GetRemainingTimeTo(TrueAnomaly ta)
        {
            var meanAnomaly = GetMeanAnomaly(ta);
            return GetRemainingTimeTo(meanAnomaly);
        }

        /// <summary>
        /// t = M/n, minus the elapsed time since periapsis. On bound orbits it is then moved
        /// forward by whole periods until it is no longer negative.
        /// </summary>
        private UniverseTime GetRemainingTimeTo(MeanAnomaly ma)
        {
            UniverseTime timeUntilMa = new(ma.Value() / GetMeanMotion());
            timeUntilMa -= GetElapsedTimeSincePeriapsis();
            return GetPositivePeriodicTime(timeUntilMa);
        }

        /// <summary>
        /// Parabolic orbits have no mean motion, so their time from periapsis comes from Barker's
        /// equation instead.
        /// </summary>
        public UniverseTime GetRemainingTimeTo(EccentricAnomaly ea)
        {
            UniverseTime timeUntil = UniverseTime.Zero;
            if (this is Parabolic parabolic)
                timeUntil = parabolic.GetTimeFromPeTo(ea);
            else
            {
                timeUntil = new UniverseTime(GetMeanAnomaly(ea).Value() / GetMeanMotion());
            }

            timeUntil -= GetElapsedTimeSincePeriapsis();
            return GetPositivePeriodicTime(timeUntil);
        }

        public UniverseTime GetRemainingTimeTo(UniverseTime timeSincePe)
        {
            timeSincePe -= GetElapsedTimeSincePeriapsis();
            return GetPositivePeriodicTime(timeSincePe);
        }

        /// <summary>
        /// Unbound times are returned unchanged, even when negative. Bound times within one second
        /// before zero snap to zero. Other bound times get enough whole periods added to become
        /// non-negative. Example: t = −250 s with a 100 s period gives ceil(2.5) = 3 periods, so 50
        /// s.
        /// </summary>
        public UniverseTime GetPositivePeriodicTime(UniverseTime t)
        {
            if (t >= 0.0 || IsUnbound())
                return t;
            else if (t > -1.0 && t < 1.0) // avoid slight offset near periapsis
                return UniverseTime.Zero;

            var numberOfPeriodsSincePeriapsis = double.Ceiling(double.Abs(t.Seconds() / Period));
            return t + numberOfPeriodsSincePeriapsis * Period;
        }

        /// <summary>
        /// Gets the signed time offset from <paramref name="gameTime"/> to the given true anomaly, or null if it cannot be computed.
        /// </summary>
        public UniverseTime? GetTimeFromToTrueAnomalyAtGameTime(TrueAnomaly tA, UniverseTime gameTime, bool suppressWarnings = false)
        {
            // An infinite or NaN eccentric anomaly, as past a hyperbolic asymptote, cannot be
            // timed, so null is returned.
            var ea = GetEccentricAnomaly(tA);
            if (ea.Value().Equals(double.PositiveInfinity) || ea.Value().Equals(double.NegativeInfinity) || ea.Value().Equals(double.NaN))
            {
                if (!suppressWarnings)
                    DefaultCategory.Log.Warning($"Cannot compute eccentric anomaly for true anomaly {tA.Value()} at game time {gameTime.Seconds()}s.");
                return default;
            }

            var t1 = GetTimeFromPeTo(ea);
            var t2 = GetTimeSincePeriapsisThisOrbit(gameTime);
            // A saturated time is returned unchanged, or negated when it is the current-time side.
            // The subtraction below therefore only ever sees two unsaturated times.
            if (t1.IsSaturated() && t2.IsSaturated())
            {
                if (!suppressWarnings)
                    DefaultCategory.Log.Warning("Both t1 and t2 are saturated, cannot compute time delta.");
                return default;
            }

            if (t1.IsSaturated())
                return t1;

            if (t2.IsSaturated())
                return t2.NegativeValue;

            var deltaT = t1 - t2;
            // Bound orbits wrap the offset into one period centered on zero. Example: a 100 s
            // period and a raw offset of 70 s give floor(0.7 + 0.5) = 1, so −30 s, meaning the
            // anomaly was passed 30 s ago.
            if (Eccentricity < 1.0)
            {
                deltaT -= Period * Math.Floor(deltaT.Seconds() / Period + 0.5);
            }
            return deltaT;
        }

        /// <summary>
        /// Given a True Anomaly returns the next time in the period it would be found.
        /// </summary>
        public UniverseTime? TimeOfTrueAnomaly(TrueAnomaly tA, UniverseTime gameTime)
        {
            if (GetTimeFromToTrueAnomalyAtGameTime(tA, gameTime) is not UniverseTime deltaT)
                return default;

            // A negative offset means the anomaly was last passed, and one period moves it to the
            // next pass. Example: −30 s with a 100 s period becomes 70 s ahead. Offsets stay
            // negative when Period is not positive (NaN compares false).
            if (deltaT < 0.0 && Period > 0.0)
                deltaT += Period;

            return gameTime + deltaT;
        }

        /// <summary>
        /// Predict when the next periapsis will occur for elliptical orbits. For open hyperbolic/parabolic orbits returns
        /// the time of their only periapsis passage.
        /// </summary>
        public UniverseTime? GetNextPeriapsisTime(UniverseTime gameTime)
        {
            // Open orbits return TimeAtPeriapsis, even when it lies in the past.
            if (Eccentricity < 1.0f)
                return TimeOfTrueAnomaly(TrueAnomaly.Zero, gameTime);
            return TimeAtPeriapsis;
        }

        /// <summary>
        /// Predict when the next apoapsis will occur for elliptical orbits. For open hyperbolic/parabolic orbits they do not reach
        /// apoapsis so return gameTime.
        /// </summary>
        public UniverseTime? GetNextApoapsisTime(UniverseTime gameTime)
        {
            if (Eccentricity < 1.0f)
                return TimeOfTrueAnomaly(new TrueAnomaly(double.Pi), gameTime);

            // Open orbits return gameTime itself.
            return gameTime;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public StateVectors GetStateVectorsAt(UniverseTime simTime)
        {
            // Propagates the elements: elapsed time → true anomaly through the subclass solver →
            // orbit-frame position and velocity, which are rotated into the parent CCI frame.
            var timeSincePeriapsis = GetElapsedTimeSincePeriapsis(simTime);
            var current = GetTrueAnomaly(timeSincePeriapsis);
            var current2Cci = GetOrb2ParentCci();
            return new StateVectors(simTime, GetPositionOrb(current).Transform(current2Cci), GetVelocityOrb(current).Transform(current2Cci), current);
        }
        /// <summary>
        /// Stores the state only; the elements and cached points are left as they are.
        /// </summary>
        public void UpdatePosition(StateVectors stateVectors)
        {
            _stateVectors = stateVectors;
        }

        public StateVectors GetStateVectorsAt(TrueAnomaly tA)
        {
            // Adds the subclass time from periapsis to TimeAtPeriapsis. For bound orbits the
            // result falls in the pass that starts at TimeAtPeriapsis.
            var time = TimeAtPeriapsis + GetTimeFromPeTo(tA);
            return GetStateVectorsAt(time, tA);
        }

        /// <summary>
        /// Closed-form state at a known true anomaly. Position is r = p/(1 + e cos ν) along the
        /// anomaly direction, velocity is sqrt(μ/p)·(−sin ν, e + cos ν), and acceleration has size
        /// μ/r² pointing back at the focus. A jerk is built from the same terms, and all four
        /// vectors are rotated into parent CCI. gameTime is only stamped on the result and is not
        /// checked against ν.
        /// </summary>
        public StateVectors GetStateVectorsAt(UniverseTime gameTime, TrueAnomaly tA)
        {
            var mu = Mu;
            var cosTrueAnomaly = Math.Cos(tA.Value());
            var sinTrueAnomaly = Math.Sin(tA.Value());
            var p = SemiLatusRectum();

            var commonDivisor = 1 + Eccentricity * cosTrueAnomaly;
            var denominator = p / commonDivisor;

            var r1 = cosTrueAnomaly * denominator;
            var r2 = sinTrueAnomaly * denominator;
            var radiusVector = new double3(r1, r2, 0.0);

            var v1 = Math.Sqrt(mu / p);
            var v2 = -sinTrueAnomaly * v1;
            var v3 = (cosTrueAnomaly + Eccentricity) * v1;
            var velocityVector = new double3(v2, v3, 0.0);

            var a1 = -mu / (denominator * denominator);
            var a2 = cosTrueAnomaly * a1;
            var a3 = sinTrueAnomaly * a1;
            var accelerationVector = new double3(a2, a3, 0.0);

            var jerkCoefficient = mu * v1 / Math.Pow(denominator, 3.0);
            var j1 = jerkCoefficient * ((3.0 * commonDivisor - 2.0) * sinTrueAnomaly);
            var j2 = jerkCoefficient * (2.0 * Eccentricity - (3.0 * commonDivisor - 2.0) * cosTrueAnomaly);
            var jerkVector = new double3(j1, j2, 0.0);

            var orb2Parent = GetOrb2ParentCci();
            var radiusCci = Double3Ex.Transform(radiusVector, orb2Parent);
            var velocityCci = Double3Ex.Transform(velocityVector, orb2Parent);
            var accelerationCci = Double3Ex.Transform(accelerationVector, orb2Parent);
            var jerkCci = Double3Ex.Transform(jerkVector, orb2Parent);

            return new StateVectors(gameTime, radiusCci, velocityCci, accelerationCci, jerkCci, tA);
        }
        #endregion
        #region Accessors
        /// <summary>
        /// The state from the last UpdatePosition.
        /// </summary>
        public StateVectors StateVectors => _stateVectors;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionOrb() => StateVectors.PositionCci.Transform(GetParentCci2Orb());
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionCci() => StateVectors.PositionCci;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionCce() => StateVectors.PositionCci.Transform(Parent.GetCci2Cce());
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetVelocityOrb() => StateVectors.VelocityCci.Transform(GetParentCci2Orb());
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetVelocityCci() => StateVectors.VelocityCci;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetVelocityCce() => StateVectors.VelocityCci.Transform(Parent.GetCci2Cce());
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TrueAnomaly GetTrueAnomaly() => StateVectors.TrueAnomaly;
        #endregion

        /// <summary>
        /// The constructor leaves MinDegrees and MaxDegrees at the full 0–360 range, ApVerified and
        /// PeVerified true, and DangerColorOverride null.
        /// </summary>
        public struct DrawUiFlags
        {
            public bool DrawAp;
            public bool DrawPe;
            public bool DrawVel;
            public bool DrawIncrements;
            public int MinDegrees;
            public int MaxDegrees;
            public bool ApVerified;
            public bool PeVerified;
            public bool ForceMarkerLabels;
            public byte4? DangerColorOverride;

            public DrawUiFlags(bool drawAp, bool drawPe, bool drawVel, bool drawIncrements = false, int minDegrees = 0, int maxDegrees = 360)
            {
                DrawAp = drawAp;
                DrawPe = drawPe;
                DrawVel = drawVel;
                DrawIncrements = drawIncrements;
                MinDegrees = minDegrees;
                MaxDegrees = maxDegrees;
                ApVerified = true;
                PeVerified = true;
                ForceMarkerLabels = false;
                DangerColorOverride = null;
            }

            public static DrawUiFlags None => new DrawUiFlags(false, false, false);
            public static DrawUiFlags VelOnly => new DrawUiFlags(false, false, true);
            /// <summary>
            /// All draws the apoapsis and periapsis markers without velocity. AllDebug draws
            /// everything and also turns on increments.
            /// </summary>
            public static DrawUiFlags All => new DrawUiFlags(true, true, false);
            public static DrawUiFlags AllWithVel => new DrawUiFlags(true, true, true);
            public static DrawUiFlags AllDebug => new DrawUiFlags(true, true, true, true);
        }

        public enum DangerDisplay
        {
            None = 0,
            LineOnly = 1,
            Full = 2,
            MarkersOnly = 3,
        }

        public enum OrbitType
        {
            Invalid = 0,
            Elliptical = 1,
            Parabolic = 3,
            Hyperbolic = 5,
        }
    }
}
