using System;
using System.Collections.Generic;

namespace DORDEREN
{
    public partial class FlightPlan
    {
        /// <summary>
        /// Works out how a patch ends, computing from computeFromTime on: the earliest of striking
        /// the parent, entering a sibling's sphere of influence and leaving the parent's own. An
        /// encounter or escape appends the patch that follows; an impact or no event ends the
        /// trajectory. With a flight plan end (the next burn), events after it are left to the
        /// patch that burn makes. expiryGameTime tells until when the encounter answers hold,
        /// clearUntil until when the impact answer does.
        /// </summary>
        public static PatchCalcResult CalculatePatch(
            ref List<PatchedConic> patches,
            PatchedConic patch,
            UniverseTime computeFromTime,
            KeyHash idHash,
            out UniverseTime expiryGameTime,
            out UniverseTime clearUntil,
            out bool errors,
            UniverseTime? flightPlanEndTime,
            bool endsAtNextBurn,
            int polynomialOrderN,
            IOrbiter? encounterFilter,
            bool resolveImpactsCompletely,
            double clearanceMargin)
        {
            expiryGameTime = UniverseTime.EndOfTime;
            clearUntil = UniverseTime.EndOfTime;
            errors = false;
            var orbit = patch.Orbit;
            var planEnd = endsAtNextBurn && flightPlanEndTime is { } burnTime ? burnTime : UniverseTime.EndOfTime;

            // Impact with the parent first: it bounds everything else.
            var impact = patch.SearchForParentCollision(computeFromTime, out var frontier, resolveImpactsCompletely, clearanceMargin);
            var impactTime = UniverseTime.EndOfTime;
            switch (impact)
            {
                case ImpactSearchResult.Impact:
                    impactTime = patch.EndTime;
                    break;
                case ImpactSearchResult.Unresolved:
                    patch.ImpactSearchFrontier = frontier;
                    clearUntil = frontier;
                    return PatchCalcResult.ImpactSearchUnresolved;
                case ImpactSearchResult.ClearUntilHorizon:
                    patch.ImpactSearchFrontier = frontier;
                    clearUntil = frontier;
                    break;
                default:
                    patch.ImpactSearchFrontier = UniverseTime.EndOfTime;
                    break;
            }

            // The earliest genuine encounter with a sibling.
            IOrbiter? encounterBody = null;
            var encounter = default(Encounter);
            var encounterTime = UniverseTime.EndOfTime;
            var maxReachableRadius = PatchedConic.ComputeMaxReachableRadius(orbit, patch.StartTime);
            foreach (var sibling in patch.PrimaryBody.Children)
            {
                if (!PatchedConic.IsEncounterCandidate(sibling, orbit, idHash, maxReachableRadius, encounterFilter))
                    continue;

                if (patch.TryFindEncounter(sibling, out var siblingExpiry, out var found, out var soiTime, maxReachableRadius)
                    && soiTime >= computeFromTime && soiTime < encounterTime)
                {
                    encounterBody = sibling;
                    encounter = found;
                    encounterTime = soiTime;
                }
                expiryGameTime = UniverseTime.Min(expiryGameTime, siblingExpiry);
            }

            // Leaving the parent's sphere of influence.
            var escapeTime = EscapeTime(patch);

            var earliest = UniverseTime.Min(impactTime, UniverseTime.Min(encounterTime, escapeTime));
            if (earliest >= planEnd)
                return PatchCalcResult.FinalPatch;

            if (impactTime <= earliest)
                return PatchCalcResult.FinalPatch;

            if (encounterBody != null && encounterTime <= escapeTime)
            {
                var nextPatch = PatchedConic.CreateFromCalcData(new PatchCalcData
                {
                    IdHash = idHash,
                    FirstBody = patch.PrimaryBody,
                    SecondBody = (IParentBody)encounterBody,
                    FirstOrbit = orbit,
                    StartTime = encounterTime,
                    EndTime = UniverseTime.EndOfTime,
                    OrbitLineColor = NextPatchColor(patch)
                });
                EndWithNextPatch(nextPatch);
                patch.AddEncounter(encounter);
                patch.GameTimeSoiEncountered = encounterTime;
                patch.EncounterBody = encounterBody;
                patch.EndTime = encounterTime;
                patch.EndTrueAnomaly = orbit.GetTrueAnomaly(orbit.GetTimeSincePeriapsisThisOrbit(encounterTime));
                patch.EndTransition = PatchTransition.Encounter;
                patches.Add(nextPatch);
                return PatchCalcResult.MorePatchesAhead;
            }

            if (escapeTime.IsEndOfTime())
                return PatchCalcResult.FinalPatch;

            if (!CalculateEscapePatch(patch, orbit.StateVectors.StateTime, out var escapePatch, out errors) || escapePatch == null)
                return PatchCalcResult.FinalPatch;

            EndWithNextPatch(escapePatch);
            patches.Add(escapePatch);
            return PatchCalcResult.MorePatchesAhead;
        }

        /// <summary>
        /// When the patch's orbit crosses out of its parent's sphere of influence, as
        /// CalculateEscapePatch times it; EndOfTime when it never does.
        /// </summary>
        private static UniverseTime EscapeTime(PatchedConic patch)
        {
            var orbit = patch.Orbit;
            var soiRadius = patch.PrimaryBody.SphereOfInfluence;
            if (!double.IsFinite(soiRadius) || (!orbit.IsUnbound() && orbit.Apoapsis <= soiRadius))
                return UniverseTime.EndOfTime;
            if (soiRadius < orbit.Periapsis)
                return orbit.StateVectors.StateTime;

            var trueAnomaly = patch.TrueAnomalyAt(new Radius(soiRadius));
            if (trueAnomaly.IsNaN())
                return UniverseTime.EndOfTime;
            var timeToEscape = orbit.GetRemainingTimeTo(trueAnomaly);
            return timeToEscape.IsSaturated() ? UniverseTime.EndOfTime : orbit.StateVectors.StateTime + timeToEscape;
        }

        /// <summary>
        /// A new patch on a closed orbit runs one period unless something ends it sooner; on an
        /// open one it runs on.
        /// </summary>
        private static void EndWithNextPatch(PatchedConic nextPatch)
            => nextPatch.EndTime = nextPatch.Orbit.IsBound() ? nextPatch.StartTime + nextPatch.Orbit.Period : UniverseTime.EndOfTime;

        private static byte4 NextPatchColor(PatchedConic patch)
            => patch.StartTransition == PatchTransition.Initial ? LaterPatchColor : ColorExtensions.Darken(patch.PatchColor, PATCH_DARKENING);
    }
}
