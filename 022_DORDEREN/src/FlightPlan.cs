/*
 * Keeps a vehicle's predicted trajectory as a time-ordered list of patched-conic segments.
 * SetFirstOrbit seeds it, and CalculatePatch extends it: all at once in ComputeCompleteTrajectory,
 * one step in ComputeUpToNextPatch, or after a manoeuvre in ProcessBurn. Each step reports expiry
 * times, which are folded into three horizons: membership events, fixed-path events and impact
 * clearance. Their minimum, ExpiryGameTime, bounds how long the computed plan stays valid.
 * IsComplete and ImpactSearchUnresolved gate further computation until SetFirstOrbit resets the
 * state. The remaining members look up patches and encounters, compute sphere-of-influence
 * escapes, and draw orbit lines, markers and an ImGui breakdown of the patches.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Used as the initial capacity of Patches, the default patchLimit of
        /// ComputeCompleteTrajectory and the index cap of the ProcessBurn loop.
        /// </summary>
        public const int MAX_TOTAL_PATCHES = 100;
        /// <summary>
        /// Outcome of one CalculatePatch step. Only MorePatchesAhead keeps the compute loops
        /// running.
        /// </summary>
        public enum PatchCalcResult
        {
            FinalPatch,
            MorePatchesAhead,
            /// <summary>Impact prediction for the last patch is unresolved; the computation continues later.</summary>
            ImpactSearchUnresolved,
        }
        public enum EarliestEvent
        {
            /// <summary>
            /// None is the zero value, so a default-initialised field of this type reads as no
            /// event.
            /// </summary>
            None = 0,
            Impact = 1,
            Encounter = 2,
            Escape = 3,
        }
        /// <summary>
        /// Once true, both compute methods return at once; only SetFirstOrbit clears it again.
        /// </summary>
        public bool IsComplete { get; private set; } = false;
        /// <summary>
        /// Ordered by time, with index 0 as the earliest segment. CalculatePatch receives this list
        /// by ref and can append the next segment to it.
        /// </summary>
        public List<PatchedConic> Patches = new(MAX_TOTAL_PATCHES);
        /// <summary>
        /// Set when the last compute step left an impact search open; it keeps IsComplete false so
        /// computation can resume later.
        /// </summary>
        public bool ImpactSearchUnresolved { get; private set; } = false;
        /// <summary>
        /// Reset by SetFirstOrbit and copied by the copy constructor.
        /// </summary>
        public bool HasCachedPoints = false;

        /// <summary>The flight plan is verified to contain no membership event at or before this time.</summary>
        public UniverseTime EventsVerifiedUntil { get; private set; } = UniverseTime.EndOfTime;
        /// <summary>
        /// Horizon for events on segments that are not the plan's final one, and for target-node
        /// data. It starts at EndOfTime and is only ever lowered, except by the reset in
        /// SetFirstOrbit.
        /// </summary>
        public UniverseTime FixedEventsVerifiedUntil { get; private set; } = UniverseTime.EndOfTime;
        /// <summary>
        /// Running minimum of every clearUntil reported by CalculatePatch; only SetFirstOrbit
        /// raises it back to EndOfTime.
        /// </summary>
        private UniverseTime _impactClearExpiry = UniverseTime.EndOfTime;

        /// <summary>The flight plan is verified to contain no impact event at or before this time.
        /// EndOfTime when there are no patches.</summary>
        public UniverseTime ImpactVerifiedUntil
        {
            get
            {
                if (Patches.Count <= 0) return UniverseTime.EndOfTime;
                // Combines the last patch's own verified horizon with the clearance gathered over
                // all compute steps, whichever comes first.
                return UniverseTime.Min(Patches[^1].ImpactVerifiedUntil, _impactClearExpiry);
            }
        }
        /// <summary>
        /// Earliest of the three horizons. For example, with events verified to 500 s, fixed events
        /// to EndOfTime and impact to 300 s, the plan expires at 300 s.
        /// </summary>
        public UniverseTime ExpiryGameTime => UniverseTime.Min(UniverseTime.Min(EventsVerifiedUntil, FixedEventsVerifiedUntil), ImpactVerifiedUntil);
        /// <summary>
        /// Passed unchanged into every CalculatePatch call made by this plan.
        /// </summary>
        public double ImpactClearanceMargin;

        /// <summary>
        /// Never null. With no patches, it builds a throwaway patch from the vehicle's live orbit,
        /// starting at the current elapsed time; that patch is not added to Patches.
        /// </summary>
        public PatchedConic FirstPatch
        {
            get
            {
                if (Patches.Count > 0)
                {
                    return Patches[0];
                }
                else
                {
                    // The vehicle is looked up by this plan's IdHash in the current system. If
                    // there is no system or no such vehicle, the exception below is thrown.
                    Vehicle? vehicle = Universe.CurrentSystem?.All.Get<Vehicle>(IdHash);
                    if (vehicle != null)
                    {
                        return new(Universe.GetElapsedTime(), UniverseTime.EndOfTime, PatchTransition.Initial, PatchTransition.Final, vehicle.Orbit, IdHash);
                    }
                    else
                        throw new NullReferenceException("Vehicle is null for flight plan first patch, and no patches in the flight plan.");
                }
            }
        }
        /// <summary>
        /// Stamped onto every patch this plan creates and used in the ImGui header IDs.
        /// </summary>
        public KeyHash IdHash { get; private set; } = KeyHash.Zero;
        /// <summary>
        /// All presets start as magenta. They are static, so they are shared by every flight plan.
        /// </summary>
        public static Color.Preset InactiveColor = new(Color.Magenta);
        public static Color.Preset FirstPatchColor = new(Color.Magenta);
        public static Color.Preset LaterPatchColor = new(Color.Magenta);
        public static Color.Preset DangerColor = new(Color.Magenta);
        public static Color.Preset PendingColor = new(Color.Magenta);
        public bool HoveredMarker;
        /// <summary>
        /// Darkening factor applied to each escape patch's colour, except when the escape follows
        /// the initial patch.
        /// </summary>
        private const float PATCH_DARKENING = 0.66f;
        /// <summary>
        /// Amount by which TintDanger pulls an orbit colour toward DangerColor.
        /// </summary>
        private const float BURN_DANGER_TINT = 0.25f;
        /// <summary>
        /// Leaves Patches empty; the public constructors and CreateUninitialized all build on this
        /// one.
        /// </summary>
        private FlightPlan(KeyHash idHash)
        {
            IdHash = idHash;
            IsComplete = false;
        }
        public FlightPlan(Orbit orbit, KeyHash idHash) : this(idHash)
        {
            SetFirstOrbit(orbit);
        }
        /// <summary>
        /// Copies every flag and horizon. Each patch is rebuilt through the PatchedConic copy
        /// constructor, so the two plans never share the same list.
        /// </summary>
        public FlightPlan(FlightPlan flightplan) : this(flightplan.IdHash)
        {
            IsComplete = flightplan.IsComplete;
            ImpactSearchUnresolved = flightplan.ImpactSearchUnresolved;
            HasCachedPoints = flightplan.HasCachedPoints;
            EventsVerifiedUntil = flightplan.EventsVerifiedUntil;
            FixedEventsVerifiedUntil = flightplan.FixedEventsVerifiedUntil;
            _impactClearExpiry = flightplan._impactClearExpiry;
            ImpactClearanceMargin = flightplan.ImpactClearanceMargin;
            foreach (var patch in flightplan.Patches)
                Patches.Add(new PatchedConic(patch));
        }
        /// <summary>
        /// Yields a plan with no patches. The compute methods then log an error or return, and
        /// FirstPatch falls back to the live vehicle.
        /// </summary>
        public static FlightPlan CreateUninitialized(KeyHash idHash)
        {
            return new FlightPlan(idHash);
        }

        /// <summary>
        /// Fully resets the plan: all horizons return to EndOfTime, the flags are cleared, and
        /// Patches is replaced by a single open-ended patch starting at the orbit's state time.
        /// </summary>
        public void SetFirstOrbit(Orbit orbit)
        {
            UniverseTime startTime = orbit.StateVectors.StateTime;
            UniverseTime endTime = UniverseTime.EndOfTime;
            EventsVerifiedUntil = UniverseTime.EndOfTime;
            FixedEventsVerifiedUntil = UniverseTime.EndOfTime;
            _impactClearExpiry = UniverseTime.EndOfTime;
            // This recolours the orbit object passed in, not a copy of it.
            orbit.OrbitLineColor = FirstPatchColor;
            PatchedConic firstPatch = new(startTime, endTime, PatchTransition.Initial, PatchTransition.Final, orbit, IdHash);
            IsComplete = false;
            ImpactSearchUnresolved = false;
            HasCachedPoints = false;
            Patches.Clear();
            Patches.Add(firstPatch);
        }

        /// <summary>
        /// Moves the frontier the impact search is verified to reach. Monotone.
        /// </summary>
        public void AdvanceImpactSearchFrontier(UniverseTime frontier)
        {
            // With no patches there is no frontier to move.
            if (Patches.Count <= 0) return;
            PatchedConic last = Patches[^1];
            // The frontier only moves forward, and only while the last patch's impact search is
            // still unresolved.
            if (!last.ImpactSearchResolved && frontier > last.ImpactSearchFrontier)
                last.ImpactSearchFrontier = frontier;
        }

        /// <summary>
        /// Pushes the membership-event clear-until forward (monotone).
        /// </summary>
        public void AdvanceEventVerification(UniverseTime verifiedUntil)
        {
            // This is the only path that raises EventsVerifiedUntil. FoldEventExpiry only lowers
            // it.
            if (verifiedUntil > EventsVerifiedUntil)
                EventsVerifiedUntil = verifiedUntil;
        }

        /// <summary>
        /// Calculates all the patches
        /// </summary>
        /// <param name="patchLimit">total max number of patches</param>
        public void ComputeCompleteTrajectory(out bool errorsEncountered, int patchLimit = MAX_TOTAL_PATCHES, int polynomialOrderN = 16, IOrbiter? encounterFilter = null, bool resolveImpactsCompletely = false)
        {
            errorsEncountered = false;
            // With an empty list there is no start time to compute from, so the error flag is set
            // and nothing changes.
            if (Patches.Count <= 0) // We really should have at least one patch!
            {
                Log.Error("Attempted to compute a trajectory with no patches");
                errorsEncountered = true;
                return;
            }

            if (IsComplete) return;

            // Resumes from the last existing patch rather than recomputing the earlier ones.
            int patchIndex = Patches.Count - 1;
            PatchCalcResult patchResult = PatchCalcResult.MorePatchesAhead;
            UniverseTime computeFromTime = Patches[patchIndex].StartTime;
            do
            {
                // Every patch after the first is computed from where its predecessor ends, not
                // from its own StartTime.
                if (patchIndex > 0)
                    computeFromTime = Patches[patchIndex - 1].EndTime;

                // The next iteration reads Patches[patchIndex]. A MorePatchesAhead result must
                // therefore leave a patch at that index, appended by CalculatePatch through the
                // ref list.
                PatchedConic computedPatch = Patches[patchIndex];
                patchResult = CalculatePatch(ref Patches, computedPatch, computeFromTime, this.IdHash, out UniverseTime expiryGameTime, out UniverseTime clearUntil, out errorsEncountered, null, false, polynomialOrderN, encounterFilter, resolveImpactsCompletely, ImpactClearanceMargin);
                FoldEventExpiry(expiryGameTime, Patches[patchIndex], patchResult);
                _impactClearExpiry = UniverseTime.Min(_impactClearExpiry, clearUntil);
                patchIndex++;
            } while (patchResult == PatchCalcResult.MorePatchesAhead && !errorsEncountered && patchIndex < patchLimit);
            // Errors or hitting patchLimit still mark the plan complete. Only a clean unresolved
            // impact search leaves it incomplete.
            ImpactSearchUnresolved = patchResult == PatchCalcResult.ImpactSearchUnresolved && !errorsEncountered;
            IsComplete = !ImpactSearchUnresolved;
        }

        /// <summary>
        /// Calculates the patches up until the next patch
        /// </summary>
        public void ComputeUpToNextPatch()
        {
            // Unlike ComputeCompleteTrajectory, this always recomputes Patches[0] from its own
            // start, with order 16 and no encounter filter.
            if (IsComplete || Patches.Count <= 0) return;
            UniverseTime computeFromTime = Patches[0].StartTime;
            PatchCalcResult patchResult = CalculatePatch(ref Patches, Patches[0], computeFromTime, this.IdHash, out UniverseTime expiryGameTime, out UniverseTime clearUntil, out bool errors, null, false, 16, null, false, ImpactClearanceMargin);
            FoldEventExpiry(expiryGameTime, Patches[0], patchResult);
            _impactClearExpiry = UniverseTime.Min(_impactClearExpiry, clearUntil);
            ImpactSearchUnresolved = patchResult == PatchCalcResult.ImpactSearchUnresolved && !errors;
            // MorePatchesAhead or an unresolved impact search leave IsComplete false, so a later
            // call can try again.
            if (patchResult == PatchCalcResult.FinalPatch || errors)
            {
                IsComplete = true;
            }
        }

        /// <summary>
        /// Buckets a patch's event-expiry into the membership or the fixed-path level.
        /// </summary>
        private void FoldEventExpiry(UniverseTime expiryGameTime, PatchedConic computedPatch, PatchCalcResult result)
        {
            // EndOfTime means this step reported no expiry, so neither horizon changes.
            if (expiryGameTime.IsEndOfTime()) return;
            // Only the plan's last segment (a non-continuing result on a patch ending Final) goes
            // to the membership level. Example: an expiry of 800 s on a middle patch lowers
            // FixedEventsVerifiedUntil to 800 s instead.
            if (result != PatchCalcResult.MorePatchesAhead && computedPatch.EndTransition == PatchTransition.Final)
                EventsVerifiedUntil = UniverseTime.Min(EventsVerifiedUntil, expiryGameTime);
            else
                FixedEventsVerifiedUntil = UniverseTime.Min(FixedEventsVerifiedUntil, expiryGameTime);
        }

        /// <summary>
        /// Asks every patch for its target data. Any finite expiry it reports lowers the
        /// fixed-event horizon.
        /// </summary>
        public void CalculateTargetNodes(IOrbiter target, bool computeClosestApproaches = true)
        {
            foreach (var patch in Patches)
            {
                UniverseTime targetExpiry = patch.CalculateSetTargetData(target, 16, computeClosestApproaches);
                if (!targetExpiry.IsEndOfTime()) FixedEventsVerifiedUntil = UniverseTime.Min(FixedEventsVerifiedUntil, targetExpiry);
            }
        }

        /// <summary>
        /// Both ends are inclusive. At a time shared by two adjacent patches, the earlier one is
        /// returned; a time outside every patch returns null.
        /// </summary>
        public PatchedConic TryFindPatch(UniverseTime time)
        {
            for (int i = 0; i < Patches.Count; i++)
            {
                var patch = Patches[i];
                if (time <= patch.EndTime && time >= patch.StartTime)
                    return patch;
            }
            return null;
        }

        /// <summary>
        /// True when any patch has the target as its primary body, compared with ==.
        /// </summary>
        public bool Intersects(Astronomical target)
        {
            for (int i = 0; i < Patches.Count; i++)
            {
                var patch = Patches[i];
                if (patch.PrimaryBody == target)
                    return true;
            }

            return false;
        }

        /// <summary>Processes the burn and generates the new patch, if a new patch is needed</summary>
        public void ProcessBurn(Burn burn, PatchedConic patch, int burnIndex, UniverseTime flightPlanEndTime)
        {
            // A zero or NaN delta-v is ignored, so no patch is added and nothing is clipped.
            if ((burn.DeltaVVlf != double3.Zero) && !Double3Ex.IsNaN(burn.DeltaVVlf))
            {
                // A burn applies when it lies in the past at or before the patch's start, when it
                // falls inside the patch's window, or when the patch is the open final one.
                if ((burn.Time < Universe.GetElapsedTime() && burn.Time <= patch.StartTime) || (burn.Time >= patch.StartTime && burn.Time <= patch.EndTime) || (patch.EndTransition == PatchTransition.Final))
                {
                    UniverseTime timeSincePeriapsisThisOrbit = patch.Orbit.GetTimeSincePeriapsisThisOrbit(burn.Time);
                    // The new patch is appended at the end of Patches, not inserted after the
                    // patch it branches from.
                    var newPatch = CalculateBurnPatch(patch, timeSincePeriapsisThisOrbit, burn.DeltaVVlf, burn.Time);
                    // Lets an unchanged segment keep the impact-search progress already made on
                    // the burn's own plan.
                    InheritImpactSearchResume(newPatch, burn.FlightPlan);
                    Patches.Add(newPatch);
                    int patchCalcI = Patches.Count - 1;
                    PatchCalcResult patchResult;
                    do
                    {
                        var computedPatch = Patches[patchCalcI];
                        UniverseTime expiryGameTime;
                        // Patches after a burn are computed from their own StartTime, bounded by
                        // flightPlanEndTime. Errors here do not stop the loop.
                        patchResult = CalculatePatch(ref Patches, computedPatch, computedPatch.StartTime, this.IdHash, out expiryGameTime, out UniverseTime clearUntil, out bool errors, flightPlanEndTime, true, 16, null, false, ImpactClearanceMargin);
                        FoldEventExpiry(expiryGameTime, Patches[patchCalcI], patchResult);
                        _impactClearExpiry = UniverseTime.Min(_impactClearExpiry, clearUntil);
                        patchCalcI++;
                        // A segment that CalculatePatch has just appended also tries to adopt the
                        // old plan's frontier before it is computed.
                        if (patchResult == PatchCalcResult.MorePatchesAhead && patchCalcI < Patches.Count)
                            InheritImpactSearchResume(Patches[patchCalcI], burn.FlightPlan);
                    } while (patchResult == PatchCalcResult.MorePatchesAhead && patchCalcI < MAX_TOTAL_PATCHES);
                    // Only sets the flag; an unresolved search from an earlier step is never
                    // cleared here.
                    if (patchResult == PatchCalcResult.ImpactSearchUnresolved) ImpactSearchUnresolved = true;

                    // Clip the original patch at the burn.
                    if (burnIndex > 0)
                    {
                        // The branched-from patch now ends at the burn time. With burnIndex 0 it
                        // keeps its original end.
                        patch.EndTransition = PatchTransition.Burn;
                        patch.EndTime = burn.Time;
                    }
                }
            }
        }

        /// <summary>
        /// A patch spliced for a node read off the OUTGOING plan adopts that plan's verified
        /// impact frontier when the two patches are the same segment: same absolute start
        /// time and same orbit. A segment mismatch is a new orbit and owes a fresh search.
        /// </summary>
        private static void InheritImpactSearchResume(PatchedConic newPatch, FlightPlan? previousPlan)
        {
            // With no previous plan, the new patch keeps whatever frontier it already has.
            if (previousPlan == null) return;
            foreach (var previousPatch in previousPlan.Patches)
            {
                // Saturated frontiers carry no usable progress, so those patches are skipped.
                if (previousPatch.ImpactSearchFrontier.IsSaturated()) continue;
                // Start times are matched on whole seconds as returned by Seconds(), and orbits
                // through Equals. The first match wins.
                if (previousPatch.StartTime.Seconds() != newPatch.StartTime.Seconds()) continue;
                if (!previousPatch.Orbit.Equals(newPatch.Orbit)) continue;
                newPatch.ImpactSearchFrontier = previousPatch.ImpactSearchFrontier;
                return;
            }
        }

        /// <summary>
        /// Models the burn as instantaneous. Position is taken at the burn time unchanged, and the
        /// delta-v is rotated from the vehicle-local frame into the parent's CCI frame and added to
        /// velocity.
        /// </summary>
        public PatchedConic CalculateBurnPatch(PatchedConic patch, UniverseTime burnTimeFromPe, double3 deltaVVlf, UniverseTime startTime)
        {
            StateVectors stateVectorsAtBurn = patch.GetStateVectorsAtTime(patch.Orbit, burnTimeFromPe);
            doubleQuat vessellocal2parentcci = QuaternionEx.OrIdentity(stateVectorsAtBurn.GetVlf2ParentCci());
            double3 deltaVCci = Double3Ex.Transform(deltaVVlf, vessellocal2parentcci);
            double3 positionCci = stateVectorsAtBurn.PositionCci;
            double3 velocityCci = stateVectorsAtBurn.VelocityCci + deltaVCci;
            // This check runs after the state vectors are read, but before the new orbit is built
            // around the primary body.
            if (patch.PrimaryBody == null) throw new NullReferenceException("Primary Body or Parent body is null, cannot calculate patch!");

            Orbit orbit = Orbit.CreateFromStateCci(patch.PrimaryBody, startTime, positionCci, velocityCci, BurnPlan.BurnPatchColor);
            var burnPatch = new PatchedConic(startTime, patch.EndTime, PatchTransition.Burn, PatchTransition.Final, orbit, this.IdHash);
            // Overrides the end time given to the constructor. A bound orbit lasts one period, so
            // a 5400 s period starting at 1000 s ends at 6400 s; an unbound orbit never ends.
            burnPatch.EndTime = burnPatch.Orbit.IsBound() ? (startTime + burnPatch.Orbit.Period) : UniverseTime.EndOfTime;
            return burnPatch;
        }

        /// <summary>
        /// Comparison delegate that orders encounters by ascending time.
        /// </summary>
        public static int SortEncountersByTime(EncounterInfo m1, EncounterInfo m2)
        {
            return m1.Time.CompareTo(m2.Time);
        }

        /// <summary>
        /// Appends the encounters of the given patches up to <paramref name="endTime"/> to the buffer,
        /// skipping any encounter already contained in it.
        /// </summary>
        private static void MergeEncounters(Span<Encounter> buf, ref int count, ReadOnlySpan<EncounterInfo> encounters, UniverseTime endTime)
        {
            // Counting first lets the method return early when none of the patches has any
            // encounters.
            int totalEncounters = 0;
            for (int i = 0; i < encounters.Length; i++)
                totalEncounters += encounters[i].Patch?.Encounters.Length ?? 0;
            if (totalEncounters == 0) return;

            var c = EqualityComparer<Encounter>.Default;
            for (int j = 0; j < encounters.Length; j++)
            {
                var patch = encounters[j].Patch;
                if (patch == null) continue;
                var encounterData = patch.Encounters;
                for (int i = 0; i < encounterData.Length; i++)
                {
                    Encounter en = encounterData[i];
                    // Encounters after endTime are dropped, and so are any equal to one already in
                    // the buffer. The check is a linear scan with the default equality comparer.
                    if (en.GameTime > endTime) continue;

                    bool found = false;
                    for (int k = 0; k < count; k++)
                    {
                        if (c.Equals(buf[k], en))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        buf[count++] = en;
                }
            }
        }

        public static bool CalculateEscapePatch(PatchedConic patch, UniverseTime startTime, out PatchedConic? nextPatch, out bool error)
        {
            nextPatch = null;
            // Apoapsis from (1 + e)·a, for example a = 10000 and e = 0.5 give 15000. It is only
            // compared when the orbit is bound, because IsUnbound is tested first.
            double ap = (1 + patch.Orbit.Eccentricity) * (patch.Orbit.SemiMajorAxis);
            double soiRadius = patch.PrimaryBody.SphereOfInfluence;
            error = false;

            // An infinite sphere of influence has no boundary, so the patch simply becomes final.
            if (!double.IsFinite(soiRadius)) // SoI is infinite, so it must be the Universe
            {
                patch.EndTransition = PatchTransition.Final;
                return false;
            }
            // An escape is needed when the orbit is unbound or its apoapsis lies outside the
            // sphere, such as 15000 against a radius of 12000.
            if (patch.Orbit.IsUnbound() || ap > soiRadius)
            {
                TrueAnomaly trueAnomaly;
                Radius soiR = new Radius(soiRadius);
                // A sphere smaller than periapsis means the vehicle is already outside it, so the
                // escape happens at startTime with the current true anomaly.
                if (soiRadius < patch.Orbit.Periapsis) // the SOI is smaller than periapsis, use periapsis
                {
                    trueAnomaly = patch.Orbit.StateVectors.TrueAnomaly;
                    patch.GameTimeSoiEncountered = startTime; // We HAVE no time to escape since the SOI is smaller than periapsis.
                }
                else
                {
                    trueAnomaly = patch.TrueAnomalyAt(soiR); // the SOI is larger than periapsis, use the SOI as the true anomaly
                    // A NaN anomaly or a saturated time to the boundary ends the patch as final
                    // and flags an error, with no next patch.
                    if (trueAnomaly.IsNaN())
                    {
                        patch.EndTransition = PatchTransition.Final;
                        error = true;
                        return false;
                    }

                    UniverseTime timeToEscape = patch.Orbit.GetRemainingTimeTo(trueAnomaly);
                    if (timeToEscape.IsSaturated())
                    {
                        patch.EndTransition = PatchTransition.Final;
                        error = true;
                        return false;
                    }

                    patch.GameTimeSoiEncountered = startTime + timeToEscape;
                }
                // Only a Celestial can hand over to a parent. A stellar body ends the plan
                // cleanly, and any other body type is treated as an error.
                if (patch.PrimaryBody is not Celestial SourceBody)
                {
                    if (patch.PrimaryBody is StellarBody)
                    {
                        patch.EndTransition = PatchTransition.Final;
                        return false;
                    }
                    error = true;
                    Log.Warning($"Parent celestial or Orbiter is null for patch '{patch.PrimaryBody.Id}'");
                    return false;
                }
                IParentBody? SecondBody = SourceBody.Parent;
                // A body with no parent has nowhere to escape to, so the patch becomes final.
                if (SecondBody == null)
                {
                    patch.EndTransition = PatchTransition.Final;
                    return false;
                }

                byte4 patchColor;
                // The initial phase uses LaterPatchColor. Each later escape darkens the previous
                // patch's colour by PATCH_DARKENING.
                if (patch.StartTransition == PatchTransition.Initial)
                {
                    patchColor = LaterPatchColor; // make the initial phase line match the later line
                }
                else
                {
                    patchColor = ColorExtensions.Darken(patch.PatchColor, PATCH_DARKENING);
                }
                // The next patch orbits the parent, starts at the escape time, and inherits the
                // current patch's old end time.
                nextPatch = PatchedConic.CreateFromCalcData(
                    new()
                    {
                        IdHash = patch.IdHash,
                        FirstBody = SourceBody,
                        SecondBody = SecondBody,
                        FirstOrbit = patch.Orbit,
                        SecondOrbit = null,
                        StartTime = patch.GameTimeSoiEncountered,
                        EndTime = patch.EndTime, // from the first patch
                        OrbitLineColor = patchColor
                    });

                // Only this successful path clips the patch at the boundary and returns true with
                // nextPatch set.
                patch.EndTrueAnomaly = trueAnomaly;
                patch.EndTime = patch.GameTimeSoiEncountered;
                patch.EndTransition = PatchTransition.Escape;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns whether any marker is hovered. HoveredMarker is only ORed here, never cleared,
        /// so it stays true until a caller resets it.
        /// </summary>
        public bool DrawUi(Viewport viewport, Astronomical.UiContext uiContext, bool drawDangerMarkers = true, bool forceMarkerLabels = false, bool tintDanger = false, bool drawClosestApproaches = true)
        {
            if (Patches.Count < 1) return false;
            // A hidden orbit is still drawn when it belongs to the controlled vehicle's target.
            if (uiContext.Orbiter != null && !uiContext.Orbiter.ShowOrbit && !uiContext.Orbiter.TargetOfControlledVehicle) return false;

            // Patches are drawn from last to first, and each one receives its neighbours, or null
            // at either end.
            for (int i = Patches.Count - 1; i >= 0; --i)
            {
                var computedPatch = Patches[i];
                var beforePatch = i > 0 ? Patches[i - 1] : null;
                var afterPatch = i < (Patches.Count - 1) ? Patches[i + 1] : null;
                HoveredMarker |= computedPatch.DrawUi(viewport, uiContext, i, beforePatch, afterPatch, drawDangerMarkers, forceMarkerLabels, tintDanger, drawClosestApproaches);
            }
            return HoveredMarker;
        }

        /// <summary>Finds the first encounter that satisfies the time and body criteria.</summary>
        public Encounter? TryFindNextClosestApproach(IOrbiter target, UniverseTime after)
        {
            // Searches patches in time order, so the earliest patch that reports a result wins.
            foreach (var patch in Patches)
            {
                var result = patch.TryFindNextClosestApproach(target, after);
                if (result.HasValue) return result.Value;
            }
            return null;
        }

        public void DrawPatchInfo()
        {
            var flags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;
            try
            {
                // The header text is built in a 128-char stack buffer to avoid allocating a string
                // per frame.
                Span<char> headerLabel = stackalloc char[128];
                for (int patchIndex = 0; patchIndex < Patches.Count; patchIndex++)
                {
                    var previousComputedPatch = Patches[patchIndex];
                    Core.SpanBuilder sb = new(headerLabel);
                    sb.Append("Patch '".AsSpan());
                    sb.Append(patchIndex);
                    // In ImGui, text after ### is the widget ID. Headers show only the patch
                    // index, while their IDs combine the plan's IdHash code with the index.
                    sb.Append("'###".AsSpan());
                    sb.Append(IdHash.Code);
                    sb.Append(patchIndex);

                    if (ImGui.CollapsingHeader((ImString)sb, flags))
                        previousComputedPatch.DrawPatchInfo();
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        public static byte4 TintDanger(byte4 orbitColor)
        {
            // Moves the colour BURN_DANGER_TINT of the way toward DangerColor.
            return ColorExtensions.Tint(DangerColor, orbitColor, BURN_DANGER_TINT);
        }

        /// <param name="isPostBurnOrbit">
        /// Tint the drawn orbit toward <see cref="DangerColor"/>.
        /// </param>
        public void AddLineInstances(Viewport viewport, IOrbiter orbiter, bool isActive, bool drawVehiclePosition, TrueAnomaly startTa, TrueAnomaly nextBurnTa, bool drawDangerGroundTrack = true, bool isPostBurnOrbit = false)
        {
            var camera = viewport.GetCamera();
            var orbit = orbiter.Orbit;
            var vehicle = orbiter as Vehicle;
            if (!orbiter.ShowOrbit && !orbiter.TargetOfControlledVehicle) return;
            // Inactive plans show no danger display. Active plans show the full ground track or
            // only markers, depending on drawDangerGroundTrack.
            Orbit.DangerDisplay dangerDisplay = isActive ? (drawDangerGroundTrack ? (Orbit.DangerDisplay.Full) : (Orbit.DangerDisplay.MarkersOnly)) : Orbit.DangerDisplay.None;
            try
            {
                for (int patchIndex = 0; patchIndex < Patches.Count; ++patchIndex)
                {
                    var patch = Patches[patchIndex];
                    if (!patch.HidePatch && Astronomical.ShouldDrawUiOrLines(patch.PrimaryBody, viewport, patch.Orbit))
                    {
                        var orbitLineColor = patch.Orbit.OrbitLineColor;
                        if(!isActive) orbitLineColor = InactiveColor;
                        // Post-burn orbits pass a tinted override colour to every draw call;
                        // otherwise the override is null.
                        byte4? overrideColor = isPostBurnOrbit ? TintDanger(orbitLineColor) : null;
                        // The true-anomaly marker is drawn only for patches whose end anomaly is
                        // NaN. Points are drawn only for patches ending Final or in a Burn.
                        bool drawTrueAnomaly = patch.EndTrueAnomaly == TrueAnomaly.NaN;
                        bool drawPoints = patch.EndTransition == PatchTransition.Final || patch.EndTransition == PatchTransition.Burn;

                        // A finite nextBurnTime switches to drawing only a limited time span. For
                        // an open search that span runs to the verified frontier, and for an
                        // impact it runs to the patch's end.
                        UniverseTime nextBurnTime = UniverseTime.EndOfTime;

                        if (!patch.ImpactSearchResolved)
                        {
                            nextBurnTime = patch.ImpactSearchFrontier; // whatever the impact search verified
                        }
                        else if (patch.EndTransition == PatchTransition.Impact)
                            nextBurnTime = patch.EndTime;

                        if (!nextBurnTime.IsEndOfTime())
                        {
                            if (!patch.ImpactSearchResolved)
                            {
                                // An unresolved patch is first drawn as a whole orbit in the
                                // pending colour with no danger display, and the verified span is
                                // then drawn over it.
                                var colorToUse = !isActive ? InactiveColor : PendingColor;
                                patch.Orbit.DrawLines(viewport, Double3Ex.NaN, UniverseTime.Zero, colorToUse, TrueAnomaly.NaN, TrueAnomaly.NaN, drawTrueAnomaly, false, drawPoints, Orbit.DangerDisplay.None, isActive, null, null);
                            }

                            // The live first patch starts at the vehicle's position and the
                            // current time; other patches start at their own start. A span from
                            // 1000 s to a frontier at 4000 s draws 3000 s.
                            if (patchIndex == 0 && drawVehiclePosition)
                            {
                                UniverseTime startTimeElapsed = Universe.GetElapsedTime();
                                patch.Orbit.DrawLinesAhead(viewport, camera.GetPositionEgo(orbiter), startTimeElapsed, (nextBurnTime - startTimeElapsed).Seconds(), orbitLineColor, false, dangerDisplay, isActive, overrideColor); // Only for the live flight plan path
                            }
                            else
                            {
                                patch.Orbit.DrawLinesAhead(viewport, Double3Ex.NaN, patch.StartTime, (nextBurnTime - patch.StartTime).Seconds(), orbitLineColor, false, dangerDisplay, isActive, overrideColor);
                            }

                            DrawClosestApproachLines(patch);
                        }
                        else
                        {
                            // Complete patches are drawn as a full orbit, cut by startTa and
                            // nextBurnTa.
                            if (patchIndex == 0 && drawVehiclePosition)
                                patch.Orbit.DrawLines(viewport, camera.GetPositionEgo(orbiter), UniverseTime.Zero, orbitLineColor, startTa, nextBurnTa, drawTrueAnomaly, false, drawPoints, dangerDisplay, isActive, patch.StartTime, overrideColor);
                            else
                                patch.Orbit.DrawLines(viewport, Double3Ex.NaN, UniverseTime.Zero, orbitLineColor, startTa, nextBurnTa, drawTrueAnomaly, false, drawPoints, dangerDisplay, isActive, patch.StartTime, overrideColor);
                            // An extra relative line is drawn only for a patch that enters by
                            // encounter and leaves by escape around a body that has a parent, and
                            // only when that body's orbit is drawable.
                            var parentCelestial = patch.PrimaryBody as Celestial;
                            var siblingCelestial = parentCelestial?.Parent;
                            if (parentCelestial != null && siblingCelestial != null && patch != null && patch.DisplayRelativeOrbitLine && patch.StartTransition == PatchTransition.Encounter && patch.EndTransition == PatchTransition.Escape && Astronomical.ShouldDrawUiOrLines((Astronomical)parentCelestial, viewport, parentCelestial.Orbit))
                                patch.Orbit.DrawLines(viewport, Double3Ex.NaN, patch.StartTime, orbitLineColor, startTa, nextBurnTa, drawTrueAnomaly, true, drawPoints, dangerDisplay, isActive, null, overrideColor);
            
                            DrawClosestApproachLines(patch);
                        }
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }

            // Only for the controlled vehicle whose target matches the patch's target data. It
            // draws a faint line from this patch's node position to the target's position at its
            // matching anomaly.
            void DrawClosestApproachLines(PatchedConic patch)
            {
                if (patch.TargetData is not null
                    && vehicle != null && Program.ControlledVehicle == vehicle
                    && vehicle.Target == patch.TargetData.Value.Target)
                {
                    // Uses the orbiter's own line colour with a transparency factor of 0.1, not
                    // the patch colour.
                    var transparentOrbitColor = ColorExtensions.Transparency(orbit.OrbitLineColor, 0.1f);
                    var orb2ParentCce = patch.Orbit.GetOrb2ParentCce();
                    var targetData = patch.TargetData.Value;
                    IOrbiter target = targetData.Target;
                    if (Astronomical.ShouldDrawUiOrLines(target, viewport, null))
                    {
                        // The ascending-node line is drawn only when the node's anomaly lies
                        // inside this patch. Points go from the orbit frame to the parent CCE
                        // frame, then to ecliptic, then to camera-relative coordinates.
                        if (PatchedConic.TrueAnomalyInPatch(targetData.AnTrueAnomaly, patch.StartTrueAnomaly, patch.EndTrueAnomaly))
                        {
                            var cci2Cce = target.Orbit.Parent.GetCci2Cce();
                            var positionCciAtAn = Double3Ex.Transform(patch.Orbit.GetPositionOrb(targetData.AnTrueAnomaly), orb2ParentCce);
                            var positionKscAtAn = patch.Orbit.Parent.GetPositionEclFromCce(positionCciAtAn);
                            var positionEgoAtAnOop = camera.EclToEgo(positionKscAtAn);
                            float3 line = float3.Pack(positionEgoAtAnOop);
                            OrbitLinePass.AddLineVertex(viewport, line, transparentOrbitColor);

                            var targetStateVectorsAtAn = target.Orbit.GetStateVectorsAt(targetData.AnTargetTrueAnomaly);
                            var positionCciAtAnTarget = Double3Ex.Transform(targetStateVectorsAtAn.PositionCci, cci2Cce);
                            var positionEclAtAnTarget = patch.Orbit.Parent.GetPositionEclFromCce(positionCciAtAnTarget);
                            var positionEgoAtAnTargetOop = camera.EclToEgo(positionEclAtAnTarget);
                            line = float3.Pack(positionEgoAtAnTargetOop);
                            OrbitLinePass.AddLineVertex(viewport, line, transparentOrbitColor);
                            OrbitLinePass.AddLineEnd(viewport);
                        }

                        // Repeats the same two-vertex line for the descending node.
                        if (PatchedConic.TrueAnomalyInPatch(targetData.DnTrueAnomaly, patch.StartTrueAnomaly, patch.EndTrueAnomaly))
                        {
                            var cci2Cce = target.Orbit.Parent.GetCci2Cce();
                            var positionCciAtAn = Double3Ex.Transform(patch.Orbit.GetPositionOrb(targetData.DnTrueAnomaly), orb2ParentCce);
                            var positionKscAtAn = patch.Orbit.Parent.GetPositionEclFromCce(positionCciAtAn);
                            var positionEgoAtAnOop = camera.EclToEgo(positionKscAtAn);
                            float3 line = float3.Pack(positionEgoAtAnOop);
                            OrbitLinePass.AddLineVertex(viewport, line, transparentOrbitColor);

                            var targetStateVectorsAtAn = target.Orbit.GetStateVectorsAt(targetData.DnTargetTrueAnomaly);
                            var positionCciAtAnTarget = Double3Ex.Transform(targetStateVectorsAtAn.PositionCci, cci2Cce);
                            var positionEclAtAnTarget = patch.Orbit.Parent.GetPositionEclFromCce(positionCciAtAnTarget);
                            var positionEgoAtAnTargetOop = camera.EclToEgo(positionEclAtAnTarget);
                            line = float3.Pack(positionEgoAtAnTargetOop);
                            OrbitLinePass.AddLineVertex(viewport, line, transparentOrbitColor);
                            OrbitLinePass.AddLineEnd(viewport);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs an encounter time with the patch it occurs on and the patch that follows. The time
        /// is the only sort key.
        /// </summary>
        public struct EncounterInfo : IComparable
        {
            public UniverseTime Time;
            public PatchedConic? Patch;
            public PatchedConic? NextPatch;

            public EncounterInfo()
            {
                Time = default;
                Patch = null;
                NextPatch = null;
            }

            public EncounterInfo(UniverseTime time, PatchedConic? patch, PatchedConic? nextPatch)
            {
                Time = time;
                Patch = patch;
                NextPatch = nextPatch;
            }

            public int CompareTo(object? obj)
            {
                if (obj is EncounterInfo other)
                    return Time.CompareTo(other.Time);
                // Any object that is not an EncounterInfo, including null, compares as greater
                // than this one.
                return -1;
            }
        }
    }
}
