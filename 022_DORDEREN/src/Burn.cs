/*
 * Models one planned burn for a vehicle: a time, a delta-v in the VLF frame, and its own
 * FlightPlan predicted from the orbit of the patch it sits on. Edits from the gizmos and from the
 * ImGui fields do not change the flight computer directly. They are queued as BurnUpdateData in
 * InputEvents.BurnUpdateBuffer, and whatever drains that buffer applies them. Each frame, the
 * viewport Update lays out a sphere gizmo and two three-segment cone gizmos through UpdateGizmos,
 * then raycasts the cursor to pick a highlight. While the user holds a gizmo, dragging the sphere
 * slides the burn along its orbit, and dragging a cone feeds delta-v along one axis.
 * Parent-departure burns route velocity edits through a minimum-speed clamp into
 * ParentDepartureVelocityVlf, and CalculateTransferBurn turns them into a transfer plan.
 */
using System;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using static System.Math;

namespace DORDEREN;

public partial class Burn : IDisposable, IEquatable<Burn>, ICursorTarget
{
    /// <summary>
    /// Three axes, each paired with its opposite direction.
    /// </summary>
    public enum Axis { Prograde, Retrograde, Normal, Antinormal, Outward, Inward }
    public const ImGuiWindowFlags INFOBOX_FLAGS = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings;
    public const ImGuiInputTextFlags INFOBOX_INPUT_FLAGS = ImGuiInputTextFlags.CharsDecimal;
    /// <summary>
    /// Besides its name, this is used as the indent width of the burn editor window content.
    /// </summary>
    public const float GIZMO_HOVER_RADIUS = 12f;
    public const float GIZMO_DELETE_PILL_RADIUS_MULT = 4f;
    public const float BURN_ORBIT_MARKER_SIZE = 7f;
    /// <summary>
    /// Shared by every burn, because it is static. It scales the cone-drag delta-v rate and is the
    /// step of the ImGui number fields. The editor keeps it non-negative.
    /// </summary>
    public static double Multiplier = 10d;
    /// <summary>
    /// Blended at 50% into the colour of the hovered or grabbed segment.
    /// </summary>
    private static double4 GIZMO_HIGHLIGHT = new double4(1, 1, 1, 0.75);
    public static bool ShowDebugInfo;
    public readonly Vehicle Vehicle;
    /// <summary>
    /// After changing this, call Update(flightComputer) so the change is queued for recomputation.
    /// Every setter in this class does so.
    /// </summary>
    public UniverseTime Time;
    public double3 DeltaVVlf, ParentDepartureVelocityVlf;
    /// <summary>
    /// Set by CalculateTransferBurn to the solved departure time. The editor shows this instead of
    /// Time for parent-departure burns.
    /// </summary>
    public UniverseTime ParentDepartureTime;
    /// <summary>
    /// Duration of the post-burn patch found by CalculateTransferBurn. GizmoPositionLerp refuses to
    /// move the burn earlier than 1.2 times this value.
    /// </summary>
    public UniverseTime ParentDepartureTransitTime;
    public FlightPlan FlightPlan;
    public bool MarkedForDelete;
    /// <summary>
    /// Assigned only in CreateParentDeparture. For other burns it stays null despite the
    /// null-forgiving getter below, which lets Patch fall through to its fallbacks.
    /// </summary>
    private PatchedConic _parentDeparturePatch;
    private bool _parentDepartureBurn;
    public PatchedConic ParentDeparturePatch => _parentDeparturePatch!;
    /// <summary>
    /// Resolves in order: the stored departure patch, the patch the burn plan assigns to this burn,
    /// then the vehicle's first flight-plan patch.
    /// </summary>
    public PatchedConic Patch => ParentDeparturePatch ?? Vehicle.BurnPlan.TryGetBurnPatch(this) ?? Vehicle.FlightPlan.FirstPatch;
    public bool HasDeltaV => DeltaVVlf.LengthSquared() > 0;
    /// <summary>
    /// GizmoPositionLerp compares this against the time since periapsis of the orbit point under
    /// the cursor.
    /// </summary>
    public UniverseTime TimeSincePe => Patch.Orbit.GetTimeSincePeriapsisThisOrbit(Time);
    /// <summary>
    /// State vectors at Time are in the parent's CCI frame and are transformed into its CCE frame.
    /// UpdateGizmos places the gizmos from this position.
    /// </summary>
    public double3 PositionCce => Patch.Orbit.GetStateVectorsAt(Time).PositionCci.Transform(Patch.Orbit.Parent.GetCci2Cce());
    public Burn Previous => Vehicle.BurnPlan.PreviousBurn(Time);
    public bool ParentDepartureBurn => _parentDepartureBurn;
    public static Burn Create(OrbitPointCce point, double time,
        double3 deltaVVlf, PatchedConic patch, Vehicle vehicle) => new(point, time, deltaVVlf, patch, vehicle);
    /// <summary>
    /// The initializer and the following field assignment both run after the private constructor,
    /// which has already queued an update for this burn.
    /// </summary>
    public static Burn CreateParentDeparture(OrbitPointCce point, double time,
        double3 burnDeltaVVlf, double3 departureVelocityVlf, PatchedConic patch, Vehicle vehicle)
    {
        var burn = new Burn(point, time, burnDeltaVVlf, patch, vehicle)
        {
            _parentDepartureBurn = true,
            ParentDepartureVelocityVlf = departureVelocityVlf,
        };
        burn._parentDeparturePatch = patch;
        return burn;
    }
    /// <summary>
    /// Returns 0 when the vehicle's parent is not a Celestial. SetParentDepartureVelocityVlf treats
    /// 0 as "no minimum".
    /// </summary>
    public double ComputeMinimumParentDepartureSpeed()
    {
        if (Vehicle.Parent is not Celestial planet)
            return 0d;

        // Mass times the gravitational constant is the planet's gravitational
        // parameter (mu).
        return OrbitalTransfers.ComputeMinimumDepartureSpeed(planet.Mass * Constants.GRAVITATIONAL_CONSTANT, planet.SphereOfInfluence);
    }
    /// <summary>
    /// Departure speeds strictly between 0 and the minimum are never stored. A desired zero vector,
    /// or any speed at or above the minimum, is taken as given. A speed below the minimum is
    /// handled in one of two ways. If the current speed already meets the minimum, the velocity
    /// snaps to zero, so shrinking through the limit turns the departure off. Otherwise it jumps up
    /// to the minimum. Example: minimum 3000, current zero, desired (100,0,0) gives (3000,0,0). A
    /// later desired (2990,0,0) then gives zero.
    /// </summary>
    public void SetParentDepartureVelocityVlf(double3 desiredVlf)
    {
        var minimumSpeed = ComputeMinimumParentDepartureSpeed();
        var desiredLength = desiredVlf.Length();
        if (minimumSpeed > 0d && desiredLength > 0d && desiredLength < minimumSpeed)
        {
            if (ParentDepartureVelocityVlf.Length() >= minimumSpeed)
            {
                ParentDepartureVelocityVlf = double3.Zero;
                return;
            }

            // Direction from the current velocity toward the desired one. When the two are nearly
            // equal, the desired direction is used instead, so the result is not a zero vector.
            var searchRay = desiredVlf - ParentDepartureVelocityVlf;
            var searchDirection = (searchRay.IsNearlyZero() ? desiredVlf : searchRay).NormalizeOrZero();
            ParentDepartureVelocityVlf = searchDirection * minimumSpeed;
            return;
        }

        ParentDepartureVelocityVlf = desiredVlf;
    }

