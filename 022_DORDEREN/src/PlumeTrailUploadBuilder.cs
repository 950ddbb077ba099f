/*
 * Turns the segments stored for one parent body into TrailSegmentData entries for rendering. It
 * writes either the raw segments directly, or a published LOD tree selection plus the segments
 * created this frame. Each path first clips segments to a timing profile's age window, and the
 * camera paths also cull by closest-point distance. WriteSegment then turns CCF endpoints into
 * camera-relative positions with radii and profile values. AdvanceLod feeds the current bucket to
 * the LOD pipeline; SelectForView later asks it for a published frame and falls back to direct
 * mode when there is none or LOD is disabled.
 */
using System;
using System.Collections.Generic;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public class PlumeTrailUploadBuilder(PlumeSegmentStore store, PlumeTrailSettings settings)
{
    /// <summary>Upload candidates accepted by the LOD tree after visibility and distance culling.</summary>
    public int LodSelectedSegmentCount { get; private set; }

    /// <summary>Upload candidates rendered directly because no tree has been published for the view.</summary>
    public int NonLodSegmentCount { get; private set; }

    private readonly TrailSegmentLodPipeline _lodPipeline = new();
    /// <summary>
    /// Reused across calls and cleared before each fill, so its contents are only meaningful during
    /// one CopySegmentsTo.
    /// </summary>
    private readonly List<TrailLodSegment> _visibleRawSegments = new();

    /// <summary>
    /// Advances the parent's LOD snapshot to the point storage revision consumed during maintenance.
    /// The manager calls this immediately before rendering, after all mutation work for the frame.
    /// </summary>
    public void AdvanceLod(Celestial parent)
    {
        SegmentBucket? segments = null;
        // A null parent skips the lookup, so Advance receives null for both the parent and its
        // segments.
        if (parent != null) store.TryGetBucket(parent, out segments);
        _lodPipeline.Advance(parent, segments, settings.EnableSegmentLod);
    }

    public void Clear()
    {
        _lodPipeline.Clear();
        _visibleRawSegments.Clear();
        LodSelectedSegmentCount = 0;
        NonLodSegmentCount = 0;
    }

    public int CopySegmentsTo(
        TrailSegmentData[] destination,
        Celestial parent,
        double3 cameraPositionCcf,
        double maxDistance,
        double lodProjectionScale,
        double3 parentPositionEgo,
        doubleQuat ccf2Cce)
    {
        // One profile serves every clip and write in this call, so all written segments share the
        // same "now".
        PlumeTimingProfile timingProfile = settings.CreateTimingProfile();
        if (!store.TryGetBucket(parent, out SegmentBucket? segments))
        {
            ResetStats();
            return 0;
        }

        int segmentCount = segments.Count;
        // An empty bucket or a zero-length destination writes nothing and zeroes the counters.
        if (segmentCount == 0 || destination.Length == 0)
        {
            ResetStats();
            return 0;
        }

        // A negative maxDistance is treated as zero, leaving only each segment's radius and
        // centerline error as its cull range.
        maxDistance = Math.Max(0, maxDistance);
        int writeIndex = 0;

        TrailSegmentLodFrame? lodFrame = SelectForView(
            parent, segments, timingProfile, cameraPositionCcf, lodProjectionScale, out IReadOnlyList<PlumeSegment> nonLodSegments);
        if (lodFrame == null)
        {
            // Direct mode remains the visual fallback for horizons at or before the first tree revision.
            for (int index = 0; index < segmentCount && writeIndex < destination.Length; index++)
            {
                var lodSegment = TrailLodSegment.FromPlumeSegment(segments[index]);
                if (TryClipAndCull(ref lodSegment, timingProfile, cameraPositionCcf, maxDistance))
                    WriteSegment(destination, writeIndex++, lodSegment, timingProfile, parentPositionEgo, ccf2Cce);
            }
            return writeIndex;
        }

        // Clip both sources before writing so LOD, current-frame, and overflow geometry share one lifetime.
        _visibleRawSegments.Clear();
        for (int index = 0; index < nonLodSegments.Count; index++)
        {
            var raw = TrailLodSegment.FromPlumeSegment(nonLodSegments[index]);
            if (TryClipAndCull(ref raw, timingProfile, cameraPositionCcf, maxDistance))
                _visibleRawSegments.Add(raw);
        }

        // Tree nodes may use only the slots left after the visible raw segments. For example, a
        // destination of 100 with 30 visible raw segments lets the nodes fill up to 70. With 150
        // visible raw segments the reserve is 0, and every slot goes to raw geometry.
        int rawReserve = Math.Max(0, destination.Length - Math.Min(_visibleRawSegments.Count, destination.Length));
        for (int nodeIndex = 0; nodeIndex < lodFrame.SelectedNodeCount && writeIndex < rawReserve; nodeIndex++)
        {
            // Nodes that yield no segment, or that the age and distance test rejects, use no slot.
            if (!lodFrame.TryGetSelectedSegment(nodeIndex, out TrailLodSegment selected)) continue;
            if (!TryClipAndCull(ref selected, timingProfile, cameraPositionCcf, maxDistance)) continue;
            WriteSegment(destination, writeIndex++, selected, timingProfile, parentPositionEgo, ccf2Cce);
        }

        // A bounded destination receives current-frame geometry before tree background clutter.
        for (int index = 0; index < _visibleRawSegments.Count && writeIndex < destination.Length; index++)
        {
            TrailLodSegment rawSegment = _visibleRawSegments[index];
            WriteSegment(destination, writeIndex++, rawSegment, timingProfile, parentPositionEgo, ccf2Cce);
        }
        return writeIndex;
    }

    public void RenderDebugLines(Viewport viewport, Celestial parent)
    {
        // Unlike the copy path, this draws regardless of ShouldRenderLines; the manager checks
        // that first.
        if (!store.TryGetBucket(parent, out SegmentBucket? segments) || segments.Count == 0) return;

        // The line renderer is a diagnostics view, but it intentionally borrows the exact fixed-LOD
        // selection and timing window used by the volumetric uploader.
        Camera camera = viewport.GetCamera();
        var color = new float4(0.15f, 0.9f, 1f, 1f);
        doubleQuat ccf2Cce = parent.GetCcf2Cce();
        double3 parentPositionEgo = camera.GetPositionEgo(parent);
        PlumeTimingProfile timingProfile = settings.CreateTimingProfile();
        // This inverts WriteSegment's mapping for the ego origin. -parentPositionEgo is the
        // camera's offset from the parent in CCE axes, and rotating it by cce2ccf gives the camera
        // in CCF.
        double3 cameraPositionCcf = Double3Ex.Transform(-parentPositionEgo, parent.GetCce2Ccf());
        // Gives pixels per world unit at distance 1. With a height of 1080 and a field of view of
        // π/2 radians, tan is 1 and the scale is 540. The 1e-6 floor avoids dividing by zero at a
        // zero field of view.
        double lodProjectionScale = viewport.Height * 0.5 / Math.Max(Math.Tan(camera.GetFieldOfView() * 0.5), 1.0E-6);
        TrailSegmentLodFrame? lodFrame = SelectForView(
            parent, segments, timingProfile, cameraPositionCcf, lodProjectionScale, out IReadOnlyList<PlumeSegment> nonLodSegments);
        // The debug path applies no distance culling; DrawSegmentLine only clips each segment by
        // age.
        if (lodFrame == null)
        {
            for (int index = 0; index < segments.Count; index++)
            {
                DrawSegmentLine(TrailLodSegment.FromPlumeSegment(segments[index]), timingProfile,
                    parentPositionEgo, ccf2Cce, color);
            }
            return;
        }

        for (int nodeIndex = 0; nodeIndex < lodFrame.SelectedNodeCount; nodeIndex++)
        {
            if (lodFrame.TryGetSelectedSegment(nodeIndex, out TrailLodSegment lodSegment))
                DrawSegmentLine(lodSegment, timingProfile, parentPositionEgo, ccf2Cce, color);
        }

        // Overflow points remain in raw CCF, but the wireframe should use the same rotation as volumetrics.
        for (int index = 0; index < nonLodSegments.Count; index++)
            DrawSegmentLine(TrailLodSegment.FromPlumeSegment(nonLodSegments[index]), timingProfile,
                parentPositionEgo, ccf2Cce, color);
    }

    private TrailSegmentLodFrame? SelectForView(
        Celestial parent,
        SegmentBucket segments,
        in PlumeTimingProfile timingProfile,
        double3 cameraPositionCcf,
        double lodProjectionScale,
        out IReadOnlyList<PlumeSegment> nonLodSegments)
    {
        // With LOD disabled the published frame is ignored and direct mode is used.
        TrailSegmentLodFrame? lodFrame = settings.EnableSegmentLod ? _lodPipeline.GetPublishedFrame(parent) : null;
        if (lodFrame == null)
        {
            nonLodSegments = Array.Empty<PlumeSegment>();
            // In direct mode both counters report the whole bucket.
            LodSelectedSegmentCount = segments.Count;
            NonLodSegmentCount = segments.Count;
            return null;
        }
        // Select must run before SelectedNodeCount or TryGetSelectedSegment are read, because
        // those report this selection.
        lodFrame.Select(
            cameraPositionCcf,
            lodProjectionScale,
            settings.SegmentLodPixelError,
            settings.SegmentLodMaximumFadeError,
            in timingProfile,
            settings.SegmentLodMaximumLevel,
            settings.ForcedSegmentLodLevel);
        // Segments created this frame are uploaded raw next to the tree selection.
        nonLodSegments = segments.GetSegmentsCreatedThisFrame();
        // Exact separate counts remain useful when a coarse leaf also contains loose current-frame items.
        LodSelectedSegmentCount = lodFrame.SelectedNodeCount + nonLodSegments.Count;
        NonLodSegmentCount = nonLodSegments.Count;
        return lodFrame;
    }

    private void ResetStats()
    {
        LodSelectedSegmentCount = 0;
        NonLodSegmentCount = 0;
    }

    private static bool TryClipAndCull(
        ref TrailLodSegment lodSegment,
        in PlumeTimingProfile timingProfile,
        double3 cameraPositionCcf,
        double maxDistance)
    {
        // Age clipping may shorten the segment through the ref, so the distance test uses the
        // clipped endpoints. If clipping rejects the segment, the distance test is skipped. The
        // cull range is widened by the radius plus the centerline error.
        return timingProfile.TryClipToAgeWindow(ref lodSegment) && IsSegmentWithinDistance(
            lodSegment.StartPositionCcf,
            lodSegment.EndPositionCcf,
            cameraPositionCcf,
            maxDistance,
            lodSegment.MaximumRadius + lodSegment.CenterlineError);
    }

    /// <summary>
    /// Writes, from destination[startIndex] on, the parent's live segments whose capsule reaches
    /// inside every plane (each padded by the segment's radius and the padding), for one shadow
    /// cascade. Returns how many were written.
    /// </summary>
    public int CopyShadowSegmentsTo(TrailSegmentData[] destination, int startIndex, Celestial parent,
        ReadOnlySpan<doublePlane> planesCcf, double padding, double3 parentPositionEgo, doubleQuat ccf2Cce)
    {
        // Unlike CopySegmentsTo, this keeps no LOD or counter state.
        if (parent == null || !store.TryGetBucket(parent, out SegmentBucket? segments)) return 0;

        PlumeTimingProfile timingProfile = settings.CreateTimingProfile();
        int writeIndex = startIndex;
        for (int index = 0; index < segments.Count && writeIndex < destination.Length; index++)
        {
            var segment = TrailLodSegment.FromPlumeSegment(segments[index]);
            if (!timingProfile.TryClipToAgeWindow(ref segment)) continue;

            // A segment is dropped only when both endpoints lie more than reach behind the same
            // plane. With reach 5, dot values of -6 and -7 drop it, but -6 and -4 keep it. An
            // empty plane span keeps every live segment.
            double reach = segment.MaximumRadius + padding;
            bool inside = true;
            foreach (var plane in planesCcf)
            {
                if (doublePlane.DotCoordinate(plane, segment.StartPositionCcf) < -reach &&
                    doublePlane.DotCoordinate(plane, segment.EndPositionCcf) < -reach)
                {
                    inside = false;
                    break;
                }
            }
            if (inside) WriteSegment(destination, writeIndex++, segment, timingProfile, parentPositionEgo, ccf2Cce);
        }
        // Returns the count this call added, not the final write position.
        return writeIndex - startIndex;
    }

    private static void WriteSegment(
        TrailSegmentData[] destination,
        int writeIndex,
        in TrailLodSegment lodSegment,
        in PlumeTimingProfile timingProfile,
        double3 parentPositionEgo,
        doubleQuat ccf2Cce)
    {
        // The parent offset is added in double before the cast to float, so large CCF coordinates
        // are reduced to camera-relative size before precision is lost.
        float3 start = (float3)(parentPositionEgo + ccf2Cce.RotateRef(in lodSegment.StartPositionCcf));
        float3 end = (float3)(parentPositionEgo + ccf2Cce.RotateRef(in lodSegment.EndPositionCcf));
        // Age is now minus creation time, floored at 0. The start endpoint has no previous radii,
        // so its current radii are passed in both positions; the end endpoint passes its
        // previous-end radii.
        float2 startProfile = timingProfile.EvaluateEndpointProfile(
            (float)Math.Max(0.0, timingProfile.Now - lodSegment.StartCreatedTime), lodSegment.IsGroupOwned,
            lodSegment.IsExpansionOnly, lodSegment.StartInitialRadius, lodSegment.StartInitialRadius,
            lodSegment.StartExpandedRadius, lodSegment.StartExpandedRadius, out float startRadius);
        float2 endProfile = timingProfile.EvaluateEndpointProfile(
            (float)Math.Max(0.0, timingProfile.Now - lodSegment.EndCreatedTime), lodSegment.IsGroupOwned,
            lodSegment.IsExpansionOnly, lodSegment.EndInitialRadius, lodSegment.PreviousEndInitialRadius,
            lodSegment.EndExpandedRadius, lodSegment.PreviousEndExpandedRadius, out float endRadius);
        // The xyz components hold the camera-relative position and w holds the evaluated radius.
        // Properties packs the two profile values of the start and then the end.
        destination[writeIndex] = new TrailSegmentData
        {
            Start = new float4(start, startRadius),
            End = new float4(end, endRadius),
            Properties = new float4(startProfile.X, startProfile.Y, endProfile.X, endProfile.Y),
        };
    }

    private static bool IsSegmentWithinDistance(
        double3 startPositionCcf,
        double3 endPositionCcf,
        double3 cameraPositionCcf,
        double maxDistance,
        double cullRadius)
    {
        // Finds the point on the segment nearest the camera. For a start at (0,0,0), an end at
        // (10,0,0) and a camera at (15,3,0), the projection is 150/100 = 1.5, clamped to 1. That
        // gives (10,0,0) and a squared offset of 34. With maxDistance 5 and a radius of 1 the
        // limit is 6², or 36, so the segment passes.
        double3 trailDelta = endPositionCcf - startPositionCcf;
        double lengthSquared = trailDelta.LengthSquared();
        // Segments shorter than about 1e-6 are treated as their start point to avoid dividing by a
        // near-zero length.
        double projection = lengthSquared > 0.000000000001
            ? Math.Clamp(double3.Dot(cameraPositionCcf - startPositionCcf, trailDelta) / lengthSquared, 0.0, 1.0)
            : 0.0;
        double3 closestPositionCcf = (startPositionCcf + trailDelta * projection);
        double3 offset = cameraPositionCcf - closestPositionCcf;
        double effectiveDistance = maxDistance + Math.Max(cullRadius, 0.0);
        // Comparing squared lengths avoids a square root.
        return offset.LengthSquared() <= effectiveDistance * effectiveDistance;
    }

    private void DrawSegmentLine(
        TrailLodSegment lodSegment,
        in PlumeTimingProfile timingProfile,
        double3 parentPositionEgo,
        doubleQuat ccf2Cce,
        float4 color)
    {
        // Expired segments draw nothing; surviving ones are drawn with their clipped endpoints.
        if (!timingProfile.TryClipToAgeWindow(ref lodSegment)) return;

        double3 startPositionEgo = parentPositionEgo + ccf2Cce.RotateRef(in lodSegment.StartPositionCcf);
        double3 endPositionEgo = parentPositionEgo + ccf2Cce.RotateRef(in lodSegment.EndPositionCcf);
        Program.GizmosRenderer.DrawLine((float3)startPositionEgo, (float3)endPositionEgo, color);
        DrawLineEndpointMarker(startPositionEgo, settings.LineEndpointMarkerSize, color);
        DrawLineEndpointMarker(endPositionEgo, settings.LineEndpointMarkerSize, color);
    }

    private static void DrawLineEndpointMarker(double3 positionEgo, float size, float4 color)
    {
        // Draws an X from two diagonals in the ego XY plane, each reaching size·√2 from the point.
        // The 0.001 floor keeps a zero or negative size visible.
        float markerSize = Math.Max(0.001f, size);
        var xAxis = new double3(markerSize, markerSize, 0);
        var yAxis = new double3(markerSize, -markerSize, 0);
        Program.GizmosRenderer.DrawLine((float3)(positionEgo - xAxis), (float3)(positionEgo + xAxis), color);
        Program.GizmosRenderer.DrawLine((float3)(positionEgo - yAxis), (float3)(positionEgo + yAxis), color);
    }
}
