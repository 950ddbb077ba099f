using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DORDEREN;

public partial class PatchedConic : IEquatable<PatchedConic>
{
    // The soi range buffer is purely for cpu efficiency. It is usually unnecessary and if desirable check is better inline so it can be adjusted easily.
    public const double SOI_RANGE_BUFFER = 1.1;

    /// <summary>
    /// Tolerance for convergence at the closest approach. (meters)
    /// </summary>
    public const double CLOSEST_APPROACH_THRESHOLD = 1.0 / (1000 * 10);

    /// <summary>
    /// This is a bit subjective but because the threshold is in meters for 
    /// convergence 100 iterations will get you within less than a millimeter
    /// in even the largest orbits.
    /// </summary>
    public const int MAX_ITERATIONS = 100;
    public KeyHash IdHash; // The id extracted from the guid used to make the hash, this id is not unique, and primarily used for debugging

    // Immutable after creation
    public Orbit Orbit;                  // The actual orbital path
    public bool HidePatch = false;      // Hides this patch's orbit line
    public bool DisplayRelativeOrbitLine = true;
    private const float PATCH_DARKENING = 0.66f;

    // To be used at the start of the game step, and at the end of the game update, these will not be relevant mid step
    public UniverseTime StartTime;                   // When this patch starts
    public UniverseTime EndTime;                     // When this patch ends
    public UniverseTime ImpactSearchFrontier = UniverseTime.BeginningOfTime; // Latest instant impact scanning has verified clear
    /// <summary>
    /// Resolved when the frontier is saturated or has reached EndTime.
    /// </summary>
    public bool ImpactSearchResolved => ImpactSearchFrontier.IsSaturated() || ImpactSearchFrontier >= EndTime;
    /// <summary>
    /// Once resolved, the whole future reads as verified (EndOfTime), not just up to EndTime.
    /// </summary>
    public UniverseTime ImpactVerifiedUntil => ImpactSearchResolved ? UniverseTime.EndOfTime : ImpactSearchFrontier;

    // True anomalies for start and end of this patch
    public bool IsNonPeriodic => Orbit.IsUnbound() || !EndTrueAnomaly.IsNaN();
    public TrueAnomaly StartTrueAnomaly;
    public TrueAnomaly EndTrueAnomaly;
    public PatchTransition StartTransition;  // How this patch begins
    public PatchTransition EndTransition;    // How this patch ends

    // Used to make the displayed orbit line for an orbit that encounters a planet before this patch's end time, disapear after that planet SOI is entered
    public UniverseTime GameTimeSoiEncountered;// When the SOI was entered
    public IOrbiter EncounterBody;           // This is stored here so that we know when to turn off the orbit line

    public bool DisplayOrbitDegrees;
    public TargetData? TargetData;
    public bool HoveredMarker;

    private const int ENCOUNTER_BUFFER_COUNT = 512;
    public const int CATCH_BUFFER_COUNT = 512;
    public const double TerrainBandPaddingMeters = 50.0;
    private const double FlightPlanImpactArcStepMeters = 100.0;
    private const int FlightPlanMaxMarchSamples = 2048;
    private const double ENCOUNTER_MOID_SOI_MARGIN = 4.0;

    // Closest encounter/closest approach data stored until needed

    int _closestEncounterIndex = -1;// Closest encounter to any body
    /// <summary>
    /// An index of -1 means none recorded. The length check also covers a list that no longer
    /// reaches the index. Empty results read as infinity, EndOfTime or null.
    /// </summary>
    public double ClosestDistance => _closestEncounterIndex > -1 && Encounters.Length > _closestEncounterIndex ? Encounters[_closestEncounterIndex].ClosestDistance : double.PositiveInfinity;
    public UniverseTime ClosestEncounterTime => _closestEncounterIndex > -1 && Encounters.Length > _closestEncounterIndex ? Encounters[_closestEncounterIndex].GameTime : UniverseTime.EndOfTime;
    public bool HasEncounter => _closestEncounterIndex > -1 && Encounters.Length > _closestEncounterIndex;
    public Encounter? ClosestEncounter => _closestEncounterIndex > -1 && Encounters.Length > _closestEncounterIndex ? Encounters[_closestEncounterIndex] : null;

    int _closestApproachIndex = -1;//Closest approach to any body 
    public double ClosestApproachDistance => _closestApproachIndex > -1 && ClosestApproaches.Length > _closestApproachIndex ? ClosestApproaches[_closestApproachIndex].ClosestDistance : double.PositiveInfinity;
    public UniverseTime ClosestApproachTime => _closestApproachIndex > -1 && ClosestApproaches.Length > _closestApproachIndex ? ClosestApproaches[_closestApproachIndex].GameTime : UniverseTime.EndOfTime;
    public bool HasCloseApproach => _closestApproachIndex > -1 && ClosestApproaches.Length > _closestApproachIndex;
    public Encounter? ClosestApproach => _closestApproachIndex > -1 && ClosestApproaches.Length > _closestApproachIndex ? ClosestApproaches[_closestApproachIndex] : null;
    public byte4 PatchColor => Orbit.OrbitLineColor;
    public IParentBody PrimaryBody => Orbit.Parent;

    List<Encounter> _encounters = new(10);
    /// <summary>
    /// This span views the list's backing storage. Adding encounters can reallocate it, so the span
    /// must not be held across adds.
    /// </summary>
    public ReadOnlySpan<Encounter> Encounters => _encounters.AsSpan();

    public Encounter? TryFindClosestEncounter(IOrbiter target)
    {
        Encounter? value = null;
        double shortestDistance = double.MaxValue;
        foreach (var encounter in _encounters)
        {
            // The strict less-than keeps the earliest of equally close entries.
            if (encounter.Body.Hash == target.Hash && encounter.ClosestDistance < shortestDistance)
            {
                value = encounter;
                shortestDistance = encounter.ClosestDistance;
            }
        }
        return value;
    }

    List<Encounter> _closestApproaches = new(10);
    public ReadOnlySpan<Encounter> ClosestApproaches => _closestApproaches.AsSpan();

    public Encounter? TryFindClosestApproach(IOrbiter target)
    {
        Encounter? value = null;
        double shortestDistance = double.MaxValue;
        foreach (var encounter in _closestApproaches)
        {
            if (encounter.Body.Hash == target.Hash && encounter.ClosestDistance < shortestDistance)
            {
                value = encounter;
                shortestDistance = encounter.ClosestDistance;
            }
        }
        return value;
    }

    public Encounter? TryFindNextClosestApproach(IOrbiter target, UniverseTime after)
    {
        Encounter? value = null;

        foreach (var encounter in _closestApproaches)
        {
            // Approaches exactly at 'after' are kept. The earliest one is returned, not the
            // closest.
            if (encounter.Body.Hash != target.Hash || encounter.GameTime < after) continue;

            if (value == null || encounter.GameTime < value.Value.GameTime)
                value = encounter;
        }
        return value;
    }

    public int ClosestApproachesTo(IOrbiter target)
    {
        int count = 0;
        foreach (var encounter in _closestApproaches)
            if (encounter.Body.Hash == target.Hash) count++;

        return count;
    }

