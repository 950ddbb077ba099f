/*
 * Keeps a vehicle's planned burns in a list, each burn carrying its own FlightPlan, and tracks
 * with FlightPlansOutOfDate when those plans need recomputing. Adding, updating, removing or
 * clearing burns sets that flag. CalculateNewFlightPlansFromFlightComputerOnly then builds a
 * replacement list of plans in burn order, each starting from the trajectory left by earlier
 * burns. UpdateBurnPlan assigns that list back to the burns by index and clears the flag, so the
 * burn order must not change between the two calls. The class also saves and restores burns, draws
 * their orbit lines and UI, routes key and mouse input to burn gizmos, and picks orbit points
 * under the mouse. BurnCanvasHost places ImGui number inputs at fixed fractions of a canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using Ellatix.Logging.Internal;

using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;

using RenderCore;
using RenderCore.Input;

namespace DORDEREN;

public class BurnPlan
{
    /// <summary>
    /// Only the list's initial capacity; the list still grows past ten burns.
    /// </summary>
    public const int TYPICAL_MANUEVERS = 10;
    /// <summary>
    /// AddBurn appends without sorting, while AddBurnFromFlightComputerOnly and SortBurnsByTime
    /// keep time order; the index-based plan building and assignment rely on that order.
    /// </summary>
    private List<Burn> _burns = new List<Burn>(TYPICAL_MANUEVERS);
    public bool HasActiveBurns => _burns.Count > 0;
    /// <summary>
    /// Only the last burn's gizmo is consulted here.
    /// </summary>
    public bool BurnGizmoActive => _burns.Count > 0 && _burns[^1].IsGizmoActive;
    
    /// <summary>
    /// Starts true so the first update pass computes plans; UpdateBurnPlan is what sets it back to
    /// false.
    /// </summary>
    public bool FlightPlansOutOfDate = true;

    public int BurnCount => _burns.Count;
    public Burn FirstBurn => _burns.Count > 0 ? _burns[0] : null;
    public Burn LastBurn => _burns.Count > 0 ? _burns[^1] : null;

    /// <summary>
    /// Scans from the end, so it returns the latest burn with delta-v; for burns [A with delta-v, B
    /// without, C without] it returns 0, and -1 when none qualify. Callers pass "i == index" to
    /// mark that burn's plan as the final leg.
    /// </summary>
    public int FindFinalNontrivialBurnIndex()
    {
        for (int i = _burns.Count - 1; i >= 0; i--)
            if (_burns[i].HasDeltaV)
                return i;

        return -1;
    }

    public Burn FindFinalNontrivialBurn()
    {
        int idx = FindFinalNontrivialBurnIndex();
        return idx >= 0 ? _burns[idx] : null;
    }

    /// <summary>
    /// Returns the earliest-listed burn that is not a parent departure burn, or null if every burn
    /// is one.
    /// </summary>
    public Burn FindFirstExecutableBurn()
    {
        for (int i = 0; i < _burns.Count; i++)
            if (!_burns[i].ParentDepartureBurn)
                return _burns[i];

        return null;
    }

    /// <summary>
    /// Ascending by time for List.Sort; that sort is unstable, so burns at the same time may swap
    /// places.
    /// </summary>
    public static int SortBurnsByTime(Burn m1, Burn m2) => m1.Time.CompareTo(m2.Time);

    /// <summary>
    /// Records each burn's time, VLF-frame delta-v, parent-departure flag and departure velocity,
    /// keeping list order.
    /// </summary>
    public BurnPlanData SerializeSave()
    {
        var burnDataList = new List<BurnData>();
        foreach (var burn in _burns)
        {
            var burnData = new BurnData
            {
                Time = new UniverseTimeReference(burn.Time),
                DeltaVVlf = new Vector3Reference(burn.DeltaVVlf),
                ParentDepartureBurn = burn.ParentDepartureBurn,
                ParentDepartureVelocityVlf = new Vector3Reference(burn.ParentDepartureVelocityVlf)
            };

            burnDataList.Add(burnData);
        }

        var burnPlanData = new BurnPlanData
        {
            Burns = burnDataList
        };

        return burnPlanData;
    }

    /// <summary>
    /// Clears the list without disposing the old burns, then restores records one at a time,
    /// skipping invalid ones and any whose patch cannot be found.
    /// </summary>
    public void DeserializeSave(BurnPlanData data, Vehicle vehicle)
    {
        _burns.Clear();
        foreach (BurnData burnData in data.Burns)
        {
            if (!burnData.IsValid())
            {
                continue;
            }

            PatchedConic patchedConic = null;
            // The first record is placed on the vehicle's own trajectory; later ones search the
            // plan of the last entry in _burns, so a burn after an earlier burn lands on the
            // post-burn path.
            if (_burns.Count == 0)
            {
                patchedConic = vehicle.FlightPlan.TryFindPatch(burnData.Time);
            }
            else
            {
                patchedConic = _burns[^1].FlightPlan.TryFindPatch(burnData.Time);
            }

            var parent = vehicle.Parent as Celestial;
            // A parent departure burn ignores the looked-up patch and builds a new one from a copy
            // of the parent's orbit, running from the burn time to EndOfTime.
            if (burnData.ParentDepartureBurn)
            {
                if (parent != null)
                    patchedConic = new PatchedConic(burnData.Time, UniverseTime.EndOfTime, PatchTransition.Burn, PatchTransition.Final,
                        Orbit.CreateFrom(parent.Orbit), vehicle.ParentPatchIdHash);
                else
                {
                    DefaultCategory.Log.Debug("Cannot restore Parent Departure Burn, vehicle has no celestial parent.");
                    // Without a celestial parent the departure cannot be rebuilt, so this record
                    // is dropped.
                    continue;
                }

                var orbitPointCce = patchedConic.Orbit.GetPointAt(burnData.Time);

                var parentBurn = Burn.CreateParentDeparture(orbitPointCce, ((UniverseTime)burnData.Time).Seconds(), burnData.DeltaVVlf.ToDouble3(),
                    burnData.ParentDepartureVelocityVlf.ToDouble3(), patchedConic, vehicle);
                // parent is non-null here because the null case already continued.
                parentBurn.FlightPlan.FirstPatch.Orbit.OrbitLineColor = parent.OrbitColor;
                parentBurn.IsGizmoActive = false; // Don't show cross-hair gizmo in deserialized burn
                vehicle.FlightComputer.AddBurn(parentBurn);
            }
            else if (patchedConic != null)
            {
                var orbitPointCce = patchedConic.Orbit.GetPointAt(burnData.Time);

                var burn = Burn.Create(orbitPointCce, ((UniverseTime)burnData.Time).Seconds(), burnData.DeltaVVlf.ToDouble3(), patchedConic, vehicle);
                // Uses the celestial parent's colour when there is one, otherwise the patch's own
                // colour.
                burn.FlightPlan.FirstPatch.Orbit.OrbitLineColor = parent?.OrbitColor ?? patchedConic.PatchColor;
                burn.IsGizmoActive = false; // Don't show cross-hair gizmo in deserialized burn
                vehicle.FlightComputer.AddBurn(burn);
            }
            else
            {
                DefaultCategory.Log.Debug("Cannot restore Burn.");
                continue;
            }

            // Sorting and recomputing after every restored record means the next record's patch
            // lookup on _burns[^1] sees an up-to-date plan.
            SortBurnsByTime();

            var newFlightPlans = new List<FlightPlan>();
            vehicle.FlightComputer.CalculateNewFlightPlans(vehicle.FlightPlan, vehicle.Hash, newFlightPlans);
            // Only the final burn with delta-v gets its target nodes computed as the last leg.
            int idx = FindFinalNontrivialBurnIndex();
            for (int i = 0; i < newFlightPlans.Count; i++)
            {
                FlightPlan newPlan = newFlightPlans[i]; // Now, create new flight plan for this FC change
                newPlan.CalculateTargetNodes(vehicle.Target, i == idx);
                
                foreach (PatchedConic patch in newPlan.Patches)
                {
                    // Regenerates the spaced points each patch caches for drawing.
                    MemoryOwner<OrbitPointCce> o = UpdateTaskUtils.GenerateSpacedPoints(patch);
                    
                    patch.Orbit.UpdateCachedPoints(o);
                }
            }

            // Assigns the plans by index; if the count differs from the burn count it logs and
            // leaves the old plans in place.
            UpdateBurnPlan(newFlightPlans);
        }
    }

    /// <summary>
    /// Returns Zero when there are no burns.
    /// </summary>
    public UniverseTime FirstBurnTime => _burns.Count > 0 ? _burns[0].Time : UniverseTime.Zero;

    /// <summary>
    /// Appends without sorting, unlike AddBurnFromFlightComputerOnly; the burn is now in the list,
    /// so the following call always sets FlightPlansOutOfDate.
    /// </summary>
    public void AddBurn(Burn burn)
    {
        _burns.Add(burn);
        BurnUpdatedFromFlightComputerOnly(burn);
    }

    /// <summary>
    /// Out-of-range indices, including negatives, give null and false instead of throwing.
    /// </summary>
    public bool TryGetBurn(int index, out Burn burn)
    {
        if (index < 0 || index >= _burns.Count)
        {
            burn = null;
            return false;
        }

        burn = _burns[index];

        return true;
    }

    /// <summary>
    /// Reports only whether the burn is present, using Equals, and searches from the end.
    /// </summary>
    public bool TryGetBurn(Burn burn)
    {
        for (int i = _burns.Count-1; i >= 0; i--)
        {
            if (_burns[i].Equals(burn))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first patch, in burn order and then patch order, whose inclusive start-end range
    /// holds the time; at a shared boundary the earlier patch wins.
    /// </summary>
    public bool FindPatchAt(UniverseTime gameTime, out PatchedConic foundPatch)
    {
        try
        {
            foundPatch = null;
            foreach (Burn burn in _burns)
            {
                foreach (PatchedConic patch in burn.FlightPlan.Patches)
                {
                    if (patch.StartTime <= gameTime && patch.EndTime >= gameTime)
                    {
                        foundPatch = patch;
                        return true; // found!
                    }
                }
            }

            return false; // not found
        }
        catch (Exception e)
        {
            // List enumerators throw InvalidOperationException when the list changes mid-loop;
            // that case returns false without logging, while any other exception is logged.
            if (e is not InvalidOperationException)
            {
                DefaultCategory.Log.Error($"Error in BurnPlan.FindPatchAt: {e.Message}");
                DefaultCategory.Log.Error($"{e.StackTrace}");
            }

            foundPatch = null;
            return false;
        }
    }

    /// <summary>
    /// Needs an exact time match; the first such burn in list order is returned.
    /// </summary>
    public bool TryGetBurn(UniverseTime time, out Burn burn)
    {
        burn = null;
        foreach (var flightBurn in _burns)
        {
            if (flightBurn.Time == time)
            {
                burn = flightBurn;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the patch at the burn's time, searching the flight plans of earlier future burns first and falling back to the vehicle's flight plan.
    /// </summary>
    /// <param name="burn"></param>
    /// <returns></returns>
    public PatchedConic TryGetBurnPatch(Burn burn)
    {
        // burnIdx is -1 when the burn is absent and 0 when it is first; both use the vehicle plan.
        int burnIdx = TryGetBurnIndex(burn); // get index of passed burn to see if there is a previous burn
        if (burnIdx <= 0) // first burn or not in this plan, use the vehicle's flight plan
            return burn.Vehicle.FlightPlan.TryFindPatch(burn.Time);

        PatchedConic patch = null;
        // The previous burn is searched first, but only while its time is still in the future.
        if(_burns[burnIdx-1].Time > Universe.GetElapsedTime())
            patch = _burns[burnIdx - 1].FlightPlan.TryFindPatch(burn.Time);
        if (patch == null)
        {
            int i = burnIdx - 1;
            // The post-decrement skips the burn already tried: with burnIdx 3, i starts at 2, and
            // the loop searches _burns[1] and then _burns[0].
            while (patch == null && i-- > 0)
            {
                if(_burns[i].Time > Universe.GetElapsedTime()) // do not consider the past
                    patch = _burns[i].FlightPlan.TryFindPatch(burn.Time);
            }
        }

        if (patch == null)
        {
            // If no future burn's plan covers the time, the vehicle's current plan is the last
            // resort.
            patch = burn.Vehicle.FlightPlan.TryFindPatch(burn.Time);
        }
        return patch;
    }

    /// <summary>
    /// Unlike TryGetBurnPatch, this has no fallback to the vehicle plan and returns null when there
    /// are no burns.
    /// </summary>
    public PatchedConic TryGetValidTimeLinePatch(UniverseTime time)
    {
        if (!(_burns.Count > 0))
            return null;

        // The latest burn whose flight plan covers the time holds the newest patch.
        PatchedConic patch = null;
        for (int i = _burns.Count - 1; i >= 0 && patch == null; i--)
        {
            patch = _burns[i].FlightPlan.TryFindPatch(time);
        }

        return patch;
    }

    /// <summary>
    /// Linear search by Equals from the front; -1 when absent.
    /// </summary>
    public int TryGetBurnIndex(Burn burn)
    {
        for (int i = 0; i < _burns.Count; i++)
        {
            if (_burns[i].Equals(burn))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Gets UI index of provided patch for drawing line labels
    /// </summary>
    /// <param name="patch"></param>
    /// <returns></returns>
    public int TryGetPatchIndex(PatchedConic patch)
    {
        // Numbers the patches of future burns in sequence: with future burns B1 (two patches) and
        // B2 (three patches), B2's second patch gets 3. Burns in the past are skipped, so the
        // numbers shift as time passes; -1 when the patch is not found.
        int idx = 0;
        for (int i = 0; i < _burns.Count; i++)
        {
            Burn burn = _burns[i];
            if (burn.Time < Universe.GetElapsedTime()) continue; // do not include anything in the past
            
            foreach (PatchedConic p in burn.FlightPlan.Patches)
            {
                if (p.Equals(patch))
                    return idx;
                idx++;
            }
        }

        return -1;
    }

    /// <summary>
    /// Earliest expiry among all burn plans, or EndOfTime with no burns.
    /// </summary>
    public UniverseTime GetExpiryGameTime()
    {
        UniverseTime expiry = UniverseTime.EndOfTime;
        foreach (Burn burn in _burns)
            expiry = UniverseTime.Min(expiry, burn.FlightPlan.ExpiryGameTime);

        return expiry;
    }

    /// <summary>
    /// Disposes every burn and, if one was Program.ActiveBurn, clears that reference first.
    /// </summary>
    public void Clear()
    {
        int index = _burns.Count;
        while (index-- > 0)
        {
            if (Program.ActiveBurn == _burns[index])
                Program.ActiveBurn = null;
            _burns[index].Dispose();
        }

        _burns.Clear();
        FlightPlansOutOfDate = true;
    }

    public void RemoveAtFromFlightComputerOnly(int index)
    {
        // Out-of-range indices are ignored.
        if (index < 0 || index >= _burns.Count) return;
        Burn burn = _burns[index];
        RemoveBurnFromFlightComputerOnly(burn);
    }

    public void AddBurnFromFlightComputerOnly(Burn burn)
    {
        _burns.Add(burn);
        // Re-sorts the whole list after appending so it stays in time order.
        _burns.Sort(SortBurnsByTime); // sort once one added, might be quicker to save and add last
        BurnUpdatedFromFlightComputerOnly(burn);
    }

    /// <summary>
    /// Clears the active-burn reference before disposing. Remove is a no-op for a burn not in the
    /// list, but that burn is still disposed.
    /// </summary>
    public void RemoveBurnFromFlightComputerOnly(Burn burn)
    {
        if (Program.ActiveBurn == burn)
            Program.ActiveBurn = null;

        _burns.Remove(burn);
        burn.Dispose(); // Remove schedule, disposes stuff, does not remove from flight computer
        FlightPlansOutOfDate = true;
    }

    /// <summary>
    /// Sets the flag only when the burn is in this plan; any other burn leaves it unchanged.
    /// </summary>
    public void BurnUpdatedFromFlightComputerOnly(Burn burn) // expected to be called after a burn changes
    {
        foreach (Burn testBurn in _burns)
        {
            if (testBurn != burn)
                continue;

            FlightPlansOutOfDate = true;
            return;
        }
    }

    public void SortBurnsByTime() => _burns.Sort(SortBurnsByTime);
    
    public void AddLineInstances(IOrbiter orbiter, Viewport viewport, bool isActive)
    {
        // Each burn's line is drawn from its first patch's start anomaly to the anomaly where the
        // next burn occurs. The last burn has no next burn and gets NaN as its end.
        int lastNonTrivialBurnIndex = FindFinalNontrivialBurnIndex();
        for (int i = 0; i < _burns.Count; i++)
        {
            Burn burn = _burns[i];
            Burn nextBurn = i < _burns.Count - 1 ? _burns[i + 1] : null;
            TrueAnomaly nextTrueAnomaly = TrueAnomaly.NaN;
            // The end anomaly is taken from the first patch's orbit at the time since periapsis of
            // the next burn's time.
            if (nextBurn != null && burn.FlightPlan.Patches.Count > 0)
                nextTrueAnomaly =
                    burn.FlightPlan.FirstPatch?.Orbit.GetTrueAnomaly(
                        burn.FlightPlan.FirstPatch.Orbit.GetTimeSincePeriapsisThisOrbit(nextBurn.Time)) ?? TrueAnomaly.NaN;

            burn.FlightPlan.AddLineInstances(viewport, orbiter, isActive, false, burn.FlightPlan.FirstPatch.StartTrueAnomaly, // start at this burns true anomaly
                nextTrueAnomaly, i == lastNonTrivialBurnIndex);
        }
    }

    public bool OnKey(GlfwKeyEvent keyEvent) // deselect burn gizmo if displayed
    {
        // Cancel deactivates and releases every burn's gizmo and consumes the key; any other key
        // passes through.
        if (Input.MatchPressed(keyEvent, InputAction.Cancel))
        {
            int index = _burns.Count;
            while (index-- > 0)
            {
                _burns[index].IsGizmoActive = false;
                _burns[index].GrabbedGizmo = null;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A left event is handled from the last burn backward and stops at the first burn that
    /// consumes it.
    /// </summary>
    public bool OnMouseButton(IPatchedConics @object, Ellatix.GlfwApi.GlfwWindow window, Ellatix.GlfwApi.GlfwMouseButton button, Ellatix.GlfwApi.GlfwButtonAction action, Ellatix.GlfwApi.GlfwModifier mods)
    {
        if (button == Ellatix.GlfwApi.GlfwMouseButton.Left)
        {
            int index = _burns.Count;
            while (index-- > 0)
            {
                // A pending ignore flag swallows this left event, whether press or release, and is
                // cleared.
                if (_burns[index].IgnoreNextRelease)
                {
                    _burns[index].IgnoreNextRelease = false;
                    return true; // consume all clicks, nothing should get through
                }
                if (_burns[index].HighlightedGizmo != null || _burns[index].GrabbedGizmo != null)
                {
                    // Press or repeat grabs whatever is highlighted and makes this burn active.
                    if (action != Ellatix.GlfwApi.GlfwButtonAction.Release)
                    {
                        
                        _burns[index].GrabbedGizmo = _burns[index].HighlightedGizmo;
                        _burns[index].GrabbedGizmoSegmentIndex = _burns[index].HighlightedGizmoSegmentIndex;
                        if (Program.ActiveBurn != _burns[index]) // hide context window while we're moving a new burn to a better position
                            BurnContextMenu.ShouldRepositionWindow = true;
                        Program.ActiveBurn = _burns[index];
                        return true;
                    }

                    // A release while grabbing drops the grab and consumes the click.
                    if (_burns[index].GrabbedGizmo != null)
                    {
                        _burns[index].GrabbedGizmo = null;
                        return true;
                    }
                }

                // A left event this burn did not consume deselects it if it was active.
                if (Program.ActiveBurn == _burns[index])
                    Program.ActiveBurn = null;
            }
        }

        // Shift plus right press is consumed when any gizmo is highlighted; otherwise it passes
        // through.
        if (button == Ellatix.GlfwApi.GlfwMouseButton.Right && (mods & Ellatix.GlfwApi.GlfwModifier.Shift) != 0)
        {
            if (action == Ellatix.GlfwApi.GlfwButtonAction.Press)
            {
                int index = _burns.Count;

                while (index-- > 0)
                {
                    if (_burns[index].HighlightedGizmo != null)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public void UpdateBurnNodes(FlightComputer flightComputer, Viewport inViewport, double inDeltaTime)
    {
        // Updates the burns from last to first.
        int index = _burns.Count;
        while (index-- > 0)
            _burns[index].Update(flightComputer, inViewport, inDeltaTime);
    }

    public bool DrawUi(FlightComputer flightComputer, Viewport inViewport, Astronomical.UiContext uiContext)
    {
        // Hover markers are reset first so only this frame's draw can set them again.
        int index = _burns.Count;
        while (index-- > 0)
            _burns[index].FlightPlan.HoveredMarker = false;
        
        bool anyDrawn = false;
        // Marks which burn's plan is drawn as the final leg.
        int idx = FindFinalNontrivialBurnIndex();

        for (int i = _burns.Count - 1; i >= 0; i--)
        {

            Burn burn = _burns[i];
            if (!(uiContext.Astronomical is Vehicle vehicle)) continue; // only burns with vehicles right now, but may change in future

            bool forceMarkerLabels = vehicle.ShouldForceMarkerLabels() || Program.ActiveBurn == burn;
            // anyDrawn ends true if any plan or burn reported drawing something.
            anyDrawn |= burn.FlightPlan.DrawUi(inViewport, uiContext, i == idx, forceMarkerLabels); // Show marker labels when forced or this burn is the active one
            anyDrawn |= burn.DrawUi(flightComputer, vehicle, inViewport);
        }
        
        return anyDrawn;
    }

    public void DrawBurnPatchWindows(FlightComputer flightComputer, bool statex) // Only draws active ones
    {
        // Count is re-read on every pass, so burns removed during window drawing shorten the loop.
        for (int i = 0; i < _burns.Count; i++)
        {
            if (i >= _burns.Count)
                break; // Burn probably got deleted while looping

            Burn burn = _burns[i];

            burn.DrawBurnPatchWindow(flightComputer, statex);
        }
    }

    /// <summary>
    /// Walks every burn's patches from last to first and replaces selectedPosition whenever
    /// IsBetterThan accepts the new point. Returns whether any burn point was chosen.
    /// </summary>
    public bool GetNearestOrbitPoint(Viewport inViewPort, float2 mousePos, ref CelestialPosition? selectedPosition, double selectedOwnerRadius = default)
    {
        bool foundBurn = false; // prioritize orbit line markers over burn markers, don't use distance
        
        for (int burnIdx = 0; burnIdx < _burns.Count; burnIdx++)
        {
            Burn burn = _burns[burnIdx];
            int patchCount = burn.FlightPlan.Patches.Count;

            while (patchCount-- > 0)
            {
                PatchedConic patch = burn.FlightPlan.Patches[patchCount];
                // Patches are skipped unless the vehicle shows its orbit or is the controlled
                // vehicle's target.
                if (!(burn.Vehicle.ShowOrbit || burn.Vehicle.TargetOfControlledVehicle))
                    continue;

                if (!Astronomical.ShouldDrawUiOrLines(patch.PrimaryBody, inViewPort, patch.Orbit))
                    continue;

                if (patch.Orbit.GetNearestPosition(inViewPort, mousePos, patch, out CelestialPosition? newCBodyPos, false, BurnContextMenu.GetGrabRadiusPercent(burn.Vehicle))
                    && newCBodyPos?.IsBetterThan(inViewPort.GetCamera(), mousePos, selectedPosition, burn.Vehicle.MeanRadius, foundBurn ? burn.Vehicle.MeanRadius : selectedOwnerRadius) == true)
                {
                    selectedPosition = newCBodyPos;
                    foundBurn = true;
                }
            }
        }

        return foundBurn;
    }

    public void CalculateNewFlightPlansFromFlightComputerOnly(FlightComputer flightComputer, FlightPlan vehicleFlightPlan, KeyHash idHash, List<FlightPlan> newFlightPlans)
    {
        // Adds one plan per burn at the same index, so newFlightPlans[j] matches _burns[j] after
        // sorting.
        newFlightPlans.Clear();

        if (!HasActiveBurns)
            return;

        SortBurnsByTime();

        for (int i = 0; i < _burns.Count; i++)
        {
            var burn = _burns[i];

            // Parent departure burns get their plan from CalculateTransferBurn, with no patch
            // search.
            if (burn.ParentDepartureBurn)
            {
                burn.CalculateTransferBurn(burn.Vehicle, out FlightPlan temp);
                newFlightPlans.Add(temp);
                continue;
            }
            
            // A past burn keeps its existing plan; if its patch can no longer be found, it is
            // flagged for DeleteInvalidBurns.
            if (burn.Time <= Universe.GetElapsedTime())
            {
                newFlightPlans.Add(burn.FlightPlan); // passed, will likely be removed from this flight computer by the main thread to make it not count
                
                var vehicle = Universe.CurrentSystem?.All.Get<Vehicle>(vehicleFlightPlan.IdHash); // loaded universe might not have its ControlledVehicle set yet
                // let's check that the old burn is no longer valid, mark for deletion if so
                if (vehicle != null)
                {
                    PatchedConic patch = vehicle.BurnPlan.TryGetBurnPatch(burn);
                    if (patch == null)
                    {
                        DefaultCategory.Log.Info("Old burn patch no longer valid. Removing burn.");
                        burn.MarkedForDelete = true;
                    }
                }
            }
            else
            {
                var newFlightPlan = FlightPlan.CreateUninitialized(idHash);
                // Each new plan keeps the vehicle plan's impact clearance margin.
                newFlightPlan.ImpactClearanceMargin = vehicleFlightPlan.ImpactClearanceMargin;

                PatchedConic patch = null;
                if (i == 0)
                {
                    patch = vehicleFlightPlan.TryFindPatch(burn.Time);
                }
                else
                {
                    // Searches the previous burn's new plan, then earlier ones back to index 0,
                    // then the vehicle plan. With burns at 100, 200 and 300 and the time now 50,
                    // the burn at 200 is found in newFlightPlans[0].
                    if (_burns[i-1].Time >= Universe.GetElapsedTime()) // do not consider the past
                        patch = newFlightPlans[i - 1].TryFindPatch(burn.Time); // If this is not the first burn, then the patch is the end of the previous burn
                    if (patch == null) // apparently some patches in a past get cut so we may not have hit
                    {
                        int j = i - 1;
                        while ((patch==null) && (j-- > 0))
                        {
                            if (_burns[j].Time >= Universe.GetElapsedTime()) // do not consider the past
                                patch = newFlightPlans[j].TryFindPatch(burn.Time);
                        }
                    }

                    if (patch == null) // we may just pick the very first patch if we got here, burns may cut each other off
                    {
                        patch = vehicleFlightPlan.TryFindPatch(burn.Time);
                    }
                }
                
                if (patch == null)
                {
                    DefaultCategory.Log.Error($"BurnPlan.CalculateNewFlightPlansFromFlightComputerOnly: No patch found for burn at time {burn.Time.Seconds()}");

                    // Removes the burn through the flight computer and stops, so newFlightPlans is
                    // shorter than _burns and UpdateBurnPlan rejects it by count.
                    flightComputer.RemoveBurnAt(i); // this burn isn't useful since no patch, delete it - maybe user was too far away
                    return; // return all 
                }

                // Each plan runs from its burn to the next burn's time, and the last one runs to
                // EndOfTime.
                UniverseTime endTime = (i + 1 < _burns.Count) ? _burns[i + 1].Time : UniverseTime.EndOfTime;
                newFlightPlan.ProcessBurn(burn, patch, i, endTime);
                newFlightPlans.Add(newFlightPlan);
            }
        }
    }

    /// <summary>
    /// Ignores past burns; true if any future burn's plan still has an unresolved impact search.
    /// </summary>
    public bool AnyImpactSearchUnresolved()
    {
        foreach (Burn burn in _burns)
        {
            FlightPlan patch;
            if (burn.Time <= Universe.GetElapsedTime()) continue;
            if ((patch = burn.FlightPlan) != null && patch.ImpactSearchUnresolved)
                return true;
        }
        return false;
    }

    public void UpdateBurnPlan(List<FlightPlan> updateTaskNewBurnFlightPlans)
    {
        // An empty result clears the flag, even when burns exist.
        if (updateTaskNewBurnFlightPlans.Count <= 0)
        {
            FlightPlansOutOfDate = false;
            return;
        }
        
        // On a count mismatch the flag stays set, so the plans are computed again on a later pass.
        if (!_burns.Count.Equals(updateTaskNewBurnFlightPlans.Count))
        {
            DefaultCategory.Log.Error($"BurnPlan.UpdateBurnPlan: NewBurnFlightPlans.Count {updateTaskNewBurnFlightPlans.Count} != _burns.Count {_burns.Count}");
            return; // indexes will be off by one between updated burnplan and burn list, skip this, report error
        }

        for (int burnIdx = 0; burnIdx < _burns.Count; burnIdx++)
        {
            Burn burn = _burns[burnIdx];
            FlightPlan newFlightPlan = updateTaskNewBurnFlightPlans[burnIdx];
            burn.FlightPlan = newFlightPlan;
        }
        
        FlightPlansOutOfDate = false;
    }

    public void CalculateTargetNodes(IOrbiter target)
    {
        // Only the final burn with delta-v is treated as the last leg for target nodes.
        int idx = FindFinalNontrivialBurnIndex();
        for (int i = 0; i < _burns.Count; i++)
            _burns[i].FlightPlan.CalculateTargetNodes(target, i == idx);
    }

    public bool IsHovered() => GetHoveredBurn() is not null;

    /// <summary>
    /// Returns the earliest-listed burn with a highlighted or grabbed gizmo.
    /// </summary>
    public Burn GetHoveredBurn()
    {
        for (int i = 0; i < _burns.Count; i++)
        {
            if (_burns[i].HighlightedGizmo != null || _burns[i].GrabbedGizmo != null)
                return _burns[i];
        }

        return null;
    }

    public void DeleteInvalidBurns()
    {
        // Iterates backward so removals don't shift indices not yet visited.
        int i = _burns.Count;
        while (i-- > 0)
        {
            Burn burn = _burns[i];
            if (burn.MarkedForDelete)
                RemoveBurnFromFlightComputerOnly(burn);
        }
    }
    
    public Burn PreviousBurn(UniverseTime time)
    {
        // Sorts first, then returns the latest burn strictly before the given time: with burns at
        // 100, 200 and 300, time 200 gives the burn at 100.
        SortBurnsByTime();
        
        int i = _burns.Count;
        while (i-- > 0)
        {
            var burn = _burns[i];
            if (burn.Time < time)
                return burn;
        }

        return null;
    }

    public static Ellatix.Numerics.Color.Preset BurnPatchColor = new(Ellatix.Numerics.Color.Magenta);
}

/// <summary>
/// The layout constants are fractions of the canvas: X and W of its width, Y and H of its height.
/// </summary>
public static class BurnCanvasHost
{
    private const float LABEL_X = 0.03f,  LABEL_W = 0.30f;
    private const float INPUT_X = 0.35f,  INPUT_W = 0.35f;
    private const float DN_X    = 0.76f,  DN_W    = 0.10f;
    private const float UP_X    = 0.87f,  UP_W    = 0.10f;

    private const float DEPARTURE_X = 0.66f, DEPARTURE_Y = 0.0091f, DEPARTURE_W = 0.20f, DEPARTURE_H = 0.0727f;
    private const float MULTIPLIER_Y = 0.5545f, MULTIPLIER_H = 0.0545f;
    private const float PROGRADE_Y   = 0.6363f, PROGRADE_H   = 0.0545f;
    private const float NORMAL_Y     = 0.7182f, NORMAL_H     = 0.0545f;
    private const float OUTWARD_Y    = 0.8000f, OUTWARD_H    = 0.0545f;
    private const float TIME_Y       = 0.8818f, TIME_H       = 0.0545f;
    
    /// <summary>
    /// Puts a decimal-only input in the input column of a row and returns true when ImGui reports
    /// an edit. A step of 0 hides the +/- buttons.
    /// </summary>
    private static bool DrawInputRow(float2 canvasMinPixels, float2 canvasSizePixels,
        float rowY, float rowH, ImString id, ref double value)
    {
        // The row's top edge in screen Y.
        float rowTopPx = canvasMinPixels.Y + canvasSizePixels.Y * rowY;
        // Example: for a canvas 550 high at Y 100 and the TIME row, the top is 100 + 485 = 585 and
        // the height is about 30.
        float rowHpx = canvasSizePixels.Y * rowH;
        float inputX = canvasMinPixels.X + canvasSizePixels.X * INPUT_X;
        float inputW = canvasSizePixels.X * INPUT_W;

        // Centres the frame vertically: with a frame height of 20, the cursor Y is 585 + (30 - 20)
        // / 2 = 590.
        ImGui.SetCursorScreenPos(new float2(inputX, rowTopPx + (rowHpx - ImGui.GetFrameHeight()) * 0.5f));
        ImGui.SetNextItemWidth(inputW);
        
        return ImGui.InputDouble(id, ref value, 0, 0, default, ImGuiInputTextFlags.CharsDecimal);
    }
}