    /// <summary>
    /// Set each frame by the cursor raycast in Update. A segment index of -1 means no segment.
    /// </summary>
    public GenericGizmo? HighlightedGizmo = null;
    public int HighlightedGizmoSegmentIndex = -1;

    /// <summary>
    /// Read here to choose the drag mode: the sphere moves the burn in time, and a cone changes
    /// delta-v.
    /// </summary>
    public GenericGizmo? GrabbedGizmo = null;
    public int GrabbedGizmoSegmentIndex = -1;

    /// <summary>
    /// Keeps the last grabbed gizmo after release, so the release frame can tell a sphere click
    /// from a cone drag.
    /// </summary>
    public GenericGizmo? LastGrabbedGizmo = null;
    /// <summary>
    /// One segment marks the burn position. Each cone gizmo below has three segments, and index 0,
    /// 1 or 2 maps to the VLF X, Y or Z axis in the drag switch.
    /// </summary>
    private GenericGizmo SphereGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("Sphere"),   GenericGizmo.Static.GenericGizmoRenderData, 1);
    private GenericGizmo ConeGizmo   = new GenericGizmo(ModLibrary.Get<MeshReference>("ConeWithTailMesh"), GenericGizmo.Static.GenericGizmoRenderData, 3);

    private GenericGizmo ConeReverseGizmo = new GenericGizmo(ModLibrary.Get<MeshReference>("ConeMesh"), GenericGizmo.Static.GenericGizmoRenderData, 3);
    /// <summary>
    /// Reset to false every viewport Update just before a cone drag can set it. UpdateGizmos runs
    /// earlier in that same call, so it reads the previous frame's values.
    /// </summary>
    public bool IsGizmoHighlightReversed = false;
    public bool IsGizmoHighlightDeadzoned = false;
    /// <summary>
    /// Recomputed at the top of each viewport Update from Program.ActiveBurn. Cones are only laid
    /// out and raycast while this is true.
    /// </summary>
    public bool IsGizmoActive = false;
    public double GizmoActiveTime = 0d;
    public bool IgnoreNextRelease = false;
    private bool _showDeletePill;
    /// <summary>
    /// A release on the sphere deactivates the burn only if it comes more than this long after
    /// activation, so the activating click does not also deactivate it.
    /// </summary>
    const double DEACTIVATE_DELAY_SECONDS = 0.2;

    /// <summary>
    /// Time and cursor position at the first frame a gizmo is held. Both are cleared on release,
    /// together with HasDragged.
    /// </summary>
    public double? ClickTime = null;
    public double2 ClickCursorPositionScreen;
    public bool HasDragged = false;
    /// <summary>
    /// A sphere hold must last this long, and move past a small screen distance, before it counts
    /// as a drag.
    /// </summary>
    const double DRAG_DELAY_SECONDS = 0.05;

    /// <summary>
    /// Builds a fresh FlightPlan from the patch orbit, keyed by the vehicle hash. The impact margin
    /// is set to the vehicle's bounding radius, then the burn is queued for its first recompute.
    /// </summary>
    private Burn(OrbitPointCce point, double time, double3 deltaVVlf, PatchedConic patch, Vehicle vehicle)
    {
        Time = new(time);

        DeltaVVlf = deltaVVlf;
        Vehicle = vehicle;

        FlightPlan = new FlightPlan(patch.Orbit, vehicle.Hash);
        FlightPlan.ImpactClearanceMargin = vehicle.BoundingSphereRadiusBody;
        Update(vehicle.FlightComputer);

        IgnoreNextRelease = true;
    }

    /// <summary>
    /// The finalizer goes through Dispose, which suppresses further finalization and releases the
    /// three gizmos.
    /// </summary>
    ~Burn() => Dispose();
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        SphereGizmo.Dispose();
        ConeGizmo.Dispose();
        ConeReverseGizmo.Dispose();
    }

    /// <summary>
    /// Given a cone segment index, these return the other two. For example, 0 gives 1 and 2, 1
    /// gives 2 and 0, and 2 gives 0 and 1.
    /// </summary>
    public int GetConeGizmoOrthogonalSegmentIndex(int index) => (index + 1) % 3;
    public int GetOtherConeGizmoOrthogonalSegmentIndex(int index) => (index + 2) % 3;

    /// <summary>
    /// Only queues a recompute request with AddBurn false. The flight plan changes later, when the
    /// buffer is processed.
    /// </summary>
    public void Update(FlightComputer flightComputer)
    {
        InputEvents.BurnUpdateData data = new()
        {
            FlightComputer = flightComputer,
            Burn = this,
            AddBurn = false
        };

        InputEvents.BurnUpdateBuffer.Add(data);
    }

    /// <summary>
    /// Per-frame, per-viewport input handling. Gizmo layout comes first, then grab and release
    /// bookkeeping, then the cursor raycast, then the drag of whichever gizmo is held.
    /// </summary>
    public void Update(FlightComputer flightComputer, Viewport inViewport, double inDeltaTime)
    {
        double2 relativeCursorPositionScreen = ImGui.GetMousePos() - inViewport.Position;

        IsGizmoActive = Program.ActiveBurn == this;

        var camera = inViewport.GetCamera();

        #region Gizmo and interactions
        // In map view gizmos are always laid out. In other camera modes they are skipped when the
        // orbit's UI is not drawn, or when the vehicle's orbit is hidden and it is not the
        // controlled vehicle's target.
        if (Program.GetCameraMode() != CameraMode.Map && (!Astronomical.ShouldDrawUiOrLines(Patch.PrimaryBody, inViewport, Patch.Orbit) ||
                                      (!Vehicle.ShowOrbit && !Vehicle.TargetOfControlledVehicle)))
        {
            /* Do nothing so we don't process the gizmos */
        }
        else
        {
            UpdateGizmos(inViewport, relativeCursorPositionScreen);
        }

        // Layout above runs for every viewport, but interaction runs only in the viewport under
        // the cursor.
        if (Program.HoveredViewport != inViewport)
            return;

        if (GrabbedGizmo is not null)
        {
            LastGrabbedGizmo = GrabbedGizmo;

            // First frame of a hold. It records where and when the click began and activates the
            // burn for the rest of this frame if it was inactive.
            if (ClickTime is null)
            {
                if (!IsGizmoActive)
                {
                    IsGizmoActive = true;
                    GizmoActiveTime = Glfw.Time;
                }
                    
                ClickTime = Glfw.Time;
                ClickCursorPositionScreen = relativeCursorPositionScreen;
            }
        }

        if (GrabbedGizmo is null)
        {
            // On release after a plain click on the sphere, with no drag and past the activation
            // delay, the burn is deactivated for this frame's raycasts.
            if (LastGrabbedGizmo == SphereGizmo && !HasDragged &&
                ClickTime is not null &&
                GizmoActiveTime + DEACTIVATE_DELAY_SECONDS < Glfw.Time)
                IsGizmoActive = false;
            ClickTime = null;
            HasDragged = false;
        }

        // The cursor ray is built in ego space with a normalized direction, so the hit times from
        // the three raycasts can be compared.
        var ray                  = camera.ScreenToEgoRay(relativeCursorPositionScreen);
        ray.Direction            = ray.Direction.NormalizeOrZero();
        double nearestGizmoTime  = double.MaxValue;
        GenericGizmo? gizmoHit    = null;
        int           segmentHit  = -1;

        // The nearest hit wins. Comparisons are strict, so on an exact tie the gizmo tested first
        // keeps the hit. Cones can only be hit while the burn is active.
        if (IsGizmoActive && ConeGizmo.RaycastEgo(ray, inViewport, out var time, out var index) && time < nearestGizmoTime)
        {
            nearestGizmoTime = time;
            gizmoHit         = ConeGizmo;
            segmentHit       = index;
        }

        if (IsGizmoActive && ConeReverseGizmo.RaycastEgo(ray, inViewport, out time, out index) && time < nearestGizmoTime)
        {
            nearestGizmoTime = time;
            gizmoHit         = ConeReverseGizmo;
            segmentHit       = index;
        }

        if (SphereGizmo.RaycastEgo(ray, inViewport, out time, out index) && time < nearestGizmoTime)
        {
            nearestGizmoTime = time;
            gizmoHit         = SphereGizmo;
            segmentHit       = index;
        }

        HighlightedGizmo             = gizmoHit;
        HighlightedGizmoSegmentIndex = segmentHit;

        IsGizmoHighlightDeadzoned = false;
        IsGizmoHighlightReversed = false;

        if (GrabbedGizmo == SphereGizmo)
        {
            // Once a drag has started, every later frame slides the burn without rechecking the
            // threshold.
            if (HasDragged)
                GizmoPositionLerp(flightComputer, inViewport);
            else if (ClickTime is not null && ClickTime + DRAG_DELAY_SECONDS < Glfw.Time)
            {
                // Drag test: the NDC distance between click and cursor, with X scaled by the
                // aspect ratio so the distance is round on screen. With a 1080-pixel-high
                // viewport, 0.01 NDC is about 5.4 pixels.
                double3 prevBV = camera.ScreenToNdc(ClickCursorPositionScreen, 1);
                double3 curBV = camera.ScreenToNdc(relativeCursorPositionScreen, 1);
                double3 ndcDiff = prevBV - curBV;
                double aspect = (double)inViewport.Width / inViewport.Height;
                ndcDiff.X  *= aspect;

                var hasDragged = Sqrt(ndcDiff.X * ndcDiff.X + ndcDiff.Y * ndcDiff.Y) > 0.01;

                if (hasDragged)
                {
                    GizmoPositionLerp(flightComputer, inViewport);
                    HasDragged = true;
                }
            }
        }
        else if (GrabbedGizmo == ConeGizmo || GrabbedGizmo == ConeReverseGizmo)
        {
            // PerSegmentData is changed in place below, so the dragged arrow is drawn at the
            // cursor this frame.
            GenericGizmo.PerSegmentData[] entries           = GrabbedGizmo == ConeGizmo ? ConeGizmo.GetSegmentDataByViewport(inViewport) : ConeReverseGizmo.GetSegmentDataByViewport(inViewport);
            GenericGizmo.PerSegmentData[] oppositeEntries   = GrabbedGizmo == ConeGizmo ? ConeReverseGizmo.GetSegmentDataByViewport(inViewport) : ConeGizmo.GetSegmentDataByViewport(inViewport);

            // The grabbed arrow's ego position. If it or the cursor ray is degenerate, the frame
            // returns without changing delta-v.
            double3 directionD = entries        [GrabbedGizmoSegmentIndex].PositionEgo;
            double3 directionN = directionD.NormalizeOrZero();

            if (directionN.IsNearlyZero())
                return;

            double3 cameraRayNdc = camera.ScreenToNdc(relativeCursorPositionScreen, 1);
            double3 cameraRayEgo = camera.NdcToEgo(cameraRayNdc);
            double3 cameraRayN = cameraRayEgo.NormalizeOrZero();

            if (cameraRayN.IsNearlyZero())
                return;

            double3 otherDirection = oppositeEntries[GrabbedGizmoSegmentIndex].PositionEgo;
            double3 otherDirectionN = otherDirection.NormalizeOrZero();

            if (otherDirectionN.IsNearlyZero())
                return;

            // Of the two axes orthogonal to the grabbed one, the axis more aligned with the camera
            // forward vector becomes the plane normal. The plane then contains the grabbed axis
            // and faces the camera as squarely as it can.
            double3 cameraForwardEcl = camera.GetForwardEcl();

            double3 origin            = SphereGizmo.GetSegmentDataByViewport(inViewport)[0].PositionEgo;
            double3 originToDirection = directionD - origin;
            double3 originToDirectionN = originToDirection.NormalizeOrZero();

            var orthogonalSegmentIndex = GetConeGizmoOrthogonalSegmentIndex(GrabbedGizmoSegmentIndex);
            double3 orthogonalDirection = entries[orthogonalSegmentIndex].PositionEgo;
            double3 originToOrthogonalDirection = orthogonalDirection - origin;
            double3 originToOrthogonalDirectionN = originToOrthogonalDirection.NormalizeOrZero();
            var orthogonalPerpendiculariy = Abs(cameraForwardEcl.Dot(originToOrthogonalDirectionN));

            var otherOrthogonalSegmentIndex = GetOtherConeGizmoOrthogonalSegmentIndex(GrabbedGizmoSegmentIndex);
            double3 otherOrthogonalDirection = entries[otherOrthogonalSegmentIndex].PositionEgo;
            double3 otherOriginToOrthogonalDirection = otherOrthogonalDirection - origin;
            double3 otherOriginToOrthogonalDirectionN = otherOriginToOrthogonalDirection.NormalizeOrZero();
            var otherOrthogonalPerpendiculariy = Abs(cameraForwardEcl.Dot(otherOriginToOrthogonalDirectionN));


            double3 planeNormal = orthogonalPerpendiculariy >= otherOrthogonalPerpendiculariy ? originToOrthogonalDirectionN : otherOriginToOrthogonalDirectionN;

            // The ray starts at the ego origin. A ray parallel to the plane gives no intersection,
            // and the drag is marked deadzoned for this frame.
            if (!MathEx.RayPlaneIntersection(double3.Zero, cameraRayN, origin, planeNormal, out var t1))
            {
                IsGizmoHighlightDeadzoned = true;
                return;
            }

            var pointOnRay = cameraRayN * t1;

            double3 @out = entries[GrabbedGizmoSegmentIndex].PositionEgo;     // point on arrow
            double3 points   = pointOnRay;                                  // point on mouse ray
            double3 axis     = originToDirectionN;                          // unit vector from origin
            double3 delta    = points - @out;                 // mouse - arrow

            const double up = 100f;

            // Only the cursor's offset along the arrow's own axis counts. Motion across the axis
            // is discarded.
            var projData = double3.Dot(delta, axis) * axis;

            var arrowLength = originToDirection.Length();
            var projLen = projData.Length();
            // Clamps the offset to 100 arrow lengths. Example: arrow length 2 and an offset of 500
            // give projL 250, which is rescaled to length 200.
            var projL = projLen / arrowLength;
            
            if(projL > up)
            {
                projData = (projData * up) / projL;
            }

            double3 finalP;

            // Pulling back toward the origin does nothing until the cursor passes the opposite
            // arrow. Only the part beyond that arrow counts, and it moves the opposite arrow with
            // a reversed sign.
            if (double3.Dot(axis, projData) <= 0)
            {
                double3 towards0 = otherDirection - @out;

                if (projData.LengthSquared() < towards0.LengthSquared())
                {
                    IsGizmoHighlightDeadzoned = true;
                    return;
                }

                IsGizmoHighlightReversed = true;
                finalP = projData - towards0;
                oppositeEntries[GrabbedGizmoSegmentIndex].PositionEgo += finalP;
            }
            else
            {
                finalP = projData;
                entries[GrabbedGizmoSegmentIndex].PositionEgo += finalP;
            }

            // The rate grows with the 2.5th power of the pull in arrow lengths. Example: a pull of
            // 2 lengths, dt 1/60 and Multiplier 10 give about 5.657 × 10 / 60 ≈ 0.94 per frame.
            // The 100-length clamp caps it at 100000 × Multiplier per second.
            var perSegmentScale = finalP.Length() / arrowLength;
            var speed = Pow(perSegmentScale, 2.5) * inDeltaTime * Multiplier * (IsGizmoHighlightReversed ? -1 : 1);

            // The segment index selects the VLF axis, and the reverse cone flips the sign again.
            // With the reversed flag, grabbing a ConeReverseGizmo segment and pulling past the
            // other arrow adds positive delta-v.
            switch (GrabbedGizmoSegmentIndex)
            {
                case 0:
                    ApplyGizmoDeltaV(double3.UnitX * speed * (GrabbedGizmo == ConeGizmo ? 1 : -1));
                    break;
                case 1:
                    ApplyGizmoDeltaV(double3.UnitY * speed * (GrabbedGizmo == ConeGizmo ? 1 : -1));
                    break;
                case 2:
                    ApplyGizmoDeltaV(double3.UnitZ * speed * (GrabbedGizmo == ConeGizmo ? 1 : -1));
                    break;
            }
            // Queued every frame the drag produces a change. The early returns above skip this
            // call.
            Update(flightComputer);
        }
        #endregion Gizmo and interactions
    }

    /// <summary>
    /// Parent-departure burns edit the departure velocity through the minimum-speed clamp. Other
    /// burns add straight to DeltaVVlf.
    /// </summary>
    private void ApplyGizmoDeltaV(double3 offsetVlf)
    {
        if (ParentDepartureBurn)
            SetParentDepartureVelocityVlf(ParentDepartureVelocityVlf + offsetVlf);
        else
            DeltaVVlf += offsetVlf;
    }

    /// <summary>
    /// Writes the layout and colours of all gizmo segments for this viewport. The sphere is updated
    /// every call. Cones are rewritten only while the burn is active and either the cursor is near
    /// or a cone is held; this method does not clear them otherwise.
    /// </summary>
    public void UpdateGizmos(Viewport inViewport, double2 relativeCursorPosition)
    {
        Camera camera = inViewport.GetCamera();

        double3 originEgo = camera.EclToEgo(Patch.Orbit.Parent.GetPositionEclFromCce(PositionCce));

        // Gizmo size is 3% of the camera distance to the burn, so it grows with distance.
        double segmentScale = 0.03 * originEgo.Length(); // Not constant screen size

        double3 segmentScale3 = new double3(segmentScale, segmentScale, segmentScale);

        // Each cone sits two bounding radii, times the segment scale, out from the sphere along
        // the cone's own negative Z.
        double coneSize = ConeGizmo.Mesh.Get().BoundingSphereRadius;

        StateVectors stateVectorsAt = Patch.Orbit.GetStateVectorsAt(Time);
        // Rotation from the VLF frame to the parent CCE frame at the burn time. It falls back to
        // identity when none can be formed.
        var         orientation     = QuaternionEx.OrIdentity(stateVectorsAt.GetVlf2ParentCce(in Patch.Orbit));

        var segmentsSphere          = SphereGizmo.GetSegmentDataByViewport(inViewport);
        var segmentsCone            = ConeGizmo.GetSegmentDataByViewport(inViewport);
        var segmentsConeReverse     =  ConeReverseGizmo.GetSegmentDataByViewport(inViewport);

        segmentsSphere[0].PositionEgo = originEgo;
        segmentsSphere[0].Body2Cce  = orientation;
        segmentsSphere[0].Scale       = segmentScale3 * 0.5;
        segmentsSphere[0].Color       = new double4(1, 1, 0, 0.75);
        segmentsSphere[0].Active      = true;

        // An inactive burn draws its sphere at 75% size.
        if(!IsGizmoActive)
            segmentsSphere[0].Scale  *= 0.75;

        double3 relativeCursorPositionNdc = camera.ScreenToNdc(relativeCursorPosition, 1);
        double3 spherePositionNdc         = camera.EgoToNdcDouble(segmentsSphere[0].PositionEgo);
        double3 ndcDiff = relativeCursorPositionNdc - spherePositionNdc;
        double aspect = (double)inViewport.Width / inViewport.Height;
        ndcDiff.X *= aspect;

        // Cones open when the cursor is within 0.3 NDC of the sphere, using the same aspect
        // correction as the drag test.
        bool inRange = Sqrt(ndcDiff.X * ndcDiff.X + ndcDiff.Y * ndcDiff.Y) <= 0.3;


        if (IsGizmoActive && ((inRange && GrabbedGizmo == null) || GrabbedGizmo == ConeGizmo || GrabbedGizmo == ConeReverseGizmo))
        {
            // Each cone's rotation comes from turning the VLF orientation about one of its own
            // axes. Red, green and blue mark segments 0, 1 and 2, and the reverse arrows use the
            // same hues at quarter strength.
            segmentsCone[0].Body2Cce = doubleQuat.CreateFromAxisAngle(
                                         (-double3.UnitY).Transform(orientation), PI / 2)
                                     * orientation;

            segmentsCone[0].PositionEgo         = ((-double3.UnitZ).Transform(segmentsCone[0].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsCone[0].Scale               = segmentScale3;
            segmentsCone[0].Color               = new double4(1, 0, 0, 0.75);
            segmentsCone[0].Active              = true;

            segmentsConeReverse[0].Body2Cce       = doubleQuat.CreateFromAxisAngle(
                                         double3.UnitY.Transform(orientation), PI / 2)
                                     * orientation;

            segmentsConeReverse[0].PositionEgo    = ((-double3.UnitZ).Transform(segmentsConeReverse[0].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsConeReverse[0].Scale          = segmentScale3;
            segmentsConeReverse[0].Color          = new double4(0.25, 0, 0, 0.75);
            segmentsConeReverse[0].Active         = true;

            segmentsCone[1].Body2Cce              = doubleQuat.CreateFromAxisAngle(
                                         double3.UnitX.Transform(orientation), PI / 2)
                                     * orientation;

            segmentsCone[1].PositionEgo         = ((-double3.UnitZ).Transform(segmentsCone[1].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsCone[1].Scale               = segmentScale3;
            segmentsCone[1].Color               = new double4(0, 1, 0, 0.75);
            segmentsCone[1].Active              = true;

            segmentsConeReverse[1].Body2Cce       = doubleQuat.CreateFromAxisAngle(
                                         (-double3.UnitX).Transform(segmentsCone[1].Body2Cce), PI)
                                     * segmentsCone[1].Body2Cce;

            segmentsConeReverse[1].PositionEgo    = ((-double3.UnitZ).Transform(segmentsConeReverse[1].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsConeReverse[1].Scale          = segmentScale3;
            segmentsConeReverse[1].Color          = new double4(0, 0.25, 0, 0.75);
            segmentsConeReverse[1].Active         = true;

            segmentsCone[2].Body2Cce              = doubleQuat.CreateFromAxisAngle(
                                         (-double3.UnitY).Transform(orientation), PI) * orientation;

            segmentsCone[2].PositionEgo             = ((-double3.UnitZ).Transform(segmentsCone[2].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsCone[2].Scale                   = segmentScale3;
            segmentsCone[2].Color                   = new double4(0, 0, 1, 0.75);
            segmentsCone[2].Active                  = true;

            segmentsConeReverse[2].Body2Cce       = orientation;

            segmentsConeReverse[2].PositionEgo    = ((-double3.UnitZ).Transform(segmentsConeReverse[2].Body2Cce)) * coneSize * 2 * segmentScale + originEgo;
            segmentsConeReverse[2].Scale          = segmentScale3;
            segmentsConeReverse[2].Color          = new double4(0, 0, 0.25, 0.75);
            segmentsConeReverse[2].Active         = true;
        }


        // A held gizmo takes priority over a hovered one. PerSegmentData is a struct, so
        // highlighted is a copy taken after it was enlarged.
        GenericGizmo.PerSegmentData? highlighted = null;

        if (GrabbedGizmo == SphereGizmo) {
            segmentsSphere[GrabbedGizmoSegmentIndex].Color  = double4.Lerp(segmentsSphere[GrabbedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
            segmentsSphere[GrabbedGizmoSegmentIndex].Scale *= 1.1;
            highlighted = segmentsSphere[GrabbedGizmoSegmentIndex];
        }
        else if (GrabbedGizmo == null && HighlightedGizmo == SphereGizmo){
            segmentsSphere[HighlightedGizmoSegmentIndex].Color  = double4.Lerp(segmentsSphere[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
            segmentsSphere[HighlightedGizmoSegmentIndex].Scale *= 1.1;
            highlighted = segmentsSphere[HighlightedGizmoSegmentIndex];
        }
        else if ((GrabbedGizmo == ConeGizmo || GrabbedGizmo == ConeReverseGizmo) && !IsGizmoHighlightDeadzoned)
        {
            var arr = segmentsCone;
            // During a reversed pull the opposite arrow is the one moving, so the highlight
            // follows that arrow's array.
            if (GrabbedGizmo == ConeGizmo && IsGizmoHighlightReversed || GrabbedGizmo == ConeReverseGizmo && !IsGizmoHighlightReversed)
            {
                arr = segmentsConeReverse;
            }
            arr[GrabbedGizmoSegmentIndex].Color  = double4.Lerp(arr[GrabbedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
            arr[GrabbedGizmoSegmentIndex].Scale *= 1.1;
            highlighted = arr[GrabbedGizmoSegmentIndex];
        }
        else if (GrabbedGizmo == null && (HighlightedGizmo == ConeGizmo || HighlightedGizmo == ConeReverseGizmo))
        {
            var arr = segmentsCone;
            if (HighlightedGizmo == ConeReverseGizmo)
            {
                arr = segmentsConeReverse;
            }
            arr[HighlightedGizmoSegmentIndex].Color  = double4.Lerp(arr[HighlightedGizmoSegmentIndex].Color, GIZMO_HIGHLIGHT, 0.5);
            arr[HighlightedGizmoSegmentIndex].Scale *= 1.1;
            highlighted = arr[HighlightedGizmoSegmentIndex];
        }

        // Segments are matched against the highlighted copy by position, because it is a copy.
        // Every other segment is shrunk to 75%.
        if (highlighted != null)
        {
            for (int j = segmentsCone.Length; j-- > 0;)
            {
                if ((segmentsCone[j].PositionEgo - highlighted.Value.PositionEgo).IsNearlyZero())
                    continue;
                segmentsCone[j].Scale *= 0.75;
            }
            
            for (int j = segmentsConeReverse.Length; j-- > 0;)
            {
                if ((segmentsConeReverse[j].PositionEgo - highlighted.Value.PositionEgo).IsNearlyZero())
                    continue;
                segmentsConeReverse[j].Scale *= 0.75;
            }

            if (!(segmentsSphere[0].PositionEgo - highlighted.Value.PositionEgo).IsNearlyZero())
                segmentsSphere[0].Scale *= 0.75;
        }
        else if(IsGizmoHighlightDeadzoned)
        {
            for (int j = segmentsCone.Length; j-- > 0;)
            {
                segmentsCone[j].Scale *= 0.75;
            }

            for (int j = segmentsConeReverse.Length; j-- > 0;)
            {
                segmentsConeReverse[j].Scale *= 0.75;
            }
        }
    }

    /// <summary>
    /// Returns what DrawDeletePill returns. The debug window is drawn only while ShowDebugInfo is
    /// set, and its close button clears that flag through the ref.
    /// </summary>
    public bool DrawUi(FlightComputer flightComputer, Vehicle vehicle, Viewport inViewport)
    {
        float2 mousePosition = ImGui.GetIO().MousePos - inViewport.Position;
        bool result = DrawDeletePill(flightComputer, inViewport, mousePosition);


        if (ShowDebugInfo)
        {
            var viewportPtr = ImGui.GetMainViewport();
            // The window is placed 500 by 10 pixels from the main viewport corner only when it
            // appears, so the user can move it afterwards.
            var pos = viewportPtr.Pos + new float2(500, 10);
            var flags = ImGuiCond.Appearing;
            ImGui.SetNextWindowPos(pos, flags, default);

            if(ImGui.Begin("Gizmo"u8, ref ShowDebugInfo, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoSavedSettings))
            {
                ImGuiHelper.DrawTextWidget("MousePos", mousePosition.ToString());
                ImGuiHelper.DrawTextWidget("HighlightedGizmo", HighlightedGizmo?.ToString() ?? "None");
                ImGuiHelper.DrawTextWidget("HighlightedGizmoIndex", HighlightedGizmoSegmentIndex.ToString());
                ImGuiHelper.DrawTextWidget("GrabbedGizmo", GrabbedGizmo?.ToString() ?? "None");
                ImGuiHelper.DrawTextWidget("GrabbedGizmoIndex", GrabbedGizmoSegmentIndex.ToString());
                ImGuiHelper.DrawTextWidget("LastGrabbedGizmo", LastGrabbedGizmo?.ToString() ?? "None");
                Span<char> span4 = stackalloc char[128];
                // Seconds from now until the burn. It is negative once the burn time has passed.
                var x = Time.Seconds() - Universe.GetElapsedTime().Seconds();
                ImGuiHelper.DrawTextWidget("Time Until", TimeSpanReference.ToNearest(x, span4));
                ImGuiHelper.DrawTextWidget("GameTime", Time.Seconds().ToString("N2"));

                if (DeltaVVlf != double3.Zero && ImGui.TreeNode("DeltaV [VLF]"u8))
                {
                    // The three labels name the VLF components X, Y and Z as Prograde, Normal and
                    // Outward.
                    ImGuiHelper.DrawTextWidget("Prograde", DistanceReference.ToNearestPerSecond(DeltaVVlf.X, span4));
                    ImGuiHelper.DrawTextWidget("Normal", DistanceReference.ToNearestPerSecond(DeltaVVlf.Y, span4));
                    ImGuiHelper.DrawTextWidget("Outward", DistanceReference.ToNearestPerSecond(DeltaVVlf.Z, span4));
                    ImGui.TreePop();
                }

                if (DeltaVVlf != double3.Zero && ImGui.TreeNode("BurnVelocity [ORB]"u8))
                {
                    // This shows the orbital velocity at the burn time in the ORB frame, not the
                    // burn delta.
                    StateVectors stateVectorsAt = Patch.Orbit.GetStateVectorsAt(Time);
                    double3 vector = stateVectorsAt.VelocityCci.Transform(Patch.Orbit.GetParentCci2Orb());
                    ImGuiHelper.DrawTextWidget("X", DistanceReference.ToNearestPerSecond(vector.X, span4));
                    ImGuiHelper.DrawTextWidget("Y", DistanceReference.ToNearestPerSecond(vector.Y, span4));
                    ImGuiHelper.DrawTextWidget("Z", DistanceReference.ToNearestPerSecond(vector.Z, span4));
                    ImGui.TreePop();
                }
            }
            ImGui.End();
        }

        return result;
    }

    /// <summary>
    /// Uses the sphere's ego position for this viewport. It fails when that segment is inactive or
    /// its screen projection has NaN coordinates.
    /// </summary>
    public bool TryGetNodeScreenPosition(Viewport viewport, out float2 screenPos)
    {
        screenPos = default;
        var segment = SphereGizmo.GetSegmentDataByViewport(viewport)[0];
        if (!segment.Active) return false;

        var pos = viewport.GetCamera().EgoToScreen(segment.PositionEgo, true);
        if (float.IsNaN(pos.X) || float.IsNaN(pos.Y)) return false;

        screenPos = pos;
        return true;
    }


    /// <summary>
    /// Editor body for one burn. Parent-departure burns are hidden when showParentBurn is false.
    /// For them, time is shown from ParentDepartureTime, and the velocity fields edit the departure
    /// velocity rather than DeltaVVlf.
    /// </summary>
    public void DrawBurnEditorWindowContent(Vehicle vehicle, FlightComputer flightComputer, bool allowTimeChanges = true, bool showParentBurn = true)
    {
        if (!showParentBurn && ParentDepartureBurn)
            return;

        Span<char> span = stackalloc char[128];

        ImGui.Indent(GIZMO_HOVER_RADIUS);
        var timePeriapsisOrSoi = ParentDepartureBurn ? ParentDepartureTime : Time;


        ImGui.Text("Game Time");
        ImGui.SameLine(120, -1);
        ImGui.Text(TimeSpanReference.ToNearest(timePeriapsisOrSoi, span));
        ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
        ImGui.Text(" ");
        ImGui.Text("Time To");
        ImGui.SameLine(120, -1);
        ImGui.Text(TimeSpanReference.ToNearest(timePeriapsisOrSoi.Seconds() - Universe.GetElapsedTime().Seconds(), span));
        ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
        ImGui.Text(" ");
        ImGui.Text("Delta-V");
        ImGui.SameLine(120, -1);
        var spanBuilder = new Core.SpanBuilder(span);
        spanBuilder.Append(DistanceReference.ToNearest(DeltaVVlf.Length(), span));
        spanBuilder.Append("/s");
        ImGui.Text(spanBuilder);
        ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
        ImGui.Text(" ");

        ImGui.Separator();

        // Deletion is queued through the buffer, so the burn stays alive for the rest of this
        // frame.
        if (ConsoleWidgets.DangerButton("DELETE BURN"))
        {
            InputEvents.BurnUpdateData data = new()
            {
                Burn = this,
                FlightComputer = flightComputer,
                DeleteBurn = true,
            };
            InputEvents.BurnUpdateBuffer.Add(data);
        }

        ImGui.Separator();
        if (ParentDepartureBurn)
        {
            var moveText = ParentDepartureBurn ? "MAKE VEHICLE TRANSFER FLIGHTPLAN" : "MOVE TO VEHICLE FLIGHTPLAN";
            if (ConsoleWidgets.Button(moveText))
                MoveClicked(vehicle);

            // These rows show the computed transfer delta-v, while the input fields below edit
            // ParentDepartureVelocityVlf.
            ImGui.Text("Departure Prograde");
            ImGui.SameLine(190, -1);
            spanBuilder = new Core.SpanBuilder(span);
            spanBuilder.Append(DistanceReference.ToNearest(DeltaVVlf.X, span));
            spanBuilder.Append("/s");
            ImGui.Text(spanBuilder);
            ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
            ImGui.Text(" ");

            ImGui.Text("Departure Normal");
            ImGui.SameLine(170, -1);
            spanBuilder = new Core.SpanBuilder(span);
            spanBuilder.Append(DistanceReference.ToNearest(DeltaVVlf.Y, span));
            spanBuilder.Append("/s");
            ImGui.Text(spanBuilder);
            ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
            ImGui.Text(" ");

            ImGui.Text("Departure Outward");
            ImGui.SameLine(170, -1);
            spanBuilder = new Core.SpanBuilder(span);
            spanBuilder.Append(DistanceReference.ToNearest(DeltaVVlf.Z, span));
            spanBuilder.Append("/s");
            ImGui.Text(spanBuilder);
            ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
            ImGui.Text(" ");
            ImGui.Text(" ");
        }


        if (allowTimeChanges)
        {
            // ButtonRepeat lets a held arrow button fire repeatedly, stepping one orbital period
            // per repeat.
            ImGui.PushItemFlag(ImGuiItemFlags.ButtonRepeat, true);
            ImGui.Text("Add/Del Period");
            ImGui.SameLine(offset_from_start_x: 0, spacing: -1);

            if (ImGui.ArrowButton("##leftPeriod"u8, ImGuiDir.Left))
                MinusClicked(flightComputer);
            ImGui.SameLine(0, 15);
            if (ImGui.ArrowButton("##rightPeriod"u8, ImGuiDir.Right))
                PlusClicked(flightComputer);
            ImGui.SameLine(offset_from_start_x: 0, spacing: -1);
            ImGui.PopItemFlag();
            ImGui.Text(" ");
        }

        ImGui.PushItemFlag(ImGuiItemFlags.ButtonRepeat, true);
        ImGui.Text("Multiplier");
        ImGui.SameLine(120, -1);

        if (ImGui.ArrowButton("##leftModifier"u8, ImGuiDir.Left))
            Multiplier = Max(Multiplier - 1, 0);
        ImGui.SameLine(0, 15);
        if (ImGui.ArrowButton("##rightModifier"u8, ImGuiDir.Right))
            Multiplier++;
        ImGui.PopItemFlag();

        ImGui.SameLine(offset_from_start_x: 0, spacing: -1);

        ImGui.SetNextItemWidth(70);
        if (ImGui.InputDouble("x##multiplier"u8, ref Multiplier, step: 0, step_fast: 0, display_formatter: default, flags: ImGuiInputTextFlags.CharsDecimal))
        {
            Multiplier = Abs(Multiplier);
        }


        ImGui.PushItemWidth(200);

        // Copies are edited, and a change is written back only when InputDouble reports one. The
        // field's step buttons step by Multiplier.
        var dvX = ParentDepartureBurn ? ParentDepartureVelocityVlf.X : DeltaVVlf.X;
        var dvY = ParentDepartureBurn ? ParentDepartureVelocityVlf.Y : DeltaVVlf.Y;
        var dvZ = ParentDepartureBurn ? ParentDepartureVelocityVlf.Z : DeltaVVlf.Z;
        var time = Time.Seconds();

        ImGui.Text("Prograde");
        ImGui.SameLine(120, -1);
        if (ImGui.InputDouble("m/s##inputX"u8, ref dvX, Multiplier, step_fast: 0.0, display_formatter: default, flags: ImGuiInputTextFlags.CharsDecimal))
        {
            // For parent-departure burns the typed value may be replaced by zero or the minimum
            // speed, so the shown field can jump.
            if (ParentDepartureBurn)
                SetParentDepartureVelocityVlf(new double3(dvX, ParentDepartureVelocityVlf.Y, ParentDepartureVelocityVlf.Z));
            else
                DeltaVVlf = new double3(dvX, DeltaVVlf.Y, DeltaVVlf.Z);
            Update(flightComputer);
        }
        ImGui.Text("Normal");
        ImGui.SameLine(120, -1);
        if (ImGui.InputDouble("m/s##inputY"u8, ref dvY, Multiplier, step_fast: 0.0, display_formatter: default, flags: ImGuiInputTextFlags.CharsDecimal))
        {
            if (ParentDepartureBurn)
                SetParentDepartureVelocityVlf(new double3(ParentDepartureVelocityVlf.X, dvY, ParentDepartureVelocityVlf.Z));
            else
                DeltaVVlf = new double3(DeltaVVlf.X, dvY, DeltaVVlf.Z);
            Update(flightComputer);
        }
        ImGui.Text("Outward");
        ImGui.SameLine(120, -1);
        if (ImGui.InputDouble("m/s##inputZ"u8, ref dvZ, Multiplier, step_fast: 0.0, display_formatter: default, flags: ImGuiInputTextFlags.CharsDecimal))
        {
            if (ParentDepartureBurn)
                SetParentDepartureVelocityVlf(new double3(ParentDepartureVelocityVlf.X, ParentDepartureVelocityVlf.Y, dvZ));
            else
                DeltaVVlf = new double3(DeltaVVlf.X, DeltaVVlf.Y, dvZ);
            Update(flightComputer);
        }

        if (allowTimeChanges)
        {
            ImGui.Text("Time");
            ImGui.SameLine(120, -1);

            // The time entered here is not checked against the patch start, unlike MinusClicked.
            if (ImGui.InputDouble("Secs##Time"u8, ref time, Multiplier, step_fast: 0.0, display_formatter: default, flags: ImGuiInputTextFlags.CharsDecimal))
            {
                Time = new UniverseTime(time);
                Update(flightComputer);
            }
        }

        #region Target related infos
        if (vehicle.Target is not null)
        {
            ImGuiHelper.DrawTextWidget("Current Target:", vehicle.Target.Id!, Color.White.AsByte4, Color.White.AsByte4);

            if (FlightPlan.Patches.Count > 0)
            {
                // Angle in degrees between the orbit normals of the burn's patch and the target's
                // orbit. SafeAcos is given the dot product of the normalized normals.
                var burnOrbitNormal = Patch.GetOrbitNormalCci();
                var vehicleOrbitNormal = vehicle.Target.Orbit.GetOrbitNormalCci();
                var orbitInclination = MathEx.SafeAcos(double3.Dot(vehicleOrbitNormal.Normalized(), burnOrbitNormal.Normalized())) * (180d / PI);

                ImGuiHelper.DrawTextWidget("Burn Relative Inclination:", $"{orbitInclination:N2}°", Color.White.AsByte4, Color.White.AsByte4);
            }
            else if (Patch.TargetData is { } target)
            {
                ImGuiHelper.DrawTextWidget("Relative Inclination:", $"{target.RelativeInclination:N2}°", Color.White.AsByte4, Color.White.AsByte4);
            }
        }
        #endregion
    }

    /// <summary>
    /// One collapsing header per burn and one per patch. The text after "###" sets the ImGui ID, so
    /// burn time and patch index keep headers distinct while the visible label stays short.
    /// </summary>
    public void DrawBurnPatchWindow(FlightComputer flightComputer, bool statex)
    {
        ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns;
        Span<char> span = stackalloc char[128];

        Core.SpanBuilder spanBuilder = new(span);
        spanBuilder.Append("Burn###Burn");
        spanBuilder.Append(Time.Seconds());

        if (ImGui.CollapsingHeader(spanBuilder, flags))
        {
            ImGuiHelper.DrawTextWidget("Burn FlightPlan Expires at:"u8, TimeSpanReference.ToNearest(FlightPlan.ExpiryGameTime, span));
            DrawBurnInfo(flightComputer);

            try
            {
                for (int i = 0; i < FlightPlan.Patches.Count; i++)
                {
                    var patch = FlightPlan.Patches[i];
                    Core.SpanBuilder patchBuilder = new(span);
                    patchBuilder.Append("Patch '");
                    patchBuilder.Append(i);
                    patchBuilder.Append("'###Burn");
                    patchBuilder.Append(Time.Seconds());
                    patchBuilder.Append("Patch");
                    patchBuilder.Append(i);

                    if (ImGui.CollapsingHeader(patchBuilder, flags))
                    {
                        patch.DrawPatchInfo();
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }
            catch (Exception ex)
            {
                DefaultCategory.Log.Error(ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Unlike the DELETE BURN button, this removes the burn from the flight computer at once
    /// instead of queuing the removal.
    /// </summary>
    public void Delete(FlightComputer flightComputer)
    {
        flightComputer.RemoveBurn(this);
    }

    /// <summary>
    /// Steps back one period only if the result stays strictly after the patch start. It returns
    /// whether the burn moved.
    /// </summary>
    public bool MinusClicked(FlightComputer flightComputer)
    {
        UniverseTime newTime = Time - Patch.Orbit.Period;

        if (newTime > Patch.StartTime)
        {
            Time -= Patch.Orbit.Period;
            Update(flightComputer);

            return true;

        }
        return false;
    }

    /// <summary>
    /// Steps forward one period with no upper bound, so it always reports success.
    /// </summary>
    public bool PlusClicked(FlightComputer flightComputer)
    {
        Time += Patch.Orbit.Period;
        Update(flightComputer);

        return true;
    }

    /// <summary>
    /// Turns a parent-departure burn into an ordinary burn on the vehicle's own flight plan at
    /// ParentDepartureTime, carrying DeltaVVlf over. It fails with an alert if that time has passed
    /// or no vehicle patch covers it.
    /// </summary>
    public bool MoveClicked(Vehicle vehicle)
    {
        if (ParentDepartureBurn)
        {
            var parentDepartureTime = ParentDepartureTime;
            var patch = parentDepartureTime > Universe.GetElapsedTime() ? vehicle.FlightPlan.TryFindPatch(parentDepartureTime) : null;
            if (patch is null)
            {
                TimedAlert.Create("Cannot Transfer Burn", Color.Red, 5d);
                return false;
            }

            var point = vehicle.Orbit.GetPointAt(parentDepartureTime);
            var burn = Create(point, parentDepartureTime.Seconds(), DeltaVVlf, patch, vehicle);

            // The delete of this burn is queued before the add of its replacement, and the
            // replacement becomes the active burn immediately.
            InputEvents.BurnUpdateData deleteData = new()
            {
                Burn = this,
                FlightComputer = vehicle.FlightComputer,
                DeleteBurn = true,
            };
            InputEvents.BurnUpdateBuffer.Add(deleteData);

            InputEvents.BurnUpdateData addData = new()
            {
                Burn = burn,
                FlightComputer = vehicle.FlightComputer,
                AddBurn = true,
            };
            InputEvents.BurnUpdateBuffer.Add(addData);

            Program.ActiveBurn = burn;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the body of the first patch that ends in an encounter, or null if that body is not a
    /// Celestial. Later patches are not examined after the first encounter.
    /// </summary>
    private Celestial? FindTargetCelestial(FlightPlan flightPlan)
    {
        foreach (var patch in flightPlan.Patches)
        {
            if (patch.EndTransition == PatchTransition.Encounter)
                return patch.EncounterBody as Celestial;
        }

        return null;
    }

    /// <summary>
    /// Slides the burn to the orbit point nearest the cursor. It returns false when there is no
    /// such point or the move is rejected.
    /// </summary>
    public bool GizmoPositionLerp(FlightComputer flightComputer, Viewport inViewPort)
    {
        if (GizmoLerp(inViewPort) is { } point)
        {
            UniverseTime currentTime = this.Time;

            // The change is wrapped into half a period either way, so the burn takes the short way
            // round. Example: period 6000, point at 5900 s past periapsis and burn at 100 s give a
            // change of 5800, which is wrapped to -200.
            UniverseTime newTime = (point.TimeSincePe - TimeSincePe);

            var halfOrbit = Patch.Orbit.Period / 2;
            if (newTime > halfOrbit)
                newTime -= Patch.Orbit.Period;
            else if (newTime < -halfOrbit)
                newTime += Patch.Orbit.Period;

            // A parent-departure burn cannot move earlier than 1.2 times its transit duration,
            // compared as an absolute time. Other burns cannot move before their patch start.
            if (ParentDepartureBurn)
            {
                if (currentTime + newTime < ParentDepartureTransitTime + ParentDepartureTransitTime / 5)
                    return false;
            }
            else
            {
                if (currentTime + newTime < Patch.StartTime)
                    return false;
            }

            // A move that would place the burn in the past is rejected.
            UniverseTime timeUntilNewPosition = Time + newTime - Universe.GetElapsedTime();
            if (timeUntilNewPosition < 0)
                return false;
            Time = currentTime + newTime;
            
            Update(flightComputer);
            return true;
        }
        
        return false;
    }

    public OrbitPointCce? GizmoLerp(Viewport inViewport)
    {
        Camera camera = inViewport.GetCamera();
        float2 mousePosition = ImGui.GetIO().MousePos - inViewport.Position;

        // A candidate is accepted only when IsNearerCursorThan confirms it against the burn's
        // current position, both measured in the parent's frame.
        if (Patch.Orbit.GetNearestPoint(inViewport, mousePosition, Patch, out OrbitPointCce? point) && point.HasValue)
        {
            if (point.Value.IsNearerCursorThan(Patch.Orbit.Parent, camera, mousePosition, PositionCce, Patch.Orbit.Parent))
            {
                return point;
            }
        }
        return null;
    }

    /// <summary>
    /// Only for parent-departure burns. flightPlan is assigned first, so every return hands back a
    /// plan. The method propagates a trial burn at the solved start to measure the escape leg. It
    /// then re-times the departure so that the leg ends after Time, and propagates again. On any
    /// rejection it alerts, disposes this burn and the trial burns, and marks this burn for
    /// deletion.
    /// </summary>
    public bool CalculateTransferBurn(Vehicle vehicle, out FlightPlan flightPlan)
    {
        flightPlan = FlightPlan.CreateUninitialized(vehicle.Hash);
        flightPlan.ImpactClearanceMargin = vehicle.BoundingSphereRadiusBody;

        if (!ParentDepartureBurn)
            return false;

        var parentPlanet = vehicle.Parent as Celestial;
        if (parentPlanet is null)
        {
            MarkedForDelete = true;
            return false;
        }

        if (!OrbitalTransfers.CalculateParentBurnToVehicle(parentPlanet, vehicle, this,
                out var transferData))
            return false;

        // Both trial burns propagate from a copy of the vehicle's first patch, not from the
        // vehicle's live patch.
        var headPatch = new PatchedConic(vehicle.FlightPlan.FirstPatch);
        var burn1 = CreateParentDeparture(transferData.Point, transferData.Start.Seconds(),
            transferData.TransferDvVlf, ParentDepartureVelocityVlf, headPatch, vehicle);

        burn1.FlightPlan.ProcessBurn(burn1, headPatch, 0, UniverseTime.EndOfTime);
        // The trial must give at least three patches, with the second one not ending in impact.
        // Its second patch is the leg whose duration is used below.
        if (burn1.FlightPlan.Patches.Count > 0 &&
            (burn1.FlightPlan.Patches.Count < 3 || burn1.FlightPlan.Patches[1].EndTransition == PatchTransition.Impact))
        {
            TimedAlert.Create("Cannot Create Transfer Burn here. Burn will Impact before Escaping.", Color.Red, 5d);
            Dispose();
            burn1.Dispose();
            MarkedForDelete = true;
            return false;
        }
 
        var postBurnDuration = burn1.FlightPlan.Patches[1].EndTime - burn1.FlightPlan.Patches[1].StartTime;
        // The vehicle must reach the burn true anomaly, searched from Time minus the leg duration,
        // at a non-negative time that ends the leg more than 1% after Time. Example: Time 10000
        // and a leg of 4000 start the search at 6000 and need newTime above 6100.
        if (vehicle.Orbit.TimeOfTrueAnomaly(transferData.ImpulseData.BurnTrueAnomaly, Time - postBurnDuration) is not { } newTime || newTime < 0 ||
            newTime + postBurnDuration <= Time + Time / 100)
        {
            TimedAlert.Create("Cannot Create Transfer Burn here. Must allow enough time to exit the Sphere Of Influence.", Color.Red, 5d);
            Dispose();
            burn1.Dispose(); 
            MarkedForDelete = true;
            return false;
        }
        
        burn1.Dispose();
        var burn2 = CreateParentDeparture(transferData.Point, newTime.Seconds(), transferData.TransferDvVlf,
            ParentDepartureVelocityVlf, headPatch, vehicle);

        // The re-timed burn's patches are cleared before propagating from newTime. Here the first
        // patch must not end in impact.
        burn2.FlightPlan.Patches.Clear();
        burn2.FlightPlan.ProcessBurn(burn2, headPatch, 0, UniverseTime.EndOfTime);
        if (burn2.FlightPlan.Patches.Count > 0 && (burn2.FlightPlan.Patches.Count < 2 || burn2.FlightPlan.Patches[0].EndTransition == PatchTransition.Impact))
        {
            TimedAlert.Create("Cannot Create Transfer Burn here. Burn will Impact before Escaping.", Color.Red, 5d);
            Dispose();
            burn2.Dispose();
            MarkedForDelete = true;
            return false;
        }
        

        DeltaVVlf = transferData.TransferDvVlf;
        ParentDepartureTime = newTime;
        ParentDepartureTransitTime = postBurnDuration;

        // The caller keeps burn2's flight plan; Dispose on burn2 then releases its gizmos.
        flightPlan = burn2.FlightPlan;
        burn2.Dispose();
        return true;
    }
    
    /// <summary>
    /// Null-safe operator that defers to Equals. Comparisons such as Program.ActiveBurn == this are
    /// therefore by value, not by reference.
    /// </summary>
    public static bool operator ==(Burn? left, Burn? right)
    {
        if (left is null) return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(Burn? left, Burn? right) => !(left == right);
    /// <summary>
    /// Two burns are equal when their Time and DeltaVVlf match, even if they belong to different
    /// vehicles or instances.
    /// </summary>
    public bool Equals(Burn? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Time.Equals(other.Time) && DeltaVVlf.Equals(other.DeltaVVlf);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;

        // Requires the exact same runtime type, so a subclass instance never equals a Burn.
        return obj.GetType() == GetType() && Equals((Burn)obj);
    }

    /// <summary>
    /// Time and DeltaVVlf both change when the burn is edited, so the hash code changes with them.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Time, DeltaVVlf);
}