    public PatchedConic(UniverseTime startTime, UniverseTime endTime, PatchTransition startTransition, PatchTransition endTransition, Orbit orbit, KeyHash idHash)
    {
        StartTime = startTime;
        EndTime = endTime;

        StartTransition = startTransition;
        EndTransition = endTransition;

        StartTrueAnomaly = orbit.GetTrueAnomaly();
        // NaN marks an open-ended patch. TrueAnomalyInPatch and IsNonPeriodic both read it that
        // way.
        EndTrueAnomaly = TrueAnomaly.NaN;

        Orbit = orbit;
        IdHash = idHash;
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="patch"></param>
    public PatchedConic(PatchedConic patch)
    {
        StartTime = patch.StartTime;
        EndTime = patch.EndTime;
        ImpactSearchFrontier = patch.ImpactSearchFrontier;

        StartTransition = patch.StartTransition;
        EndTransition = patch.EndTransition;

        StartTrueAnomaly = patch.StartTrueAnomaly;
        EndTrueAnomaly = patch.EndTrueAnomaly;
        // The Orbit is rebuilt through Orbit.Create from the source's data rather than assigned by
        // reference.
        Orbit = Orbit.Create(patch.PrimaryBody, patch.Orbit.GetData(), patch.Orbit.OrbitLineColor, patch.Orbit.StateVectors);
        IdHash = patch.IdHash;
        _closestEncounterIndex = patch._closestEncounterIndex;
        _closestApproachIndex = patch._closestApproachIndex;
        GameTimeSoiEncountered = patch.GameTimeSoiEncountered;
        EncounterBody = patch.EncounterBody;
        TargetData = patch.TargetData;
        HoveredMarker = patch.HoveredMarker;

        foreach (var encounter in patch._encounters)
            _encounters.Add(encounter);
        foreach (var approach in patch._closestApproaches)
            _closestApproaches.Add(approach);
    }

    /// <summary>
    /// Clone method, for clarity when referring to cloning
    /// </summary>
    /// <returns></returns>
    public PatchedConic Clone() => new PatchedConic(this);

    // Calculates the true anomaly at a given trajectory distance. Can be used to see how long something will take to travel, when combined with TimeOfTrueAnomaly
    public TrueAnomaly TrueAnomalyAt(Radius radius) => Orbit.GetTrueAnomaly(radius);

    public static PatchedConic CreateFromCalcData(PatchCalcData calcData)
    {
        if (calcData.FirstOrbit == null) throw new Exception("FirstOrbit is null");
        IParentBody firstBody = calcData.FirstBody ?? throw new Exception("FirstBody is null");
        IParentBody secondBody = calcData.SecondBody ?? throw new Exception("SecondBody is null");

        PatchTransition transitionType = PatchTransition.Encounter;
        double3 position = double3.Zero;
        double3 velocity = double3.Zero;

        // Spacecraft moves down into a child body's SOI. The state relative to that child is
        // rotated from the parent's CCI into the child's CCI.
        if (secondBody is IOrbiter secondOrbiter && firstBody.Contains(secondOrbiter))
        {
            doubleQuat parentCci2CciRelOrb2RelCci = doubleQuat.Concatenate(
                (secondBody as Celestial).Orbit.GetParentCci2Orb(),
                secondBody.GetOrb2Cci());

            StateVectors firstBodyStateVectors = calcData.FirstOrbit.GetStateVectorsAt(calcData.StartTime);
            StateVectors secondBodyStateVectors = secondOrbiter.GetStateVectorsAt(calcData.StartTime);

            double3 targetVectorPosition = firstBodyStateVectors.PositionCci - secondBodyStateVectors.PositionCci;
            double3 targetVectorVelocity = firstBodyStateVectors.VelocityCci - secondBodyStateVectors.VelocityCci;

            position = targetVectorPosition.Transform(parentCci2CciRelOrb2RelCci);
            velocity = targetVectorVelocity.Transform(parentCci2CciRelOrb2RelCci);

            transitionType = PatchTransition.Encounter;
        }
        else if (firstBody is IOrbiter firstOrbiter && secondBody.Contains(firstOrbiter))
        {

            doubleQuat parentCci2CciRelOrb2RelCci = doubleQuat.Concatenate(
                firstBody.GetCci2Orb(),
                (firstBody as Celestial).Orbit.GetOrb2ParentCci());

            StateVectors firstBodyStateVectors = calcData.FirstOrbit.GetStateVectorsAt(calcData.StartTime);
            StateVectors secondBodyStateVectors = firstOrbiter.GetStateVectorsAt(calcData.StartTime);


            position = firstBodyStateVectors.PositionCci.Transform(parentCci2CciRelOrb2RelCci);
            velocity = firstBodyStateVectors.VelocityCci.Transform(parentCci2CciRelOrb2RelCci);

            position += secondBodyStateVectors.PositionCci;
            velocity += secondBodyStateVectors.VelocityCci;

            transitionType = PatchTransition.Escape;
        }

        Orbit orbit = Orbit.CreateFromStateCci(
            secondBody, calcData.StartTime, position, velocity, calcData.OrbitLineColor);
        // New patches start open-ended: EndTransition is Final and EndTrueAnomaly is NaN until
        // something cuts them.
        return new PatchedConic(calcData.StartTime, calcData.EndTime, transitionType, PatchTransition.Final, orbit, calcData.IdHash);
    }


    /// <summary>
    /// Used for checking if a true anomaly is within this patched conic, for deciding if a patch needs to be chopped
    /// </summary>
    /// <param name="tA"></param>
    /// <param name="startAnomaly"></param>
    /// <param name="endAnomaly"></param>
    /// <returns></returns>
    public static bool TrueAnomalyInPatch(TrueAnomaly tA, TrueAnomaly startAnomaly, TrueAnomaly endAnomaly)
    {
        // Conver them to deviation angles first
        double a = endAnomaly.IsNaN() ? -Math.PI : startAnomaly.Value();
        double b = endAnomaly.IsNaN() ? Math.PI : endAnomaly.Value();
        double taValue = tA.Value();

        a = MathEx.ToDeviationAngle(a);
        b = MathEx.ToDeviationAngle(b);
        taValue = MathEx.ToDeviationAngle(taValue);

        // A start above the end means the range wraps through ±π. Example: start 170°, end -170°
        // admits 175° and -175° but not 0°.
        bool crossesBoundary = a > b;

        if (crossesBoundary)
        {
            return taValue >= a || taValue <= b;
        }
        else
        {
            return taValue >= a && taValue <= b;
        }
    }

    public double3 GetOrbitNormalCci() => Orbit.GetOrbitNormalCci();

    /// <summary>
    /// Looks for an SOI encounter with the given body within this patch and records it if one is found
    /// </summary>
    [SkipLocalsInit]
    public bool CheckUpdateEncounter(IOrbiter secondBody, out UniverseTime expiryGameTime, double maxReachableRadius = double.PositiveInfinity)
    {
        if (!TryFindEncounter(secondBody, out expiryGameTime, out var encounter, out var soiEncounterTime, maxReachableRadius))
        {
            return false;
        }

        AddEncounter(encounter);
        GameTimeSoiEncountered = soiEncounterTime;
        EncounterBody = secondBody;
        return true;
    }

    public bool TryFindEncounter(IOrbiter secondBody, out UniverseTime expiryGameTime, out Encounter encounter, out UniverseTime soiEncounterTime, double maxReachableRadius = double.PositiveInfinity)
    {
        expiryGameTime = UniverseTime.EndOfTime;
        encounter = default;
        soiEncounterTime = UniverseTime.EndOfTime;

        double soiRange;
        // The SOI is padded by SOI_RANGE_BUFFER (1.1×). Non-Celestial orbiters get a fixed 1e6 m
        // range.
        if (secondBody is Celestial body)
            soiRange = body.SphereOfInfluence * SOI_RANGE_BUFFER;
        else
            soiRange = 1e6;

        if (double.IsNaN(soiRange) || soiRange <= 0.0)
            return false;

        if (!ApPeIntersects(Orbit, secondBody.Orbit, soiRange, maxReachableRadius))
            return false;

        // SkipLocalsInit leaves this stack buffer unzeroed. Only the first candidateCount entries
        // are written and may be read.
        Span<Encounter> closestApproachCandidates = stackalloc Encounter[CATCH_BUFFER_COUNT];
        int candidateCount = 0;

        FindClosestApproaches(closestApproachCandidates, ref candidateCount, secondBody, ref expiryGameTime);

        // The closest-approach search runs before this check, so expiryGameTime is updated even
        // for targets that have no SOI to enter.
        if (secondBody is not IParentBody secondBodyParent)
            return false;

        for (int i = 0; i < candidateCount; i++)
        {
            Encounter candidate = closestApproachCandidates[i];

            if (candidate.ClosestDistance >= soiRange)
                continue;

            if (double.IsNaN(candidate.ClosestDistance))
                continue;

            PatchCalcData approachCalcData = new PatchCalcData(this, secondBodyParent, candidate);

            // Candidates for which no SOI boundary time is found are skipped.
            if (!FindSoiBoundary(approachCalcData, out var searchRadius, out var soiEncounterEpoch))
                continue;

            // Only boundary crossings after the patch start can shorten how long this answer
            // holds.
            if (soiEncounterEpoch > StartTime)
                expiryGameTime = UniverseTime.Min(expiryGameTime, soiEncounterEpoch);

            // An encounter exists only if the two are approaching each other at the SOI boundary.
            StateVectors firstBodyStateVectors = Orbit.GetStateVectorsAt(soiEncounterEpoch);
            StateVectors secondBodyStateVectors = secondBody.Orbit.GetStateVectorsAt(soiEncounterEpoch);
            double3 targetVectorRelPosition = firstBodyStateVectors.PositionCci - secondBodyStateVectors.PositionCci;
            double3 targetVectorRelVelocity = firstBodyStateVectors.VelocityCci - secondBodyStateVectors.VelocityCci;

            // Written as a negated less-than so a NaN dot product is also rejected. Only a closing
            // approach, with a negative dot, counts as entry.
            if (!(double3.Dot(targetVectorRelPosition, targetVectorRelVelocity) < 0.0))
                continue;

            // The first candidate in buffer order that passes every test is returned, so later
            // candidates are never examined.
            encounter = candidate;
            soiEncounterTime = soiEncounterEpoch;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Find the line of nodes between the two orbits.
    /// </summary>
    public (TrueAnomaly, TrueAnomaly) FindLineOfNodes(Orbit firstOrbit, Orbit secondOrbit)
    {
        double3 firstOrbitPlaneNormal = firstOrbit.GetOrbitNormalCci();
        double3 secondOrbitPlaneNormal = secondOrbit.GetOrbitNormalCci();
        double3 sharedNodeDirection = Double3Ex.NormalizeOrZero(double3.Cross(secondOrbitPlaneNormal, firstOrbitPlaneNormal));

        // Both node anomalies are measured on this patch's orbit.
        TrueAnomaly ascendingNodeAnomaly = MathEx.ToOrbitAngle(this.Orbit.GetTrueAnomaly(sharedNodeDirection));
        TrueAnomaly descendingNodeAnomaly = MathEx.ToOrbitAngle(ascendingNodeAnomaly + Math.PI);

        return (ascendingNodeAnomaly, descendingNodeAnomaly);
    }

    /// <summary>
    /// Finds the relative angle between the two body's orbital planes.
    /// </summary>
    [SkipLocalsInit]
    public UniverseTime CalculateSetTargetData(IOrbiter target, int polynomialOrderN = 16, bool computeClosestApproaches = true)
    {
        // Previous target data and approaches are cleared first, so an early return leaves none.
        this.TargetData = null;
        _closestApproaches.Clear();
        _closestApproachIndex = -1;

        UniverseTime expiryGameTime = UniverseTime.EndOfTime;

        // Only a target sharing this patch's parent gets target data.
        if (target == null || this.PrimaryBody != target.Parent)
            return expiryGameTime;

        double3 firstOrbitPlaneNormal = GetOrbitNormalCci();
        double3 targetOrbitPlaneNormal = target.Orbit.GetOrbitNormalCci();
        // Zero vector when the planes coincide, so the node anomalies are then undefined.
        double3 sharedNodeDirection = Double3Ex.NormalizeOrZero(double3.Cross(targetOrbitPlaneNormal, firstOrbitPlaneNormal));

        // Degrees. SafeAcos keeps a rounded dot just past ±1 in range. Perpendicular normals give
        // 90.
        double relativeInclination = MathEx.SafeAcos(double3.Dot(Double3Ex.Normalized(targetOrbitPlaneNormal), Double3Ex.Normalized(firstOrbitPlaneNormal))) * Constants.RADIANS_TO_DEGREES;

        TrueAnomaly ascendingNodeAnomaly = this.Orbit.GetTrueAnomaly(sharedNodeDirection);
        TrueAnomaly targetAscendingNodeAnomaly = target.Orbit.GetTrueAnomaly(sharedNodeDirection);

        // Descending node is half a turn on. Example: AN 5 rad gives (5 + π) mod 2π ≈ 1.858 rad.
        TrueAnomaly descendingNodeAnomaly = (ascendingNodeAnomaly + Math.PI) % (2.0 * Math.PI);
        TrueAnomaly targetDescendingNodeAnomaly = (targetAscendingNodeAnomaly + Math.PI) % (2.0 * Math.PI);

        this.TargetData = new TargetData
        {
            Target = target,
            RelativeInclination = relativeInclination,
            AnTrueAnomaly = ascendingNodeAnomaly,
            AnTargetTrueAnomaly = targetAscendingNodeAnomaly,
            RelativeLongitudeOfAscendingNode = sharedNodeDirection,
            DnTrueAnomaly = descendingNodeAnomaly,
            DnTargetTrueAnomaly = targetDescendingNodeAnomaly
        };

        if (computeClosestApproaches)
        {
            Span<Encounter> closestApproachCandidates = stackalloc Encounter[CATCH_BUFFER_COUNT];
            int candidateCount = 0;

            FindClosestApproaches(closestApproachCandidates, ref candidateCount, target, ref expiryGameTime);
            AddClosestApproaches(closestApproachCandidates.Slice(0, candidateCount));
        }

        return expiryGameTime;
    }
    // Assumes at least one is unbounded. As these cases use different math. This calculates a cutoff time starting at the start of the orbit so that one if the orbit is unbound you are not looking for an encounter forever.
    private static double CalculateHyperbolicTimeLimit(Orbit firstOrbit, Orbit secondOrbit)
    {
        double firstAsymptoticVelocity = firstOrbit.GetAsymptoticVelocity();
        double secondAsymptoticVelocity = secondOrbit.GetAsymptoticVelocity();

        double slowestAsymptoticVelocity = Math.Min(firstAsymptoticVelocity, secondAsymptoticVelocity);

        // A non-positive slower speed falls back to the faster one.
        if (slowestAsymptoticVelocity <= 0.0)
            slowestAsymptoticVelocity = Math.Max(firstAsymptoticVelocity, secondAsymptoticVelocity);

        double influenceDistance = 10.0 * firstOrbit.Parent.SphereOfInfluence;
        // Window is ten parent SOIs at the slower asymptotic speed. Example: SOI 1e9 m at 1000 m/s
        // gives 1e7 s, about 116 days. Never shorter than a day.
        double estimatedTravelTimeSeconds = influenceDistance / slowestAsymptoticVelocity;

        double minimumSearchSeconds = Constants.DAY_TO_SECOND; // minimum 1 day 

        return Math.Max(estimatedTravelTimeSeconds, minimumSearchSeconds);
    }

    // Calculates the time range for when it is possible to go from start True Anomaly to provided True Anomaly
    private UniverseTime? CalcValidTimeRange(TrueAnomaly ta, double tMax, UniverseTime endTime)
    {
        // Calculate valid time range. Subtract or add half of tmax because we do not want to pass it accidentally.
        UniverseTime? calculatedStartTime = Orbit.GetTimeFromToTrueAnomalyAtGameTime(ta, StartTime, false) is {} testableStartTime ? StartTime + testableStartTime : null;
        if (!calculatedStartTime.HasValue) return null;
        UniverseTime validStartTime = calculatedStartTime.Value;
        // A saturated time is treated as unreachable.
        if (validStartTime.IsSaturated()) return null;
        // The start is pulled back to at least half of tMax before endTime, then never before the
        // patch start. StartTime wins when the two conflict.
        validStartTime = UniverseTime.Min(validStartTime, endTime - tMax / 2);
        validStartTime = UniverseTime.Max(validStartTime, StartTime);
        return validStartTime;
    }

    // Adds encounters like this because the function is used with both body and orbiter objects
    public void AddEncounter(IOrbiter secondBody, UniverseTime encounterTime, double closestDistance)
    {
        // True anomaly is derived from the encounter time on this patch's orbit, not passed in.
        var trueAnomaly = Orbit.GetTrueAnomaly(this.Orbit.GetTimeSincePeriapsisThisOrbit(encounterTime));
		var encounter_new = new Encounter(secondBody, encounterTime, closestDistance, trueAnomaly);
        _encounters.Add(encounter_new);
        // The index tracks the smallest distance. A tie keeps the earlier entry.
        if (_closestEncounterIndex == -1 || closestDistance < Encounters[_closestEncounterIndex].ClosestDistance)
            _closestEncounterIndex = Encounters.Length - 1;
    }

    public void AddEncounters(ReadOnlySpan<Encounter> encounters)
    {
        int oldCount = _encounters.Count;
        _encounters.AddRange(encounters);
        for (int i = 0; i < encounters.Length; i++)
        {
            // Encounters already includes the new range here, so oldCount + i is the list position
            // of encounters[i].
            if (_closestEncounterIndex == -1 || encounters[i].ClosestDistance < Encounters[_closestEncounterIndex].ClosestDistance)
                _closestEncounterIndex = oldCount + i;
        }
    }

    public void AddEncounter(Encounter encounter)
    {
        _encounters.Add(encounter);
        if (_closestEncounterIndex == -1 || encounter.ClosestDistance < Encounters[_closestEncounterIndex].ClosestDistance)
            _closestEncounterIndex = Encounters.Length - 1;
    }

    public void AddClosestApproach(IOrbiter secondBody, UniverseTime encounterTime, double closestDistance)
    {
        var trueAnomaly = Orbit.GetTrueAnomaly(this.Orbit.GetTimeSincePeriapsisThisOrbit(encounterTime));
		var encounter_new = new Encounter(secondBody, encounterTime, closestDistance, trueAnomaly);

        _closestApproaches.Add(encounter_new);
        if (_closestApproachIndex == -1 || closestDistance < ClosestApproaches[_closestApproachIndex].ClosestDistance)
            _closestApproachIndex = ClosestApproaches.Length - 1;
    }

    public void AddClosestApproaches(ReadOnlySpan<Encounter> approaches)
    {
        int oldCount = _closestApproaches.Count;
        _closestApproaches.AddRange(approaches);
        for (int i = 0; i < approaches.Length; i++)
        {
            if (_closestApproachIndex == -1 || approaches[i].ClosestDistance < _closestApproaches[_closestApproachIndex].ClosestDistance)
                _closestApproachIndex = oldCount + i;
        }
    }

    // This determines whether a body can enter the SOI of the primary parent
    // body, where it can then encounter it, or perform a closest approach. For
    // finding out if the primary parent can encounter a body in its own SOI, I
    // preferred the original functionality.
    public bool ApPeIntersects(Orbit primary, Orbit secondary, double threshold, double maxReachableRadius = double.PositiveInfinity)
    {
        // Orbits about different parents can never meet.
        if (primary.Parent.Id != secondary.Parent.Id)
            return false;

        // Both are unbound, so no apsis test can rule out an intersection.
        if (primary.IsUnbound() && secondary.IsUnbound())
            return true;

        if (primary.IsUnbound())
        {
            if (primary.Periapsis > secondary.Apoapsis + threshold) // our pe, their ap
                return false;

            // The secondary never comes within reach of anything this patch can reach.
            if (secondary.Periapsis > maxReachableRadius + threshold)
                return false;

            return true;
        }

        if (secondary.IsUnbound())
            return secondary.Periapsis < primary.Apoapsis + threshold;

        // Both bound: the radius shells [pe, ap] must overlap within the threshold. Example: ours
        // 7e6–8e6 m, theirs pe 8.5e6 m, threshold 1e6 m: 8e6 + 1e6 ≥ 8.5e6, so they are kept.
        if (primary.Apoapsis + threshold < secondary.Periapsis) // our ap, their pe
            return false;
        if (secondary.Apoapsis + threshold < primary.Periapsis)
            return false;

        return true;
    }

    private UniverseTime? CalculateSphereIntersection(double3 startingPos, double3 velocity, double radius)
    {
        // Solve |startingPos + t*velocity| = radius
        // Using the half-b quadratic formula: at² + 2bt + c = 0
        // where a = velocity·velocity, b = startingPos·velocity, c = startingPos·startingPos - radius²

        double b = double3.Dot(startingPos, velocity);
        double a = double3.Dot(velocity, velocity);
        double c = double3.Dot(startingPos, startingPos);

        double discriminant = b * b - a * (c - radius * radius);

        // No real root means the line misses the sphere. Zero velocity has no crossing at all.
        if (discriminant < 0.0 || a == 0d)
            return null;

        // The smaller root is the entry time, an offset from startingPos rather than an absolute
        // time. It is negative when starting inside the sphere. Example: pos (10,0,0), vel
        // (-1,0,0), radius 5 gives b = -10, discriminant 25, t1 = 5.
        double t1 = (-b - Math.Sqrt(discriminant)) / a;
        return new UniverseTime(t1);
    }

    public static double CalculateSynodicPeriod(Orbit firstOrbit, Orbit secondOrbit)
    {
        // Both bound: |1 / (1/T2 - 1/T1)|. Example: 90 and 100 minute periods give 900 minutes.
        // Equal periods divide by zero and give infinity.
        if (firstOrbit.Eccentricity < 1d && secondOrbit.Eccentricity < 1d)
            return Math.Abs(1d / (1d / secondOrbit.Period - 1d / firstOrbit.Period));
        else if (firstOrbit.Eccentricity < 1d)
            return firstOrbit.Period;
        else if (secondOrbit.Eccentricity < 1d)
            return secondOrbit.Period;
        else
        {
            // Both unbound: twice the time on the first orbit to reach the second parent's SOI
            // radius.
            TrueAnomaly trueAnomaly = firstOrbit.GetTrueAnomaly(new Radius(secondOrbit.Parent.SphereOfInfluence));
            return 2.0 * firstOrbit.GetGameTimeFor(trueAnomaly).Seconds();
        }
    }

    public StateVectors GetStateVectorsAtTime(Orbit orbit, UniverseTime timeSincePe)
    {
        // timeSincePe is measured from periapsis, not from game time zero.
        var gameTime = orbit.TimeAtPeriapsis + timeSincePe;
        TrueAnomaly ta = orbit.GetTrueAnomaly(timeSincePe);
        double3 positionCci = orbit.GetPositionCci(ta);
        double3 velocityCci = orbit.GetVelocityCci(ta);
        return new StateVectors(gameTime, positionCci, velocityCci, ta);
    }

    public static double GetRelativeStateAt(Orbit firstOrbit, Orbit secondOrbit, UniverseTime gameTime, out StateVectors firstState, out StateVectors secondState, out StateVectors relativeState)
    {
        firstState = firstOrbit.GetStateVectorsAt(gameTime);
        secondState = secondOrbit.GetStateVectorsAt(gameTime);
        relativeState = new StateVectors(firstState, secondState);
        // The dot of relative velocity and relative position is half the rate of change of the
        // squared distance. Negative means closing, positive means separating, and zero marks a
        // closest or farthest point.
        return double3.Dot(relativeState.VelocityCci, relativeState.PositionCci);
    }

    // Identifies if this orbit hits its parent body. Bodies with a terrain
    // heightmap are searched against the terrain, others against the mean radius.
    public ImpactSearchResult SearchForParentCollision(UniverseTime startEpoch, out UniverseTime impactSearchFrontier, bool resolveCompletely = false, double clearanceMarginMeters = 0.0)
    {
        impactSearchFrontier = UniverseTime.EndOfTime;

        if (PrimaryBody is Celestial { HasTerrainHeightmap: true } terrainBody)
        {
            return this.TryFindTerrainImpact(startEpoch, terrainBody, out impactSearchFrontier, resolveCompletely, clearanceMarginMeters);
        }

        // Bodies without a heightmap use a sphere at mean radius plus margin. The frontier stays
        // EndOfTime, since this answer covers all time.
        double impactRadius = PrimaryBody.MeanRadius + clearanceMarginMeters;

        if (this.Orbit.Periapsis > impactRadius)
            return ImpactSearchResult.Clear;

        // The whole orbit lies at or below the impact radius. The patch is collapsed to zero
        // length at its start.
        if (this.Orbit.Apoapsis >= 0.0 && this.Orbit.Apoapsis <= impactRadius)
        {
            EndTime = StartTime;
            EndTrueAnomaly = StartTrueAnomaly;
            EndTransition = PatchTransition.Impact;
            return ImpactSearchResult.Impact;
        }

        var nextImpactTimeOfRadius = this.Orbit.GetNextTimeOfRadius(startEpoch, new Radius(impactRadius));
        if (nextImpactTimeOfRadius == null)
            return ImpactSearchResult.Clear;
        // A crossing found before startEpoch is not an impact for this search.
        if (nextImpactTimeOfRadius.Value.Item1 < startEpoch)
            return ImpactSearchResult.Clear;

        EndTime = nextImpactTimeOfRadius.Value.Item1;
        EndTrueAnomaly = nextImpactTimeOfRadius.Value.Item2;
        EndTransition = PatchTransition.Impact;
        return ImpactSearchResult.Impact;
    }

    private ImpactSearchResult TryFindTerrainImpact(
        UniverseTime startEpoch,
        Celestial body,
        out UniverseTime impactSearchFrontier,
        bool resolveCompletely,
        double clearanceMarginMeters)
    {
        // Resumes from this patch's stored frontier rather than from startEpoch alone.
        var result = MarchImpactSearch(
            this.Orbit, body, startEpoch, this.ImpactSearchFrontier,
            resolveCompletely, out impactSearchFrontier,
            out var impactTime, out var nextBandEntryTime,
            clearanceMarginMeters: clearanceMarginMeters);

        if (result == ImpactSearchResult.Impact)
        {
            EndTime = impactTime;
            EndTrueAnomaly = this.Orbit.GetTrueAnomaly(this.Orbit.GetTimeSincePeriapsisThisOrbit(impactTime));
            EndTransition = PatchTransition.Impact;
            // Invalidate after the transition so the frontier reads as
            // saturated while the transition still marks the point as
            // verified (the "nothing ahead" gate stays satisfied).
            ImpactSearchFrontier = UniverseTime.BeginningOfTime;
        }

        return result;
    }

    // Fixed-window impact (and terrain-band entry) march over an orbit,
    // sampling the live terrain radius. Stateless: callers may resume a
    // previously verified march through resumeFrontier, and resolveCompletely
    // marches a whole bound orbit in one call.
    public static ImpactSearchResult MarchImpactSearch(
        Orbit orbit,
        Celestial body,
        UniverseTime startEpoch,
        UniverseTime resumeFrontier,
        bool resolveCompletely,
        out UniverseTime impactSearchFrontier,
        out UniverseTime impactTime,
        out UniverseTime nextBandEntryTime,
        double rollingHorizonLimitSeconds = double.PositiveInfinity,
        double clearanceMarginMeters = 0.0,
        UniverseTime? knownBandEntryHint = null)
    {
        impactSearchFrontier = UniverseTime.EndOfTime;
        impactTime = UniverseTime.EndOfTime;
        nextBandEntryTime = UniverseTime.BeginningOfTime;

        // Band shell is the highest terrain plus 50 m padding plus the caller's margin. Periapsis
        // above it means the orbit never enters the band.
        double searchRadius = body.MaxTerrainRadius + TerrainBandPaddingMeters + clearanceMarginMeters;
        if (orbit.Periapsis > searchRadius) return ImpactSearchResult.Clear;

        UniverseTime marchEnd = UniverseTime.EndOfTime;
        bool hasSearchHorizon = false;
        bool boundedHyperbolicHorizon = false;
        if (orbit.IsBound())
        {
            // Bound orbits march one period. resolveCompletely starts at startEpoch. Otherwise the
            // window starts at the later of startEpoch and now and spans the shorter of the period
            // and the rolling limit.
            if (resolveCompletely)
            {
                marchEnd = startEpoch + orbit.Period;
            }
            else
            {
                UniverseTime elapsed = Universe.GetElapsedTime();
                marchEnd = UniverseTime.Max(startEpoch, elapsed) + Math.Min(orbit.Period, rollingHorizonLimitSeconds);
                // A window anchored at the current time, or shorter than a period, covers only
                // part of the orbit. The result is then reported as ClearUntilHorizon rather than
                // Clear.
                hasSearchHorizon = elapsed >= startEpoch;
                boundedHyperbolicHorizon = rollingHorizonLimitSeconds < orbit.Period;
            }
        }

        // Radius here is the closest the orbit even approaches the body, so
        // the speed derived from it is an upper bound over the relevant
        // (terrain-band) portion.
        double bodyClosestApproach = Math.Max(orbit.Periapsis, body.MeanRadius);
        // Vis-viva v² = mu(2/r - 1/a), taken at the lower of periapsis and mean radius. Unbound
        // orbits have a negative a, so -1/a adds energy. Example: mu 3.986e14, r = a = 6.471e6
        // gives v² ≈ 6.16e7, about 7849 m/s.
        double speedAtClosestApproach = orbit.Parent.Mu * (2.0 / bodyClosestApproach - 1.0 / orbit.SemiMajorAxis);
        // The floor of 1 keeps the square root real and the speed at least 1 m/s, so sampleStep
        // stays finite.
        double maxOrbitalSpeed = Math.Sqrt(Math.Max(speedAtClosestApproach, 1.0));
        double surfaceAngularVelocity = ((IParentBody)body).GetAngularVelocityCci().Length();

        double surfaceSpeedBound = maxOrbitalSpeed + surfaceAngularVelocity * searchRadius;
        // Step in seconds so that no surface point moves more than 100 m between samples. Example:
        // 7849 m/s orbital plus 465 m/s rotation gives 100 / 8314 ≈ 0.012 s. At 2048 samples that
        // covers about 24.6 s per non-complete call.
        double sampleStep = FlightPlanImpactArcStepMeters / surfaceSpeedBound;

        // The mean radius is passed as the ocean surface only for bodies with an ocean reference.
        // Otherwise 0 is passed.
        double oceanRadius = body.BodyTemplate.OceanReference != null ? body.MeanRadius : 0.0;
        double collisionToleranceMeters = TerrainBandPaddingMeters + clearanceMarginMeters;

        OrbitTrajectory trajectory = new OrbitTrajectory(orbit, body);
        UniverseTime searchStart = UniverseTime.Max(startEpoch, resumeFrontier);
        int sampleBudget = resolveCompletely ? int.MaxValue : FlightPlanMaxMarchSamples;

        // A known future band entry lets the march skip straight to it. If it lies past the
        // window, the search returns without sampling at all.
        if (knownBandEntryHint.HasValue && knownBandEntryHint.Value > searchStart)
        {
            nextBandEntryTime = knownBandEntryHint.Value;
            if (nextBandEntryTime >= marchEnd)
            {
                impactSearchFrontier = marchEnd;
                return (hasSearchHorizon || boundedHyperbolicHorizon)
                    ? ImpactSearchResult.ClearUntilHorizon
                    : ImpactSearchResult.Clear;
            }

            searchStart = nextBandEntryTime;
        }

        // Each iteration advances at least sampleStep, so this terminates.
        while (searchStart < marchEnd)
        {
            // Locate the orbit shell first, then subdivide that arc. The
            // marcher guarantees that no skipped point on the trajectory lies
            // above searchRadius; samples within the subdivided arc detect
            // terrain intersections inside (0, searchRadius].
            if (orbit.GetRadiusAt(searchStart) > searchRadius)
            {
                var nextShellTime = orbit.GetNextTimeOfRadius(searchStart, new Radius(searchRadius));
                // The orbit never comes back down to the shell after searchStart, so nothing
                // further can hit.
                if (nextShellTime == null)
                    return ImpactSearchResult.Clear;

                nextBandEntryTime = nextShellTime.Value.Item1;
                if (nextBandEntryTime >= marchEnd)
                {
                    // The next band entry falls past the march window. The loop ends with the
                    // frontier at marchEnd and nextBandEntryTime holding that entry.
                    break;
                }

                searchStart = nextBandEntryTime;
            }

            // Inside the band there is no pending entry, so the out value goes back to
            // BeginningOfTime. Only a break at the shell leaves a real entry time in it.
            nextBandEntryTime = UniverseTime.BeginningOfTime;
            UniverseTime subWindowEnd = marchEnd;

            // The trajectory cannot intersect the shell again before this
            // time, which is exactly what makes the marcher's radius bound
            // absolute.
            var exitTime = orbit.GetNextTimeOfRadius(searchStart, new Radius(searchRadius));
            if (exitTime != null && exitTime.Value.Item1 < subWindowEnd)
                subWindowEnd = exitTime.Value.Item1;

            // The per-call sample budget caps the window length. An unbound orbit leaves marchEnd
            // at EndOfTime, so only this cap and the shell exits bound the work.
            double maxSubWindowSeconds = sampleBudget * sampleStep;
            if ((subWindowEnd - searchStart).Seconds() > maxSubWindowSeconds)
                subWindowEnd = searchStart + maxSubWindowSeconds;

            // Guarantee forward progress even when the shell is tangent.
            if (subWindowEnd <= searchStart) subWindowEnd = searchStart + sampleStep;

            if (TerrainImpactFinder.TryFind(
                    body, trajectory, searchStart, subWindowEnd, sampleStep,
                    out impactTime, out _,
                    oceanRadius, collisionToleranceMeters))
            {
                return ImpactSearchResult.Impact;
            }

            // The budget is charged with the samples the window needed, rounded up. Running out
            // stores the window end as the frontier, so a later call can resume there through
            // resumeFrontier.
            sampleBudget -= (int)Math.Ceiling((subWindowEnd - searchStart).Seconds() / sampleStep);
            if (sampleBudget <= 0)
            {
                impactSearchFrontier = subWindowEnd;
                return ImpactSearchResult.Unresolved;
            }

            // Start clear of the window: its endpoint was just checked.
            searchStart = subWindowEnd + sampleStep;
        }

        impactSearchFrontier = marchEnd;
        return (hasSearchHorizon || boundedHyperbolicHorizon)
            ? ImpactSearchResult.ClearUntilHorizon
            : ImpactSearchResult.Clear;
    }

    // True once the impact search has verified this trajectory point.
    public bool HasImpactSearchReached(TrueAnomaly trueAnomaly)
    {
        // A resolved search covers every point of the patch.
        if (this.ImpactSearchResolved) return true;

        // A true anomaly that cannot be timed from StartTime counts as not reached.
        UniverseTime? timeOfTrueAnomaly = this.Orbit.TimeOfTrueAnomaly(trueAnomaly, this.StartTime);
        UniverseTime cursor = this.ImpactSearchFrontier;
        return timeOfTrueAnomaly.HasValue && timeOfTrueAnomaly.Value <= cursor;
    }

    // Shared predicate for encounter candidacy. Bodies equal to encounterFilter
    // skip the apsis and plane based rejection.
    public static bool IsEncounterCandidate(IOrbiter sibling, Orbit orbit, KeyHash idHash, double maxReachableRadius, IOrbiter encounterFilter = null)
    {
        // Vehicles are never valid encounter bodies.
        if (sibling is Vehicle) return false;

        // The cheap identity and NaN checks come before the plane test, which needs node radii.
        if (sibling.Hash.Equals(idHash)) return false;
        if (sibling.Orbit.Equals(orbit)) return false;
        if (double.IsNaN(sibling.SphereOfInfluence)) return false;

        double expandedSoi = sibling.SphereOfInfluence * SOI_RANGE_BUFFER;
        // This reach test applies even to the filtered body, because a sibling whose SOI is beyond
        // reach can never be met.
        if (sibling.Orbit.Periapsis > maxReachableRadius + expandedSoi) return false;
        // encounterFilter keeps a specific body through the apsis and plane rejections.
        if (sibling != encounterFilter)
        {
            // The sibling's SOI never comes down to this orbit's periapsis.
            if (sibling.Orbit.Apoapsis + expandedSoi < orbit.Periapsis) return false;
            if (!OrbitsCanApproach(orbit, sibling.Orbit, sibling.SphereOfInfluence)) return false;
        }
        return true;
    }

    // Rejects inclined bound orbits whose radii at both nodes differ by more than a margin of the sibling's SOI.
    private static bool OrbitsCanApproach(Orbit orbit, Orbit siblingOrbit, double siblingSoi)
    {
        // Margin is four SOIs. Example: an SOI of 6.6e7 m allows a 2.64e8 m radius gap at the
        // nodes.
        double missMargin = siblingSoi * ENCOUNTER_MOID_SOI_MARGIN;
        if (orbit.IsUnbound() || siblingOrbit.IsUnbound()) return true;

        double3 nodeAxis = double3.Cross(siblingOrbit.GetOrbitNormalCci(), orbit.GetOrbitNormalCci());
        double nodeAxisLength = nodeAxis.Length();
        double largestPeriapsis = Math.Max(orbit.Periapsis, siblingOrbit.Periapsis);

        // Nearly coplanar orbits can meet anywhere along their paths.
        if (!(nodeAxisLength * largestPeriapsis > missMargin)) return true;

        double3 ascendingNode = nodeAxis / nodeAxisLength;
        // Inclined orbits can only meet near the line of nodes, so the radii of both orbits are
        // compared at each node.
        double ascendingGap = Math.Abs(orbit.GetRadiusAt(orbit.GetTrueAnomaly(ascendingNode)) - siblingOrbit.GetRadiusAt(siblingOrbit.GetTrueAnomaly(ascendingNode)));
        double3 descendingNode = -ascendingNode;
        double descendingGap = Math.Abs(orbit.GetRadiusAt(orbit.GetTrueAnomaly(descendingNode)) - siblingOrbit.GetRadiusAt(siblingOrbit.GetTrueAnomaly(descendingNode)));
        return Math.Min(ascendingGap, descendingGap) <= missMargin;
    }

    /// <summary>
    /// Upper bound on the largest radius this patch can occupy.
    /// Closed orbits use the apoapsis. Unbound orbits use the parent's sphere of influence,
    /// or, where that is infinite, the radius reached thirty years after the start time.
    /// </summary>
    public static double ComputeMaxReachableRadius(Orbit orbit, UniverseTime startTime)
    {
        double maxRadius = orbit.Apoapsis;

        if (orbit.IsUnbound())
        {
            double parentSoi = orbit.Parent.SphereOfInfluence;
            if (double.IsFinite(parentSoi))
            {
                maxRadius = parentSoi;
            }
            else
            {
                double asymptoticVelocity = orbit.GetAsymptoticVelocity();
                if (asymptoticVelocity > 0.0)
                {
                    // 9.4608e8 seconds. A non-positive asymptotic speed keeps the apoapsis value
                    // instead.
                    const double thirtyYears = 365.0 * 24.0 * 3600.0 * 30.0;
                    maxRadius = orbit.GetRadiusAt(startTime + new UniverseTime(thirtyYears));
                }
            }
        }
        return maxRadius;
    }

    /// <summary>
    /// Scans the sibling bodies that this patch could plausibly encounter for a genuine SOI encounter.
    /// Returns true on the first hit; otherwise outputs the soonest epoch before which the answer
    /// could change, which the caller uses to skip revisiting until then.
    /// </summary>
    public bool ScanForEncounters(
        KeyHash idHash,
        out UniverseTime encountersVerifiedUntil)
    {
        // Stays EndOfTime unless some sibling's answer can change, and then holds the soonest such
        // time.
        encountersVerifiedUntil = UniverseTime.EndOfTime;
        double maxReachableRadius = ComputeMaxReachableRadius(this.Orbit, this.StartTime);

        foreach (IOrbiter sibling in PrimaryBody.Children)
        {
            if (!IsEncounterCandidate(sibling, this.Orbit, idHash, maxReachableRadius)) continue;

            // The first sibling with an encounter ends the scan. Later siblings are not checked.
            if (TryFindEncounter(sibling, out var expiryGameTime, out _, out _, maxReachableRadius))
                return true;

            if (!expiryGameTime.IsEndOfTime())
                encountersVerifiedUntil = UniverseTime.Min(encountersVerifiedUntil, expiryGameTime);
        }

        return false;
    }

    // Draws all the info for the patch within the ImGui, not used for regular function
    public void DrawPatchInfo()
    {
        Span<char> sp = stackalloc char[128];

        ImGuiHelper.BeginColumns(2, [0.9f]);
        ImGuiHelper.DrawCheckbox("Hide Orbit", ref HidePatch, false);
        ImGuiHelper.DrawCheckbox("Draw Degrees", ref DisplayOrbitDegrees, false);
        ImGuiHelper.DrawCheckbox("Draw Relative", ref DisplayRelativeOrbitLine, false);
        ImGuiHelper.EndColumns();

        ImGuiHelper.DrawTextWidget("StartTime", TimeSpanReference.ToNearest(StartTime, sp));
        ImGuiHelper.DrawTextWidget("EndTime", EndTime.IsEndOfTime() ? "Never".AsSpan() : TimeSpanReference.ToNearest(EndTime, sp));
        ImGuiHelper.DrawTextWidget("StartTrueAnomaly", RadianReference.FromRadians(StartTrueAnomaly.Value()).ToStringDegrees());
        ImGuiHelper.DrawTextWidget("StartMeanAnomaly", RadianReference.FromRadians(this.Orbit.GetMeanAnomaly(StartTrueAnomaly).Value()).ToStringDegrees());
        ImGuiHelper.DrawTextWidget("Start Transition", StartTransition.ToString());
        ImGuiHelper.DrawTextWidget("End Transition", EndTransition.ToString());
        if (EndTransition != PatchTransition.Final)
        {
            UniverseTime timeSincePeriapsisThisOrbit = this.Orbit.GetTimeSincePeriapsisThisOrbit(EndTime);
            TrueAnomaly eTa = this.Orbit.GetTrueAnomaly(timeSincePeriapsisThisOrbit); ;
            ImGuiHelper.DrawTextWidget("EndTrueAnomaly", RadianReference.FromRadians(eTa.Value()).ToStringDegrees());
            ImGuiHelper.DrawTextWidget("EndMeanAnomaly", RadianReference.FromRadians(this.Orbit.GetMeanAnomaly(eTa).Value()).ToStringDegrees());
        }
        ImGuiHelper.DrawTextWidget("PrimaryBody", PrimaryBody.Id);

        // The text after ### is the ImGui ID, so headers for different primary bodies do not
        // collide.
        if (ImGui.CollapsingHeader($"Patch Orbit###{PrimaryBody.Id}"))
        {
            ImGuiHelper.DrawTextWidget("SemiMajorAxis", DistanceReference.ToNearest(this.Orbit.SemiMajorAxis, sp));
            ImGuiHelper.DrawTextWidget("SemiMinorAxis", DistanceReference.ToNearest(this.Orbit.SemiMinorAxis, sp));
            ImGuiHelper.DrawTextWidget("Period", TimeSpanReference.ToNearest(this.Orbit.Period, sp));
            ImGuiHelper.DrawTextWidget("Inclination", RadianReference.FromRadians(this.Orbit.Inclination).ToStringDegrees());
            ImGuiHelper.DrawTextWidget("Eccentricity", DoubleReference.FromValue(this.Orbit.Eccentricity).ToStringValue());
            ImGuiHelper.DrawTextWidget("LongitudeOfAscendingNode", RadianReference.FromRadians(this.Orbit.LongitudeOfAscendingNode).ToStringDegrees());
            ImGuiHelper.DrawTextWidget("ArgumentOfPeriapsis", RadianReference.FromRadians(this.Orbit.ArgumentOfPeriapsis).ToStringDegrees());
            ImGuiHelper.DrawTextWidget("Periapsis", DistanceReference.ToNearest(this.Orbit.Periapsis, sp));
            ImGuiHelper.DrawTextWidget("Apoapsis", DistanceReference.ToNearest(this.Orbit.Apoapsis, sp));
        }

        if (EncounterBody != null)
        {
            if (ImGui.CollapsingHeader("Encounter", ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.Leaf))
            {
                ImGuiHelper.DrawTextWidget("Time SOI Encountered", TimeSpanReference.ToNearest(GameTimeSoiEncountered, sp));
                ImGuiHelper.DrawTextWidget("Encountered Body", EncounterBody != null ? EncounterBody.Id : "None");
                ImGuiHelper.DrawTextWidget("Encounter Distance", DistanceReference.ToNearest(ClosestDistance, sp));
                ImGuiHelper.DrawTextWidget("Time To Encounter", TimeSpanReference.ToNearest(ClosestEncounterTime, sp));
                foreach (Encounter encounter in Encounters)
                {
                    encounter.DrawEncounterInfo();
                }
            }
        }
        else
        {
            if (HasCloseApproach)
            {
                if (ImGui.CollapsingHeader("Closest Approaches", ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.Leaf))
                {
                    ImGuiHelper.DrawTextWidget("Closest Approach Distance", DistanceReference.ToNearest(ClosestApproachDistance, sp));
                    ImGuiHelper.DrawTextWidget("Closest Approach Body", ClosestApproachBody != null ? ClosestApproachBody.Id : "None");
                    ImGuiHelper.DrawTextWidget("Time To Closest Approach", TimeSpanReference.ToNearest(ClosestApproachTime, sp));
                    foreach (Encounter approach in ClosestApproaches)
                    {
                        approach.DrawEncounterInfo();
                    }
                }
            }
        }
    }

    static void PrunePastEncounters(Span<Encounter> encounters, ref int count)
    {
        UniverseTime currentTime = Universe.GetElapsedTime();
        int writeIndex = 0;

        for (int readIndex = 0; readIndex < count; readIndex++)
            if (encounters[readIndex].GameTime >= currentTime)
                encounters[writeIndex++] = encounters[readIndex];

        count = writeIndex;
    }

    void PopulateClosestApproachesTo(Span<Encounter> encounters, ref int count, IOrbiter target)
    {
        if (ClosestApproachesTo(target) > 0)
        {
            var closestApproach = TryFindClosestApproach(target);
            double lookBackThreshold = closestApproach?.ClosestDistance ?? double.MaxValue;
            // Keeps approaches within 1.5× the best one. Example: best 1000 km keeps those under
            // 1500 km.
            lookBackThreshold *= 1.5;
            foreach (var encounter in _closestApproaches)
            {
                // The span must have room for every match. Writing past its length throws.
                if (encounter.Body.Hash == target.Hash && encounter.ClosestDistance < lookBackThreshold)
                    encounters[count++] = encounter;
            }
        }
    }

    static float2 GetTopLeft(float2 viewportPos, float2 closestPosScreen, float width, int rows, int offset)
    {
        float height = ImGui.GetTextLineHeight() * rows + offset;
        // Centers the label horizontally on the point and lifts it by its row height plus offset.
        return viewportPos + closestPosScreen - new float2(width / 2.0f, height);
    }

    static void DrawText(ImDrawListPtr drawList, scoped ref float2 cursor, ImString text, byte4 color)
    {
        float initialColumn = cursor.X;
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text, color);
        // The cursor returns to its starting column one line lower.
        cursor = new float2(initialColumn, cursor.Y + ImGui.GetTextLineHeight());
    }

    static void DrawText(ImDrawListPtr drawList, scoped ref float2 cursor, ImString text, ImString text2, byte4 color)
    {
        float initialColumn = cursor.X;
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text, color);
        // Pieces are separated by the width of one space.
        cursor += new float2(ImGui.CalcTextSize(text).X + ImGui.CalcTextSize(" ").X, 0);
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text2, color);
        cursor = new float2(initialColumn, cursor.Y + ImGui.GetTextLineHeight());
    }

