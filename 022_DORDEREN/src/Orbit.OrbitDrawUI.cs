/*
 * Answers screen-side questions about an orbit: frustum and pixel-size culling, picking the orbit
 * point nearest a mouse position, hiding picks behind bodies, and value equality. Picking builds
 * OrbitPointCce records in one of two ways. Open orbits project the cursor ray onto segments of
 * the cached polyline; closed orbits intersect the ray with the orbital plane. Points outside the
 * patch's arc, or too far from the cursor in aspect-corrected NDC, are then rejected.
 * GetNearestPosition adds danger, past-position and occlusion checks on top of GetNearestPoint.
 * Both read _cachedPoints and _maxRadiusLength, which UpdateCachedPoints fills.
 */
using System;
using System.Buffers;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Two tests must both pass. First, the parent's sphere of radius _maxRadiusLength must reach
    /// into the view; when the parent itself orbits, a sphere six times larger around the parent's
    /// parent also counts. Second, the orbit must span more than five whole pixels.
    /// </summary>
    public bool IsVisible(Camera camera)
    {
        var pcm = camera.GetPositionEgo(Parent);

        if (this.Parent is IOrbiter child)
        {
            var vehicleTransform = camera.GetPositionEgo(child.Parent);
            if (camera.IsSphereOutsideFov(pcm, _maxRadiusLength) && camera.IsSphereOutsideFov(vehicleTransform, _maxRadiusLength * 6.0))
                return false;
        }
        else
        {
            if (camera.IsSphereOutsideFov(pcm, _maxRadiusLength))
                return false;
        }

        double lengthToCull;
        // lengthToCull stands for the orbit's extent. For a closed orbit it is periapsis +
        // apoapsis, the major axis. An open orbit uses the sphere-of-influence diameter, or twice
        // |p| when the parent reports no sphere of influence.
        if (IsBound())
        {
            lengthToCull = Periapsis + Apoapsis;
        }
        else
        {
            if (Parent.SphereOfInfluence > 0.0)
                lengthToCull = 2.0 * Parent.SphereOfInfluence;
            else
                lengthToCull = 2.0 * Math.Abs(SemiLatusRectum());
        }

        // The diameter passed is twice lengthToCull, measured at the camera's distance to the
        // parent. Orbits of five pixels or fewer are culled.
        var culledOrbitWholePixels = camera.GetObjectDiameterWholePixels(2.0 * lengthToCull, pcm.Length());

        const uint pixelCullThreshold = 5;
        if (culledOrbitWholePixels <= pixelCullThreshold)
            return false;

        return true;
    }

    /// <summary>
    /// True when nothing was ever cached or the cached block holds no points.
    /// </summary>
    public bool IsMissingPoints() => _cachedPoints == null || !(_cachedPoints.Length > 0);

    /// <summary>
    /// Builds an OrbitPointCce for an arbitrary time on this orbit.
    /// </summary>
    public OrbitPointCce GetPointAt(UniverseTime time)
    {
        // The position comes from propagated state vectors turned from CCI into the parent's CCE
        // frame. Both times are recomputed from the true anomaly through the eccentric anomaly.
        var svAtTime = GetStateVectorsAt(time);
        double3 positionCce = svAtTime.PositionCci.Transform(Parent.GetCci2Cce());
        var eccentricAnomaly = GetEccentricAnomaly(svAtTime.TrueAnomaly);
        var timeSincePeAtTime = GetTimeFromPeTo(eccentricAnomaly);
        var remainingTimeToAtTime = GetRemainingTimeTo(eccentricAnomaly);
        return new OrbitPointCce(positionCce, timeSincePeAtTime, remainingTimeToAtTime, svAtTime.TrueAnomaly, false);
    }

    /// <summary>
    /// Finds the point on this orbit nearest to the given screen position. Open orbits project the cursor ray onto each segment of
    /// the cached polyline; closed orbits intersect the cursor ray with the orbital plane. Only points within
    /// <paramref name="mouseDistanceScreenPercent"/> of the cursor are accepted.
    /// </summary>
    public bool GetNearestPoint(Viewport inViewPort, float2 mousePosScreen, PatchedConic? patch, out OrbitPointCce? pointSelected, bool spliceVehicleFromNow = false, float mouseDistanceScreenPercent = 0.025f)
    {
        pointSelected = null;

        var camera = inViewPort.GetCamera();

        // For open orbits, pick along the cached polyline
        if (Eccentricity >= 1.0)
        {
            if (_cachedPoints == null || _cachedPoints.Length == 0)
                return false;

            var cachedPoints = _cachedPoints.Span;
            var lineCount = _cachedPoints.Length;

            // The polyline starts at the vehicle's own state time when splicing from now, and
            // otherwise at the patch start. endTime stays EndOfTime unless the patch ends in an
            // impact or its impact search is still open, in which case the search frontier is
            // used.
            var spliceTime = spliceVehicleFromNow ? StateVectors.StateTime : patch != null ? patch.StartTime : StateVectors.StateTime;
            var spliceTimeSincePe = GetTimeSincePeriapsisThisOrbit(spliceTime);
            var endTime = UniverseTime.EndOfTime;
            if (patch != null)
            {
                if (!patch.ImpactSearchResolved)
                    endTime = patch.ImpactSearchFrontier;
                else if (patch.EndTransition == PatchTransition.Impact)
                    endTime = patch.EndTime;
            }
            bool hasEndTime = !endTime.IsEndOfTime();

            // Rented with two spare slots, one for the spliced vehicle point and one for the
            // closing end point. The pool may hand back a larger array, so pc counts the valid
            // entries. The array goes back to the pool in the finally block on every path.
            var poleRelPoints = ArrayPool<OrbitPointCce>.Shared.Rent(lineCount + 2);
            OrbitPointCce ptA = default;
            OrbitPointCce ptB = default;
            float bestT = 0f;
            try
            {
                var pc = 0;
                // With an end time, only cached points strictly between the splice time and the
                // end time are kept. An exact point computed at endTime closes the strip.
                if (hasEndTime)
                {
                    var startSeconds = spliceTimeSincePe.Seconds();
                    var endSeconds = GetTimeSincePeriapsisThisOrbit(endTime).Seconds();
                    if (spliceVehicleFromNow)
                        poleRelPoints[pc++] = GetPointAt(spliceTime);
                    for (int i = 0; i < lineCount; i++)
                    {
                        var pointSeconds = cachedPoints[i].TimeSincePe.Seconds();
                        if (pointSeconds <= startSeconds)
                            continue;
                        if (pointSeconds >= endSeconds)
                            break;
                        poleRelPoints[pc++] = cachedPoints[i];
                    }

                    // The last segment ends at the end of the patch.
                    poleRelPoints[pc++] = GetPointAt(endTime);
                }
                else
                {
                    // Without an end time every cached point is kept. The vehicle's point is
                    // inserted just before the first cached point later than it, which
                    // FindPointIndexAfter finds; −1 means nothing is inserted.
                    var spliceIndex = -1;
                    if (spliceVehicleFromNow)
                    {
                        spliceIndex = FindPointIndexAfter(spliceTimeSincePe);
                        if (spliceIndex < 0 || spliceIndex >= lineCount)
                            spliceIndex = -1;
                    }

                    for (int i = 0; i < lineCount; i++)
                    {
                        if (i == spliceIndex)
                            poleRelPoints[pc++] = GetPointAt(spliceTime);
                        poleRelPoints[pc++] = cachedPoints[i];
                    }
                }

                if (pc < 2)
                    return false;

                // The cursor is a ray from the camera through mousePosVec, and segments are
                // shifted by cameraPosition into the same camera-relative space. t is the segment
                // parameter of the closest approach between the segment's line and the ray,
                // clamped to [0, 1]. A near-zero denominator (parallel lines or a zero-length
                // segment) falls back to the segment start.
                var cameraPosition = camera.GetPositionEgo(Parent);
                var cameraForward = camera.GetForwardEcl();
                var mousePos = double2.Unpack(ref mousePosScreen);
                var mousePosVec = camera.ScreenToEgoNearPlane(mousePos);
                double mouseDotMouse = double3.Dot(mousePosVec, mousePosVec);
                double bestDistSq = double.MaxValue;
                int bestSegIdx = -1;

                for (int i = 1; i < pc; i++)
                {
                    double3 segStart = cameraPosition + poleRelPoints[i - 1].PositionCce;
                    double3 segDelta = poleRelPoints[i].PositionCce - poleRelPoints[i - 1].PositionCce;

                    double segLenSq = double3.Dot(segDelta, segDelta);
                    double deltaDotVec = double3.Dot(segDelta, mousePosVec);
                    double startDotDelta = double3.Dot(segDelta, segStart);
                    double startDotVec = double3.Dot(mousePosVec, segStart);

                    // segment parameter of the closest approach between the segment and the cursor ray
                    double denom = segLenSq * mouseDotMouse - deltaDotVec * deltaDotVec;
                    double t = denom > 1e-9 ? (deltaDotVec * startDotVec - mouseDotMouse * startDotDelta) / denom : .0;
                    t = Math.Clamp(t, .0, 1.0);
                    double3 segmentPoint = segStart + segDelta * t;

                    // front hemisphere check
                    if (double3.Dot(segmentPoint, cameraForward) <= 0)
                        continue;

                    // Points behind the camera were skipped above. The remaining points are
                    // projected to the screen, and the segment whose point lies fewest pixels from
                    // the mouse wins and keeps its t.
                    var projection = camera.EgoToScreenDouble(segmentPoint, true);
                    if (double.IsNaN(projection.X) || double.IsNaN(projection.Y))
                        continue;

                    var delta = projection - mousePos;
                    double distSq = delta.X * delta.X + delta.Y * delta.Y;
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        bestSegIdx = i - 1;
                        bestT = (float)t;
                    }
                }

                if (bestSegIdx < 0)
                    return false;

                ptA = poleRelPoints[bestSegIdx];
                ptB = poleRelPoints[bestSegIdx + 1];
            }
            finally
            {
                ArrayPool<OrbitPointCce>.Shared.Return(poleRelPoints);
            }

            // Lerp along the selected segment based on the cursor's projected fraction t.
            var epochPosition = double3.Lerp(ptA.PositionCce, ptB.PositionCce, (double)bestT);
            // Time since periapsis, remaining time and true anomaly are lerped with the same t as
            // the position. Between cached samples they are therefore linear approximations.
            var timeSincePeAtSegment = MathEx.Lerp(ptA.TimeSincePe.Seconds(), ptB.TimeSincePe.Seconds(), (double)bestT);
            var timeToErrorExclusiveAtSegment = MathEx.Lerp(ptA.RemainingTimeTo.Seconds(), ptB.RemainingTimeTo.Seconds(), (double)bestT);
            var trueAnomalyAtSegment = new TrueAnomaly(MathEx.Lerp(ptA.TrueAnomaly.Value(), ptB.TrueAnomaly.Value(), (double)bestT));
            pointSelected = new OrbitPointCce(epochPosition, new UniverseTime(timeSincePeAtSegment), new UniverseTime(timeToErrorExclusiveAtSegment), trueAnomalyAtSegment, false);

            // For non-final patches, the true anomaly is recomputed from the interpolated time. A
            // pick whose anomaly lies outside the patch's arc is rejected.
            if (patch != null)
            {
                var stateAtPoint = GetStateVectorsAt(TimeAtPeriapsis + pointSelected.Value.TimeSincePe);
                if (patch.EndTransition != PatchTransition.Final && !PatchedConic.TrueAnomalyInPatch(stateAtPoint.TrueAnomaly, patch.StartTrueAnomaly, patch.EndTrueAnomaly))
                {
                    pointSelected = null;
                    return false;
                }
            }
        }
        else
        {
            // Closed orbits: the camera position and cursor direction are rotated into the orbit
            // frame, where the orbital plane is z = 0. The ray's hit point then gives the true
            // anomaly directly through atan2.
            var positionParent = double3.Zero;

            var mousePosCameraRelative = camera.ScreenToEgoNearPlane(double2.Unpack(ref mousePosScreen));
            double3 cameraPositionParent = camera.EgoToEcl(positionParent);
            var cameraPositionWorld = Parent.GetPositionCceFromEcl(cameraPositionParent);

            // Rotation from the parent's CCE frame into this orbit's frame
            var parent2Orb = doubleQuat.Concatenate(Parent.GetCce2Cci(), GetParentCci2Orb());
            var rayOrigin = Double3Ex.Transform(cameraPositionWorld, parent2Orb);
            var rayDir = Double3Ex.Transform(mousePosCameraRelative, parent2Orb);
            var planeOrigin = double3.Zero;
            var planeNormal = double3.UnitZ;
            if (!MathEx.RayPlaneIntersection(rayOrigin, rayDir, planeOrigin, planeNormal, out double t, false))
                return false;
            var intersection = rayOrigin + rayDir * t;
            var anomalyAtSegment = Math.Atan2(intersection.Y, intersection.X);

            if (patch != null && patch.EndTransition != PatchTransition.Final && !PatchedConic.TrueAnomalyInPatch(new TrueAnomaly(anomalyAtSegment), patch.StartTrueAnomaly, patch.EndTrueAnomaly))
            {
                pointSelected = null;
                return false;
            }

            var trueAnomalyAtSegment = new TrueAnomaly(anomalyAtSegment);
            // The exact orbit point at that anomaly replaces the raw ray hit, and its times come
            // from the eccentric anomaly.
            var epochPosition = Double3Ex.Transform(this.GetPositionOrb(trueAnomalyAtSegment), GetOrb2ParentCce());
            var eccentricAnomaly = GetEccentricAnomaly(trueAnomalyAtSegment);
            var timeSincePeriapsisAtSegment = GetTimeFromPeTo(eccentricAnomaly);
            var timeToErrorExclusiveAtSegment = GetRemainingTimeTo(eccentricAnomaly);
            pointSelected = new OrbitPointCce(epochPosition, timeSincePeriapsisAtSegment, timeToErrorExclusiveAtSegment, trueAnomalyAtSegment, false);
        }

        // Test the distance to the cursor in NDC, corrected for the viewport aspect ratio.
        var posNodeScreen = pointSelected.Value.GetPositionScreenDouble(Parent, camera);
        // Distance test in NDC, with the X difference scaled by width/height so the accepted
        // region is round on screen. Example: on a 1920×1080 viewport an X difference of 0.01
        // counts as about 0.0178.
        var posNodeNdc = camera.ScreenToNdc(posNodeScreen, 1.0);
        var posMouseNdc = camera.ScreenToNdc(double2.Unpack(ref mousePosScreen), 1.0);
        var ndcDistVector = posNodeNdc - posMouseNdc;
        var viewportSize = inViewPort.Size;
        double viewportAspectRatio = (double)viewportSize.X / viewportSize.Y;

        ndcDistVector.X *= viewportAspectRatio;
        var ndcDist = Math.Sqrt(ndcDistVector.X * ndcDistVector.X + ndcDistVector.Y * ndcDistVector.Y);
        if (ndcDist > mouseDistanceScreenPercent)
        {
            pointSelected = null;
            return false;
        }

        return true;
    }
    public bool GetNearestPosition(Viewport inViewPort, float2 mousePosScreen, PatchedConic? patch, out CelestialPosition? positionSelected, bool spliceVehicleFromNow = false, float mouseDistanceScreenPercent = 0.025f)
    {
        positionSelected = null;
        if (IsRestOfArcInDanger())
            return false;

        if (!GetNearestPoint(inViewPort, mousePosScreen, patch, out var pointSelected, spliceVehicleFromNow, mouseDistanceScreenPercent) || pointSelected == null)
            return false;
        var pointSelected1 = pointSelected.Value;

        // On non-periodic paths, reject picks that lie behind the orbiter's current position.
        var isNonPeriodic = patch?.IsNonPeriodic ?? IsUnbound();
        // isNonPeriodic comes from the patch when there is one, and otherwise from the orbit being
        // open. On such paths, points with an earlier time since periapsis than the vehicle's
        // current one are rejected. This applies only when no patch is given or the vehicle is
        // spliced in.
        if (isNonPeriodic && (patch == null || spliceVehicleFromNow) && pointSelected1.TimeSincePe < GetTimeSincePeriapsisThisOrbit(StateVectors.StateTime))
            return false;

        var camera = inViewPort.GetCamera();
        var cameraPositionEgo = camera.GetPositionEgo(Parent);

        // The point is put into camera-relative coordinates, the same frame camera.GetPositionEgo
        // uses for bodies.
        if (IsOccluded(camera, cameraPositionEgo + pointSelected1.PositionCce))
            return false;

        positionSelected = new CelestialPosition(this, Parent, pointSelected1, patch);

        return true;
    }

    /// <summary>
    /// Tests the parent and each of its children that is itself a parent body. A point at zero
    /// distance from the camera counts as visible.
    /// </summary>
    private bool IsOccluded(Camera camera, double3 pointEgo)
    {
        double pointDistance = pointEgo.Length();
        if (pointDistance <= 0)
            return false;

        double3 lineOfSight = pointEgo / pointDistance;
        if (Occludes(camera, Parent, pointEgo, pointDistance, lineOfSight))
            return true;

        foreach (var child in Parent.Children)
        {
            if (child is IParentBody childParent && Occludes(camera, childParent, pointEgo, pointDistance, lineOfSight))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tests the sphere against the segment from the camera to the point. A body without a positive
    /// radius never occludes, and neither does a body the camera is inside. A point inside the
    /// sphere is hidden. Otherwise the center must project strictly between the camera and the
    /// point, and its perpendicular distance must be under the radius. Example: radius 10, center
    /// at (100, 6), point 200 ahead: projection 100, and 10036 − 10000 = 36 &lt; 100, so the point
    /// is occluded.
    /// </summary>
    private static bool Occludes(Camera camera, IParentBody body, double3 pointEgo, double pointDistance, double3 lineOfSight)
    {
        double radius = body.MeanRadius;
        if (!(radius > 0.0))
            return false;

        var centerEgo = camera.GetPositionEgo(body);
        double centerDistanceSquared = centerEgo.LengthSquared();
        if (centerDistanceSquared <= radius * radius)
            return false;

        if ((pointEgo - centerEgo).LengthSquared() < radius * radius)
            return true;

        double projection = double3.Dot(centerEgo, lineOfSight);
        if (projection <= 0.0 || projection >= pointDistance)
            return false;

        return centerDistanceSquared - projection * projection < radius * radius;
    }

    /// <summary>
    /// Empty when nothing is cached. The span aliases the pooled buffer, so writes through it
    /// change the cached points.
    /// </summary>
    public Span<OrbitPointCce> CachedPoints => _cachedPoints != null ? _cachedPoints.Span : Span<OrbitPointCce>.Empty;
    /// <summary>
    /// Compares Mu and seven elements with double.Equals, which is exact and treats NaN as equal to
    /// NaN. State vectors, line color, cached points and TimeAtPeriapsis are not part of equality.
    /// GetHashCode combines exactly the same eight values.
    /// </summary>
    public bool Equals(Orbit? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        if (!Mu.Equals(other.Mu))
            return false;
        if (!_data.Apoapsis.Equals(other.Apoapsis))
            return false;
        if (!_data.Periapsis.Equals(other.Periapsis))
            return false;
        if (!_data.SemiMajorAxis.Equals(other.SemiMajorAxis))
            return false;
        if (!_data.Eccentricity.Equals(other.Eccentricity))
            return false;
        if (!_data.Inclination.Equals(other.Inclination))
            return false;
        if (!_data.LongitudeOfAscendingNode.Equals(other.LongitudeOfAscendingNode))
            return false;
        if (!_data.ArgumentOfPeriapsis.Equals(other.ArgumentOfPeriapsis))
            return false;
        
        return true;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The runtime types must match exactly, so an Elliptical never equals a Hyperbolic even
        // when all elements are equal.
        if (obj.GetType() != this.GetType()) return false;
        return Equals((Orbit) obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Mu, _data.Apoapsis, _data.Periapsis, _data.SemiMajorAxis, _data.Eccentricity, _data.Inclination, _data.LongitudeOfAscendingNode, _data.ArgumentOfPeriapsis);
    }
}
