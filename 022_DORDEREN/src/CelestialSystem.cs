/*
 * Builds and holds every astronomical body of one star system from a template, keeping all of them
 * in one lookup collection that the other methods read through. The constructor starts a recursive
 * build from each parentless template body, attaching children to parents and choosing a home body
 * during the build or afterwards. Per-frame calls fan out over the collection for updates,
 * prerender, UI, render data and windows. SetNearestOrbitPoint works out which orbit point the
 * mouse is over and stores it in two public fields for the UI. Saving writes vehicles only, and
 * loading runs in two passes so that targets and control parts can refer to vehicles created in
 * the first pass.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;
using static DORDEREN.Program;
using JetBrains.Annotations;

namespace DORDEREN;

/// <summary>
/// Implements IListable and IKeyed, so a system can be listed as a table row and looked up by Id
/// and Hash, both of which come from the template.
/// </summary>
[PublicAPI]
public class CelestialSystem : IListable, IKeyed
{
    /// <summary>
    ///     List of each body in the system
    /// </summary>
    private readonly LookupCollection<Astronomical> _all = new("CelestialBodies");

    /// <summary>
    /// Kept for the system's lifetime; Id, Hash, GalacticPlane, CosmicRays and the gas density are
    /// all read through it on each access.
    /// </summary>
    private readonly SystemTemplate _template;
    /// <summary>
    /// Set in CreateTreeFrom by the first home-flagged body that can hold children, or by the
    /// constructor's fallback; it has no public setter.
    /// </summary>
    private IParentBody _homeBody;

    /// <summary>
    ///     System wide reference to the nearest point on any orbit within the
    ///     currently hovered patched conic, useful for only finding one hover point
    ///     right now while still letting the ui draw all orbit points.
    /// </summary>
    public CelestialPosition? NearestOrbitPoint = null;

    /// <summary>
    ///     System wide reference to whatever owns the NearestOrbitPoint
    /// </summary>
    public IOrbiter NearestOrbitPointObject = null;

    /// <summary>
    /// Throws when no home body can be found. If building one root tree fails, the error is logged
    /// and that tree is dropped, but the other trees are still built.
    /// </summary>
    public CelestialSystem(SystemTemplate template)
    {
        DefaultCategory.Log.Info($"instantiated '{template.Id}' system");
        _template = template;

        foreach (var body in template.Bodies)
        {
            // Only parentless template bodies start a tree; CreateTreeFromRoot then builds their
            // Bodies lists recursively.
            if (body.Parent != null) continue;

            try
            {
                CreateTreeFromRoot(body);
            }
            catch (Exception ex)
            {
                DefaultCategory.Log.Error(ex);
            }
        }

        // Fallback when no template body set HomeBody: the first IParentBody the collection yields
        // that is not a StellarBody is chosen, and a warning is logged. For example, with a star
        // and one planet, the star is skipped and the planet becomes home.
        if (HomeBody == null)
        {
            foreach (var parent in _all.OfType<IParentBody>())
            {
                if (parent is StellarBody) continue;
                _homeBody = parent;
                break;
            }

            if (HomeBody == null)
                throw new Exception("No Home Body found in system '" + template.Id + "'");

            DefaultCategory.Log.Warning($"HomeBody not Defined for system '{template.Id}', using '{HomeBody.Id}'");
        }
    }

    [XmlIgnore]
    public int LookupIndex { get; set; }
    public float4x4 GalacticPlane => (float4x4)_template.GalacticPlane;
    public IParentBody HomeBody => _homeBody;

    /// <summary>
    /// The galactic cosmic-ray dose the system's template gives, at one astronomical unit.
    /// </summary>
    public CosmicRays CosmicRays => _template.CosmicRays;

    /// <summary>
    /// Mass density (kg/m³) of the interstellar gas around the system.
    /// </summary>
    public double InterstellarGasDensity => _template.InterstellarGas.MassDensity;

    public LookupCollection<Astronomical> All => _all;
    public int Count => _all.Count;

    /// <summary>
    /// Count obtained per-item, intended for data generation, not latency sensitive
    /// </summary>
    public int CountOf<T>() where T : Astronomical
    {
        return _all.CountOf<T>();
    }

    /// <summary>
    /// Checks the bounds itself and throws ArgumentOutOfRangeException when index &lt; 0 or index
    /// &gt;= Count, before delegating to the collection.
    /// </summary>
    public Astronomical GetIndex(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _all.Count);
        return _all.GetIndex(index);
    }

    public string Id => _template.Id;
    public KeyHash Hash => _template.Hash;

    /// <summary>
    /// Only adds the body to the lookup; parent Children lists are not touched here.
    /// </summary>
    public void Register(Astronomical celestial)
    {
        _all.Register(celestial);
    }

    /// <summary>
    /// Removes the body from the lookup and then from its parent's Children. For vehicles the
    /// parent may be null, so that removal uses a null-conditional call.
    /// </summary>
    public void Deregister(Astronomical astronomical)
    {
        _all.Deregister(astronomical);

        switch (astronomical)
        {
            case Celestial celestial:
                celestial.Parent.Children.Remove(celestial);
                return;
            case Vehicle vehicle:
                vehicle.Parent?.Children.Remove(vehicle);
                break;
        }
    }

    /// <summary>
    /// Because names are lookup keys, the vehicle leaves the collection before its name changes and
    /// rejoins under the new name. The check runs against every registered body, so a name used by
    /// a planet is refused as well. A refused name shows a cyan timed alert and returns false with
    /// nothing changed.
    /// </summary>
    public bool Rename(Vehicle vehicle, string newName)
    {
        if (All.TryGet(newName, out _))
        {
            TimedAlert.Create(
                $"Vessel name '{newName}' is already taken.",
                Color.Preset.Cyan,
                3
            );

            return false;
        }

        // Calls _all.Deregister directly instead of this class's Deregister, so the vehicle stays
        // in its parent's Children list.
        _all.Deregister(vehicle);

        vehicle.SetName(newName);

        Register(vehicle);
        return true;
    }

    /// <summary>
    /// Walks indices from Count - 1 down to 0 because Deregister shrinks _all during the loop.
    /// </summary>
    public void DestroyAllVehicles()
    {
        for (var i = _all.Count - 1; i >= 0; --i)
        {
            if (_all.GetIndex(i) is not Vehicle vehicle) continue;
            Deregister(vehicle);
            // The vehicle is deregistered before Dispose, so it is already out of the lookup and
            // out of its parent's Children when it is torn down.
            vehicle.Dispose();
        }
    }

    /// <summary>
    /// Creates the root with no parent and, if it can hold children, adds a subtree built by
    /// CreateTreeFrom for each child template. Unlike CreateTreeFrom, it does not read the HomeBody
    /// flag, and if the root cannot hold children, its template children are not created and no
    /// warning is logged.
    /// </summary>
    public void CreateTreeFromRoot(AstronomicalTemplate rootTemplate)
    {
        var root = rootTemplate.CreateInto(this, null, rootTemplate.Id);
        root.UpdatePerFrameData();

        if (root is IParentBody p)
            foreach (var child in rootTemplate.Bodies)
                p.Children.Add(CreateTreeFrom(child, p));
    }

    /// <summary>
    /// Depth-first recursive builder. It throws when the new body is not an IOrbiter; the exception
    /// goes up to the constructor's catch, which drops that whole root tree. A body that cannot
    /// hold children logs a warning for each of its template children and skips them.
    /// </summary>
    public IOrbiter CreateTreeFrom(AstronomicalTemplate bodyTemplate, IParentBody parent)
    {
        var newBody = bodyTemplate.CreateInto(this, parent, bodyTemplate.Id);
        newBody.UpdatePerFrameData();

        if (newBody is not IOrbiter orbiter)
            throw new Exception(
                $"Body {bodyTemplate.Id} is parented to {parent.Id} but it cannot orbit other bodies");

        if (newBody is IParentBody newBodyP)
        {
            // The first home-flagged parent body in depth-first build order wins, and later ones
            // only log a warning. Bodies with the flag that cannot hold children are ignored.
            if (bodyTemplate.HomeBody)
            {
                if (HomeBody == null)
                    _homeBody = newBodyP;
                else
                    DefaultCategory.Log.Warning(
                        $"Multiple HomeBodies defined for system '{Id}', using '{HomeBody.Id}'");
            }

            foreach (var child in bodyTemplate.Bodies) newBodyP.Children.Add(CreateTreeFrom(child, newBodyP));
        }
        else
        {
            foreach (var body in bodyTemplate.Bodies)
                DefaultCategory.Log.Warning(
                    $"Body {body.Id} is parented to {newBody.Id} which is not orbitable, skipping");
        }

        return orbiter;
    }

    /// <summary>
    /// Only IParentBody bodies start a tree update, so a body that is neither such a root nor
    /// inside one of their trees gets no per-frame update here.
    /// </summary>
    public void UpdatePerFrameData()
    {
        foreach (var parent in _all.OfType<IParentBody>())
            if (parent is not IOrbiter) // Orbiters will be updated in their Parent's per-frame-tree update call
                parent.UpdatePerFrameDataTree();
    }

    /// <summary>
    /// For example, a system with 12 bodies gives the row (Id, "12 bodies").
    /// </summary>
    public virtual TableString.Row ToRow()
    {
        return TableString.Row.Create(Id, $"{_all.Count} bodies");
    }

    public Astronomical Get(string id)
    {
        return _all.Get(id);
    }

    public Astronomical Get(KeyHash hash)
    {
        return _all.Get(hash);
    }

    /// <summary>
    /// The as-cast yields null when the found body is not a T.
    /// </summary>
    public T Get<T>(string id) where T : Astronomical
    {
        return Get(id) as T;
    }

    public T Get<T>(KeyHash idHash) where T : Astronomical
    {
        return Get(idHash) as T;
    }

    public void ToConsole()
    {
        DefaultCategory.Log.Info($"listing {_all.Count} celestials");
        TableString table = new();
        foreach (Astronomical body in _all.AsSpan())
            table.AddRow(body.ToRow());

        table.ToConsole("celestial");
    }

    /// <summary>
    /// Pairs a lookup index with a squared distance, so bodies can be ordered by distance without
    /// holding references. Get resolves through GetUnsafe, so the index must still be valid in the
    /// system's collection. Because squared distances are non-negative, sorting by them gives the
    /// same order as sorting by real distance.
    /// </summary>
    private readonly struct AstronomicalRef
    {
        private readonly double _distance;
        private readonly int _index;

        public AstronomicalRef(int lookupIndex, double distanceSquared)
        {
            _index = lookupIndex;
            _distance = distanceSquared;
        }

        public Astronomical Get(CelestialSystem system)
        {
            return system._all.GetUnsafe(_index);
        }

        public T Get<T>(CelestialSystem system) where T : Astronomical
        {
            return system._all.GetUnsafe(_index) as T;
        }

        public static int CompareByDistance(AstronomicalRef a, AstronomicalRef b)
        {
            return a._distance.CompareTo(b._distance);
        }

        public static int CompareByDistanceDesc(AstronomicalRef a,
            AstronomicalRef b)
        {
            return b._distance.CompareTo(a._distance);
        }
    }

    /// <summary>
    /// Only IOrbiter bodies whose Parent is null become top-level branches; any body that is not an
    /// IOrbiter is left out at the top level.
    /// </summary>
    public void PrintCelestialTree()
    {
        TreeString tree = TreeString.Node($"system '{Id}'");
        foreach (var body in _all.AsSpan())
        {
            if (body is not IOrbiter { Parent: null }) continue;
            body.AppendTo(tree);
        }

        tree.ToConsole();
    }

    /// <summary>
    /// Works in two phases. With a controlled vehicle, its own flight-plan patches and burn plan
    /// are tested first, and any hit there wins outright over every other orbit. Otherwise every
    /// eligible vehicle and celestial orbit competes: marker hits take priority over plain orbit
    /// hits, and IsBetterThan decides between hits of the same kind.
    /// </summary>
    public void SetNearestOrbitPoint()
    {
        var viewport = Program.MainViewport;

        CelestialPosition? nearestDist = null;
        IOrbiter nearestObject = null;
        var nearestIsMarker = false;

        var camera = viewport.GetCamera();
        var viewportPosition = viewport.Position;
        // Mouse position relative to the viewport origin, which is the space passed to every hit
        // test below.
        var mousePosScreen = ImGui.GetIO().MousePos - viewportPosition;

        // 1. Handle vehicle mode
        if (ControlledVehicle != null)
        {
            var vehicle = ControlledVehicle;
            var orbits = vehicle.FlightPlan.Patches;

            // Patches are walked from last to first, and i == 0 flags the first patch. The fixed
            // 0.025f grab value here differs from the per-orbiter GetGrabRadiusPercent used in
            // phase two.
            for (var i = orbits.Count; i-- > 0;)
            {
                var patchedConic = orbits[i];
                if (!Astronomical.ShouldDrawUiOrLines(patchedConic.PrimaryBody, viewport, patchedConic.Orbit))
                    continue;

                if (!patchedConic.Orbit.GetNearestPosition(viewport, mousePosScreen, patchedConic,
                        out var currentNearestOrbitPoint, i == 0, 0.025f)) continue;

                // Both radii are the vehicle's own, since every candidate in this phase belongs to
                // it.
                if (currentNearestOrbitPoint.HasValue && currentNearestOrbitPoint.Value.IsBetterThan(camera,
                        mousePosScreen, nearestDist, vehicle.MeanRadius, vehicle.MeanRadius))
                    nearestDist = currentNearestOrbitPoint;
            }


            CelestialPosition? burnPosition = null;
            if (vehicle.FlightComputer.BurnPlan.GetNearestOrbitPoint(viewport, mousePosScreen, ref burnPosition))
                if (burnPosition.HasValue && burnPosition.Value.IsBetterThan(camera, mousePosScreen, nearestDist,
                        vehicle.MeanRadius, vehicle.MeanRadius))
                    nearestDist = burnPosition;

            // early out since we are in vehicle mode
            if (nearestDist.HasValue)
            {
                NearestOrbitPoint = nearestDist;
                NearestOrbitPointObject = vehicle;
                return;
            }
        }

        // 2. Handle non-vehicle mode or vehicle marker did not win
        var span = _all.AsSpan();
        // Phase two is reached when no vehicle is controlled or when its plans had no hit, so
        // nearestDist is null here in both cases.
        for (var i = 0; i < span.Length; i++)
        {
            var astronomical = span[i];

            if (astronomical is not IOrbiter orbiter) continue;
            var celestial = astronomical as Celestial;
            var vehicle = astronomical as Vehicle;

            var controlledVehicle = ReferenceEquals(orbiter, ControlledVehicle);

            // Stars are never hover targets, and only Celestial and Vehicle orbiters are handled.
            if (astronomical is StellarBody || (celestial == null && vehicle == null)) continue;
            // Bodies flagged CursorHoverHit are skipped, except the controlled vehicle, which is
            // tested even when hovered.
            if (astronomical.CursorHoverHit && !controlledVehicle) continue;

            // vehicle check
            if (vehicle != null)
            {
                // A vehicle with a hidden orbit is still tested when it is the controlled
                // vehicle's target.
                if (!vehicle.ShowOrbit && !vehicle.TargetOfControlledVehicle) continue;

                for (var j = vehicle.FlightPlan.Patches.Count; j-- > 0;)
                {
                    var patch = vehicle.FlightPlan.Patches[j];
                    if (!Astronomical.ShouldDrawUiOrLines(patch.PrimaryBody, viewport, patch.Orbit)) continue;

                    if (!patch.Orbit.GetNearestPosition(viewport, mousePosScreen, patch,
                            out var vehicleOrbitPosition, j == 0,
                            BurnContextMenu.GetGrabRadiusPercent(orbiter))) continue;
                    // isMarker comes from the flight plan's HoveredMarker state rather than from
                    // this patch, so every patch of a vehicle with a hovered marker competes as a
                    // marker hit.
                    var isMarker = vehicle.FlightPlan.HoveredMarker;
                    if (!vehicleOrbitPosition.HasValue || !WinsOrbitHover(isMarker, nearestIsMarker,
                            vehicleOrbitPosition.Value, nearestDist, camera, mousePosScreen,
                            vehicle.MeanRadius, nearestObject?.MeanRadius ?? 0))
                        continue;
                    nearestIsMarker = isMarker;
                    nearestDist = vehicleOrbitPosition;
                    nearestObject = orbiter;
                }

                // burn check
                CelestialPosition? vehicleBurnPosition = null;
                var burnHovered = vehicle.FlightComputer.BurnPlan.IsHovered();
                // When GetNearestOrbitPoint finds nothing, this vehicle's checks also end here.
                if ((nearestIsMarker && !burnHovered) ||
                    !vehicle.FlightComputer.BurnPlan.GetNearestOrbitPoint(viewport, mousePosScreen,
                        ref vehicleBurnPosition))
                    continue; // Vehicle marker is hovered and not in burnMode, do not check for burnPlan

                if (!vehicleBurnPosition.HasValue || !WinsOrbitHover(burnHovered, nearestIsMarker,
                        vehicleBurnPosition.Value, nearestDist, camera, mousePosScreen,
                        vehicle.MeanRadius, nearestObject?.MeanRadius ?? 0))
                    continue;
                // A hovered burn plan counts as a marker hit, so it beats any plain orbit point
                // found so far.
                nearestIsMarker = burnHovered;
                nearestDist = vehicleBurnPosition;
                nearestObject = vehicle;
            }

            // celestial check
            else if (celestial != null)
            {
                // Skipped only when the orbit is hidden and the body is also not targeted.
                if (celestial is { ShowOrbit: false, TargetOfControlledVehicle: false })
                    continue;
                if (!Astronomical.ShouldDrawLines((Astronomical)celestial, viewport, celestial.Orbit)) continue;

                // Once a marker hit is held, celestial orbits can no longer win, so they are
                // skipped after the hit test.
                if (!celestial.Orbit.GetNearestPosition(viewport, mousePosScreen, null, out var celestialOrbitPosition,
                        false,
                        BurnContextMenu.GetGrabRadiusPercent(celestial)) || nearestIsMarker) continue;
                // Celestials never carry marker priority, so IsBetterThan alone decides for them.
                if (!celestialOrbitPosition.HasValue || !celestialOrbitPosition.Value.IsBetterThan(camera,
                        mousePosScreen, nearestDist, celestial.MeanRadius, nearestObject?.MeanRadius ?? 0))
                    continue;
                nearestDist = celestialOrbitPosition;
                nearestObject = celestial;
            }
        }

        // Written even when null, which clears the previous call's hover.
        NearestOrbitPoint = nearestDist;
        NearestOrbitPointObject = nearestObject;
    }


    /// <summary>
    /// A marker hit always beats a non-marker hit regardless of distance, and IsBetterThan decides
    /// only when both or neither are markers. For example, a marker candidate against a non-marker
    /// selection returns true, and the reverse returns false.
    /// </summary>
    private static bool WinsOrbitHover(bool candidateHoversMarker, bool selectedHoversMarker,
        in CelestialPosition candidate, CelestialPosition? selected,
        Camera camera, float2 mousePosScreen,
        double candidateRadius, double selectedRadius)
    {
        if (candidateHoversMarker != selectedHoversMarker)
            return candidateHoversMarker;

        return candidate.IsBetterThan(camera, mousePosScreen, selected, candidateRadius, selectedRadius);
    }


    public void OnPreRender(Viewport inViewport)
    {
        foreach (var body in _all.AsSpan())
            body.OnPreRender(inViewport);

        // Runs after every body's prerender.
        TransferPlanner.OnPreRender(inViewport);
    }

    public void OnDrawUi(Viewport inViewport)
    {
        foreach (var body in _all.AsSpan())
            body.OnDrawUi(inViewport);
    }

    /// <summary>
    /// Only Celestial and Vehicle bodies get render data; other Astronomical types are skipped.
    /// </summary>
    public void UpdateRenderData(Viewport viewport, int frameIndex)
    {
        foreach (var body in _all.AsSpan())
            if (body is Celestial celestial)
                celestial.UpdateRenderData(viewport, frameIndex);
            else if (body is Vehicle vehicle)
                vehicle.UpdateRenderData(viewport, frameIndex);
    }

    /// <summary>
    /// Returns null when no valid body qualifies. A body qualifies when its centre distance minus
    /// MeanRadius is below the current bound, and the bound then becomes the centre distance. For
    /// example, with a limit of 8.0e7, body A at 5.0e7 with radius 1.0e7 passes (4.0e7) and the
    /// bound becomes 5.0e7; body B at 5.5e7 with radius 1.0e7 then passes too (4.5e7).
    /// </summary>
    public Astronomical GetNearbyAstronomical(Transform3D origin,
        Func<Astronomical, bool> validCheck,
        double nearbyDistance = 8.0e7)
    {
        Astronomical closestAstro = null;
        var closestDistance = nearbyDistance;
        foreach (var body in _all.AsSpan())
        {
            if (!validCheck(body)) continue;

            var dist = (origin.PositionEcl - body.GetPositionEcl()).Length();
            if (dist - body.MeanRadius >= closestDistance) continue;
            closestAstro = body;
            closestDistance = dist;
        }

        return closestAstro;
    }

    /// <summary>
    /// Returns the first StellarBody the collection yields, or null when there is none.
    /// </summary>
    public StellarBody GetWorldSun()
    {
        foreach (var body in _all.OfType<StellarBody>())
            return body;
        return null;
    }

    /// <summary>
    /// Passes state into each call so the delegate does not need to capture it.
    /// </summary>
    public void ForEach<T>(Action<Astronomical, T> func, T state)
    {
        foreach (var body in _all.AsSpan())
            func(body, state);
    }

    public void ForEach(Action<Astronomical> func)
    {
        foreach (var body in _all.AsSpan())
            func(body);
    }

    public void DrawCelestialWindows(Viewport inViewPort)
    {
        foreach (var celestial in _all.OfType<Celestial>())
            celestial.DrawCelestialWindow(inViewPort);

        foreach (var vehicle in _all.OfType<Vehicle>())
            vehicle.DrawCelestialWindow(inViewPort);
    }

    /// <summary>
    /// Only vehicles are written, and celestial bodies are not. SerializeLocalIdData runs in a
    /// second loop, after every vehicle record has been added, so each vehicle receives the
    /// complete list.
    /// </summary>
    public CelestialSystemData SerializeSave()
    {
        var data = new CelestialSystemData
        {
            Id = new SerializedReference(Id)
        };

        foreach (var vehicle in _all.OfType<Vehicle>())
            if (vehicle is KittenEva kitten)
            {
                var kittenData = kitten.SerializeSave();
                data.Vehicles.Add(kittenData);
            }
            else
            {
                var vehicleData = vehicle.SerializeSave();
                data.Vehicles.Add(vehicleData);
            }

        foreach (var vehicle in _all.OfType<Vehicle>()) vehicle.SerializeLocalIdData(data.Vehicles);

        return data;
    }

    /// <summary>
    /// Parents are looked up among bodies that already exist, so the template tree must be built
    /// first. Records whose parent is missing or cannot hold children are logged and skipped. The
    /// second pass resolves targets and control parts, which may point at vehicles created anywhere
    /// in the first pass.
    /// </summary>
    public void DeserializeSave(CelestialSystemData system)
    {
        // First pass: create all vehicles and attach to parents
        foreach (var vehicleData in system.Vehicles)
        {
            var parent = Get(vehicleData.ParentBody.Id);
            if (parent == null)
            {
                DefaultCategory.Log.Error($"Failed to find parent '{vehicleData.ParentBody.Id}' when deserializing vehicle '{vehicleData.Id}'");
                continue;
            }

            if (parent is not IParentBody parentOrbitable)
            {
                DefaultCategory.Log.Error($"Parent '{vehicleData.ParentBody.Id}' of vehicle '{vehicleData.Id}' is not orbitable");
                continue;
            }

            // A non-empty Character marks a kitten record; any other record becomes a plain
            // vehicle.
            if (string.IsNullOrEmpty(vehicleData.Character))
            {
                var vehicle = Vehicle.CreateVehicleFromSaveGameData(this, vehicleData);
                parentOrbitable.Children.Add(vehicle);
            }
            else
            {
                var kitten = KittenEva.CreateKittenFromSaveData(this, vehicleData);
                parentOrbitable.Children.Add(kitten);
            }
        }

        // Second pass: restore targets and control parts
        foreach (var vehicleData in system.Vehicles)
        {
            // Lookups go through Universe.CurrentSystem instead of this instance, so this pass
            // finds vehicles only when this system is the current one.
            var vehicle = Universe.CurrentSystem?.Get(vehicleData.Id) as Vehicle;
            if (vehicle == null)
                continue;

            // Restore target vehicle and target part
            Vehicle targetVehicle = null;
            Part targetPart = null;

            if (!string.IsNullOrEmpty(vehicleData.TargetId))
                targetVehicle = Universe.CurrentSystem?.Get(vehicleData.TargetId) as Vehicle;

            // A TargetPartId of 0 skips part matching and leaves the vehicle as the only target.
            if (targetVehicle != null && vehicleData.TargetPartId != 0)
            {
                // Find target part data for matching
                VehicleData targetVehicleData = null;
                foreach (var vd in system.Vehicles)
                    if (vd.Id == vehicleData.TargetId)
                    {
                        targetVehicleData = vd;
                        break;
                    }

                if (targetVehicleData is { RootPartInstance: not null })
                {
                    // Match part by iterating
                    var partTree = new PartTreeIterator(targetVehicle.Parts.Root);
                    var saveTarget = new PartInstanceTreeIterator(targetVehicleData.RootPartInstance);

                    // The live part tree and the saved record tree are walked in step, so the n-th
                    // live part is paired with the n-th saved record. The match therefore depends
                    // on both trees having the same shape and visit order, and it stops when the
                    // saved tree runs out.
                    while (partTree.GetNextNode() is { } part)
                    {
                        if (saveTarget.GetNextNode() is not { } data)
                            break;
                        if (data.LocalInstanceId != vehicleData.TargetPartId)
                            continue;
                        targetPart = part;
                        break;
                    }
                }
            }

            vehicle.SetTarget(targetVehicle, targetPart);

            // Restore ControlPart and ControlConnector by matching saved IDs to actual
            // structures rather than relying on deserialization order
            if (vehicleData.ControlPartId > 0 && vehicleData.RootPartInstance != null)
            {
                // Uses the same paired walk as the target search. ControlPartId must be positive,
                // and an empty ControlConnectorId leaves the connector null.
                var partTree = new PartTreeIterator(vehicle.Parts.Root);
                var saveTarget = new PartInstanceTreeIterator(vehicleData.RootPartInstance);

                while (partTree.GetNextNode() is { } part)
                {
                    if (saveTarget.GetNextNode() is not { } data)
                        break;
                    if (data.LocalInstanceId != vehicleData.ControlPartId)
                        continue;

                    Part.Connector connector = null;
                    // ControlConnectorId must be non-null whenever a control part is restored,
                    // because its Length is read directly.
                    if (vehicleData.ControlConnectorId.Length > 0)
                        foreach (var conn in part.Connectors)
                            if (conn.Id == vehicleData.ControlConnectorId)
                            {
                                connector = conn;
                                break;
                            }

                    vehicle.SetControlPart(part, connector);
                    // Stops at the first match, so duplicate instance ids resolve to the earliest
                    // one in visit order.
                    break;
                }
            }

            // Kitten-specific: restore ladder attach or seat binding via post-state so
            // torso pose and ladder progress are both retained.
            if (vehicle is KittenEva kitten)
                kitten.RestoreLadderAttach(this, vehicleData, system.Vehicles);
        }

        DefaultCategory.Log.Debug($"loaded '{Id}' system with '{system.Vehicles.Count}' records updated");
    }

    /// <summary>
    /// Hashes the id and delegates to the hash overload.
    /// </summary>
    public bool Exists<T>(string id, out T body) where T : Astronomical
    {
        return Exists(KeyHash.Make(id.AsSpan()), out body);
    }

    /// <summary>
    /// Returns false, with body set to null, when the found body is not a T.
    /// </summary>
    public bool Exists<T>(KeyHash idHash, out T body) where T : Astronomical
    {
        var foundBody = Get(idHash);
        if (foundBody is T vehicle)
        {
            body = vehicle;
            return true;
        }

        body = null;
        return false;
    }

    /// <summary>
    /// Only Celestial bodies regenerate their lines here; vehicle orbit lines are left untouched.
    /// </summary>
    public void RegenerateOrbitLines()
    {
        foreach (var body in _all.OfType<Celestial>())
            body.RegenerateOrbitLines();
    }
}