    static void DrawText(ImDrawListPtr drawList, scoped ref float2 cursor, ImString text, ImString text2, ImString text3, byte4 color)
    {
        float initialColumn = cursor.X;
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text, color);
        cursor += new float2(ImGui.CalcTextSize(text).X + ImGui.CalcTextSize(" ").X, 0);
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text2, color);
        cursor += new float2(ImGui.CalcTextSize(text2).X + ImGui.CalcTextSize(" ").X, 0);
        ImGuiHelper.DrawTextOnScreen(drawList, cursor, text3, color);
        cursor = new float2(initialColumn, cursor.Y + ImGui.GetTextLineHeight());
    }

    static void DrawCountdownRow(ImDrawListPtr drawList, scoped ref float2 cursor, UniverseTime moment, byte4 color)
    {
        Span<char> dateString = stackalloc char[128];
        Span<char> breakdownBuffer = stackalloc char[128];

        Core.SpanBuilder date = new Core.SpanBuilder(dateString);
        date.Append("T-".AsSpan());

        date.Append(TimeSpanReference.ToBreakdown(moment - Universe.GetElapsedTime(), breakdownBuffer));
        DrawText(drawList, ref cursor, date, color);
    }

    static void DrawApproachCaret(ImDrawListPtr drawList, Viewport viewport, float2 viewportPos, float2 tipScreen, byte4 color, bool below)
    {
        float2 tip = viewportPos + tipScreen;
        float halfBaseWidth = 7.5f;
        float height = 15.0f;
        // Below places the base 15 px under the tip, so the caret points up. Otherwise it points
        // down.
        float direction = below ? 1.0f : -1.0f;
        float caretDepth = height * direction;
        float2 baseLeft = tip + new float2(-halfBaseWidth, caretDepth);
        float2 baseRight = tip + new float2(halfBaseWidth, caretDepth);

        drawList.AddTriangleFilled(in baseLeft, in baseRight, in tip, color);
    }

    // Position of the given orbiter at gameTime in ecliptic coordinates, read
    // from the orbiter's analytic orbit.
    private static double3 GetDrawnPositionEclAt(IOrbiter body, UniverseTime gameTime)
    {
        // Position in the orbit frame at that time, then parent CCE, then ecliptic through the
        // parent.
        double3 positionCci = Double3Ex.Transform(
            body.Orbit.GetPositionOrb(body.Orbit.GetTimeSincePeriapsisThisOrbit(gameTime)),
            body.Orbit.GetOrb2ParentCce());
        return body.Parent.GetPositionEclFromCce(positionCci);
    }

    // Draws a translucent glass sphere the size of the body's SOI at the given
    // position, tinted with the body's SOI color. `index` is the nesting slot,
    // so each deeper ghost renders dimmer.
    private static void DrawGhostSoi(IOrbiter body, UniverseTime gameTime, double3 bodyPosEcl, Viewport viewport, Camera camera, int index)
    {
        IParentBody parent = body as IParentBody;
        // Only parent bodies with a finite, positive SOI get a ghost.
        if (parent is not { SphereOfInfluence: var soiRadius } || !double.IsFinite(soiRadius) || soiRadius <= 0.0)
            return;
        if (!Astronomical.ShouldDrawUiOrLines(body, viewport))
            return;

        GenericGizmo sphere = GenericGizmo.Static.GetSingleUse(ModLibrary.Get<MeshReference>("Sphere"), GenericGizmo.Static.GlassBallGizmoRenderData);
        sphere.PassIndex = 1;
        var data = sphere.GetSegmentDataByViewport(viewport);
        data[0].Active = true;
        data[0].Body2Cce = parent.GetCcf2Cce(gameTime);
        data[0].PositionEgo = camera.EclToEgo(bodyPosEcl);
        data[0].Scale = double3.One * soiRadius;
        // Alpha is 0.75 × 0.66^(index+1). Example: index 0 gives 0.495, index 1 gives 0.327.
        double wantAlpha = 0.75 * Math.Pow(PATCH_DARKENING, index + 1);
        // Byte colour channels scaled into 0..1.
        data[0].Color = new double4(parent.SoiColor.X / 255.0, parent.SoiColor.Y / 255.0, parent.SoiColor.Z / 255.0, wantAlpha);
    }

    public bool Equals(PatchedConic other)
    {
        if (other == null) return false;

        // Compares times, transitions and anomalies only. double.Equals treats NaN as equal to
        // NaN, so two open-ended patches can match.
        return StartTime.Seconds().Equals(other.StartTime.Seconds()) && EndTime.Seconds().Equals(other.EndTime.Seconds()) && StartTransition == other.StartTransition && EndTransition == other.EndTransition && StartTrueAnomaly.Value().Equals(other.StartTrueAnomaly.Value()) && EndTrueAnomaly.Value().Equals(other.EndTrueAnomaly.Value());
    }

    private static void DrawCrossMarker(float2 screenPos, byte4 crossColor, ref MarkerDrawContext context) => ImGuiHelper.DrawOutlinedCross(context.drawList, context.viewportPos + screenPos, crossColor, 5f, 2f, 1f);

    private static void DrawSoiCrossingMarker(float2 posScreen, bool isEntry, byte4 circleColor, ref MarkerDrawContext context)
    {
        float2 center = context.viewportPos + posScreen;
        if (isEntry)
            context.drawList.AddCircleFilled(ref center, 3.75f, circleColor, 0);
        else
            context.drawList.AddCircle(ref center, 3.75f, circleColor, 0, 1f);
    }

    public struct ClosestApproachSolver
    {
        // The orbit of the secondary body, that the primary encounters
        public readonly Orbit FirstOrbit;

        // The body being encountered, the orbit of this encounter
        public readonly Orbit SecondOrbit;

        public StateVectors FirstOrbitState;
        public StateVectors SecondOrbitState;
        // The direction between the states of the orbits
        public StateVectors RelativeState;

        public ClosestApproachSolver(Orbit firstOrbit, Orbit secondOrbit, UniverseTime absoluteMaxDeltaTime)
        {
            FirstOrbit = firstOrbit;
            SecondOrbit = secondOrbit;
            AbsoluteMaxDeltaTime = absoluteMaxDeltaTime;

            // State and derivative traces are initialized to 0
            this.FirstOrbitState = new StateVectors();
            this.SecondOrbitState = new StateVectors();
            this.RelativeState = new StateVectors();

            this.FirstDerivative = this.SecondDerivative = this.ThirdDerivative = 0.0;

            this.MaxDeltaTime = UniverseTime.Zero;
        }

        // Rate of change of the distance. In case of Newton Raphsons and the like the zero becomes the minimum
        public double FirstDerivative;
        public double SecondDerivative;
        public double ThirdDerivative;

        /// <summary>
        /// This is the absolute maximum amount of searchable time between the start time and end time of the patch.
        /// </summary>
        public UniverseTime AbsoluteMaxDeltaTime;
        public UniverseTime MaxDeltaTime;

        /// <summary>
        /// Determine if the target is ahead of the ship's position. 
        /// </summary>
        public bool TargetAhead => double3.Dot(RelativeState.PositionCci, FirstOrbitState.VelocityCci) < 0.0;

        /// <summary>
        /// Halley's method step toward a root of FirstDerivative: dt = -2·f·f' / (2·f'² - f·f''),
        /// where f, f' and f'' are the first, second and third derivatives. Near a minimum this
        /// converges faster than a plain Newton step.
        /// </summary>
        public UniverseTime CalculateDeltaTime => new(-2.0 * FirstDerivative * SecondDerivative / (2.0 * SecondDerivative * SecondDerivative - FirstDerivative * ThirdDerivative));

        /// <summary>
        /// Clamps a step to [-MaxDeltaTime, MaxDeltaTime]. MaxDeltaTime starts at zero, so every
        /// step clamps to zero until a caller sets it.
        /// </summary>
        public UniverseTime ReasonableTime(UniverseTime time) => UniverseTime.Min(MaxDeltaTime, UniverseTime.Max(MaxDeltaTime.NegativeValue, time));
    }

    [StructLayout(LayoutKind.Auto)]
    private struct MarkerDrawContext
    {
        public ImDrawListPtr drawList;
        public float2 viewportPos;
    }
}

public struct TargetData
{
    // The body this data is relative to.
    public IOrbiter Target;

    // Angle between the two orbital planes, in degrees.
    public double RelativeInclination;
    public TrueAnomaly AnTrueAnomaly; // True anomaly of the ascending node on this orbit
    public TrueAnomaly AnTargetTrueAnomaly; // True anomaly of the ascending node on the target's orbit

    /// <summary>
    /// Unit direction of the line of nodes, or zero for coplanar orbits.
    /// </summary>
    public double3 RelativeLongitudeOfAscendingNode;// Line of nodes direction

    public TrueAnomaly DnTrueAnomaly; // True anomaly of the descending node on this orbit
    public TrueAnomaly DnTargetTrueAnomaly; // True anomaly of the descending node on the target's orbit
}
