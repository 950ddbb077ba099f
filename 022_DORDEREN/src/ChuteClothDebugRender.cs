using System;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN;

/// <summary>
/// Debug spline rendering for parachute line + canopy visualization.
/// </summary>
public static class ChuteClothDebugRender
{
    // <summary>Tube outer radius for the wireframe, in spline-local metres.</summary>
    private const float TUBE_RADIUS = 0.02f;

    // <summary>
    // Ring count per tube cross-section. Low value keeps the debug geometry cheap.
    // </summary>
    private const int TUBE_RADIAL_SEGMENTS = 6;

    // Canopy wireframe layout: ring nodes follow the first node, ring-major.
    private const int RING_SPOKES = 16;
    /// <summary>
    /// Canopy layout: node 0 comes first, then RING_COUNT rings of RING_SPOKES nodes each, so
    /// RingNode spans indices 1 to 128 (1 + 7·16 + 15).
    /// </summary>
    private const int RING_COUNT = 8;

    // Sample buffer size for one terrain grid row or column.
    private const int MAX_TERRAIN_SAMPLES = 65;

    /// <summary>
    /// Alpha 0.3 keeps the wireframe see-through, so the canopy mesh under it stays visible.
    /// </summary>
    private static readonly float4 WireColor = new(0.9f, 0.4f, 0.1f, 0.3f); // Translucent orange
    private static readonly float2 UvScale = new(1f, 1f);

    private static readonly float4 TerrainWireColor = new(0.2f, 0.9f, 0.3f, 0.3f); // Translucent green

    /// <summary>
    /// Master toggle for the planet vertex wireframe. Off by default: the grid is dense and
    /// only useful while diagnosing terrain/parachute alignment, so it stays disabled in normal play.
    /// </summary>
    public static bool DrawTerrainGrid = false;

    /// <summary>
    /// Looked up lazily on first draw and then cached for every later debug tube.
    /// </summary>
    private static TextureReference _debugTexture;

    // ---------- Force arrows (drag + air velocity) ----------

    // Shaft tube radius — thicker than a canopy wireframe tube so the roles read differently.
    private const float ARROW_SHAFT_RADIUS = 0.05f;

    // Arrowheads are two short chamfers, one off each side of the shaft tip. Each barb's length
    // is a fraction of the total shaft length — so very small arrows have proportionally small
    // heads — capped so the heads don't dominate long ones.
    private const float ARROWHEAD_LENGTH_FRACTION = 0.2f;
    /// <summary>
    /// The barb is 20% of the shaft up to a 2 m cap, so the cap takes over once the shaft passes 10
    /// m.
    /// </summary>
    private const float ARROWHEAD_MAX_LENGTH_M = 2f;

    // Half-angle of each chamfer off the shaft axis (25°).
    private const float ARROWHEAD_HALF_ANGLE_RAD = 0.436332313f;

    // Skip drawing an arrow shorter than this: too small to be worth the geometry, and a bare
    // point sample would be degenerate for the spline segment ring generator.
    private const float MIN_ARROW_LENGTH_M = 0.05f;

    // How many metres of spline length one Newton of drag force buys. Deliberately small —
    // canopy drag routinely runs into the multi-kilo-newton range once inflated at speed, so
    // the length is compressed hard to keep the drag arrow readable but not dominant.
    private const float METRES_PER_NEWTON = 0.0002f;

    // How many metres of spline length one metre/second of air speed buys.
    private const float METRES_PER_MPS = 0.2f;

    // Hard length cap, so the arrows never draw wildly long.
    private const float MAX_ARROW_LENGTH_M = 50f;

    /// <summary>
    /// Straight-line drag arrow from the given origin along the given direction, length
    /// proportional to the drag force magnitude.
    /// </summary>
    public static void DrawDragArrow(float3 originEgo, float3 dirEgo, float dragForceN,
        Viewport viewport, int frameIndex)
    {
        // The ArrowScale multiplier lets the debug hotkey stretch or shrink the arrows without
        // retuning the cap — the cap stays the final authority on the drawn length.
        float length = float.Min(dragForceN * METRES_PER_NEWTON * ArrowScale, MAX_ARROW_LENGTH_M);
        // Example: 10 kN of drag gives 10000 · 0.0002 = 2 m at ArrowScale 1; anything above 250 kN
        // hits the 50 m cap.
        DrawArrow(originEgo, dirEgo, length, in DragArrowColor, viewport, frameIndex);
    }

    /// <summary>
    /// Straight-line arrow showing the relative wind velocity, length proportional to its
    /// magnitude. Uses a different color from the drag arrow so the two are distinguishable.
    /// </summary>
    public static void DrawAirVelocityArrow(float3 originEgo, float3 dirEgo, float airspeedMps,
        Viewport viewport, int frameIndex)
    {
        // Example: 30 m/s of airspeed gives 30 · 0.2 = 6 m; the 50 m cap is reached at 250 m/s.
        float length = float.Min(airspeedMps * METRES_PER_MPS * ArrowScale, MAX_ARROW_LENGTH_M);
        DrawArrow(originEgo, dirEgo, length, in VelocityArrowColor, viewport, frameIndex);
    }

    // Saturated warm red, semi-transparent.
    private static readonly float4 DragArrowColor = new(1f, 0.15f, 0.1f, 0.3f);

    // Saturated blue, semi-transparent: distinct from both the debug wireframe geometry
    // (orange/green) and the drag arrow (red).
    private static readonly float4 VelocityArrowColor = new(0.2f, 0.6f, 1f, 0.3f);

    /// <summary>
    /// Public and mutable so a debug control can scale both arrow kinds together; the 50 m cap is
    /// still applied after it.
    /// </summary>
    public static float ArrowScale = 1.0f;

    /// <summary>
    /// Shared shaft + arrowhead drawing path for the drag-force and air-velocity
    /// arrows — the two only differ in their material color and what the length represents.
    /// </summary>
    private static void DrawArrow(float3 originEgo, float3 dirEgo, float length,
        in float4 color, Viewport viewport, int frameIndex)
    {
        // A zero direction normalizes to zero and fails the length check below, so no arrow is
        // drawn for it.
        float3 d = Float3Ex.NormalizeOrZero(dirEgo);
        if (length < MIN_ARROW_LENGTH_M || d.LengthSquared() < 1e-8f)
        {
            return;
        }

        // Albedo, normal and PBR all use "DefaultPbrMap" so the spline shader has real maps to sample.
        _debugTexture ??= ModLibrary.Get<TextureReference>("DefaultPbrMap");

        // One texture handle fills all three slots, so the tube shader always samples a bound map.
        SplineRenderer.PerDrawData perDrawData = new()
        {
            AlbedoTextureIndex = _debugTexture.BindlessHandle,
            NormalTextureIndex = _debugTexture.BindlessHandle,
            PbrTextureIndex = _debugTexture.BindlessHandle,
        };

        // The tip is computed before the shaft samples because the barbs hang off it too.
        float3 tipEgo = originEgo + d * length;

        // Shaft sample count is fixed at 2: a straight segment's 2-sample ring generator does
        // no tangent interpolation beyond linear, which is all a straight arrow needs.
        Span<SplineRenderer.TRSComponents> shaft = [MakeSample(originEgo, d), MakeSample(tipEgo, d)];
        SplineRenderer.AddTube(shaft, in color, in UvScale, ARROW_SHAFT_RADIUS, TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);

        // Two independent short barbs, one off each side of the shaft: each is itself a 2-sample
        // tube originating at the tip. Small arrows get proportionally small barbs; larger
        // ones cap out so the heads don't overwhelm long arrows.
        float headLength = float.Min(length * ARROWHEAD_LENGTH_FRACTION, ARROWHEAD_MAX_LENGTH_M);

        // Perpendicular to the shaft axis, stable for any drag/velocity direction.
        // ReSharper disable once InlineTemporaryVariable
        float3 barbRef = Float3Ex.GetAnyOrthogonalDirection(d);

        // Two wings, each rotated off the shaft axis (-d) by the same half-angle in opposite
        // directions around the shaft — both at the same angle, so the head stays symmetric.
        float cosHalfAngle = MathF.Cos(ARROWHEAD_HALF_ANGLE_RAD); float sinHalfAngle = MathF.Sin(ARROWHEAD_HALF_ANGLE_RAD);

        // For a 25° half-angle, cos ≈ 0.906 and sin ≈ 0.423; the sum already has unit length, and
        // the normalize only guards rounding.
        float3 wing1Dir = Float3Ex.NormalizeOrZero(-d * cosHalfAngle + barbRef * sinHalfAngle);
        float3 wing2Dir = Float3Ex.NormalizeOrZero(-d * cosHalfAngle - barbRef * sinHalfAngle);

        // Both wings lie in the plane spanned by d and barbRef, so the head is flat rather than a
        // cone.
        DrawArrowWing(tipEgo, wing1Dir, headLength, in color, in perDrawData, viewport,
            frameIndex);
        DrawArrowWing(tipEgo, wing2Dir, headLength, in color, in perDrawData, viewport,
            frameIndex);
    }

    /// <summary>
    /// A single short 2-sample tube, originating at the arrow tip and pointing along
    /// <paramref name="wingDir"/>.
    /// </summary>
    private static void DrawArrowWing(float3 tip, float3 wingDir, float length,
        in float4 color, in SplineRenderer.PerDrawData perDrawData, Viewport viewport,
        int frameIndex)
    {
        // See DrawArrow — both samples share the wing direction as their tangent.
        Span<SplineRenderer.TRSComponents> wing =
        [
            MakeSample(tip, wingDir),
            MakeSample(tip + (wingDir * length), wingDir),
        ];
        // Wings reuse the shaft radius, so the head looks as thick as the shaft.
        SplineRenderer.AddTube(wing, in color, in UvScale, ARROW_SHAFT_RADIUS, TUBE_RADIAL_SEGMENTS,
            in perDrawData, viewport, frameIndex);
    }

    /// <summary>Position + rotation sample whose +Z is turned onto <paramref name="tangent"/>,
    /// for the 2-sample straight arrow tubes.</summary>
    private static SplineRenderer.TRSComponents MakeSample(float3 position, float3 tangent)
    {
        // The fallback axes cover the antiparallel case, where a tangent along -Z has no unique
        // from-to rotation.
        doubleQuat rotation = QuaternionEx.FromToRotation(double3.UnitZ, double3.Unpack(ref tangent), QuaternionEx.QuaternionFallbackAxis.X, QuaternionEx.QuaternionFallbackAxis.Z);
        return new()
        {
            Position = position,
            Rotation = floatQuat.Pack(ref rotation),
        };
    }

    /// <summary>Node index of a canopy ring node.</summary>
    private static int RingNode(int ring, int spoke)
    {
        // The +1 skips node 0, which comes before ring 0.
        return 1 + ring * RING_SPOKES + spoke;
    }

    /// <summary>Closed rings: every spoke of a ring in order, wrapping back to spoke 0.</summary>
    private static void DrawRings(ChuteClothTopology topology, ReadOnlySpan<float3> ego,
        in SplineRenderer.PerDrawData perDrawData, Viewport viewport, int frameIndex)
    {
        // One extra slot holds the closing sample that repeats spoke 0.
        Span<int> ringNodeIndices = stackalloc int[RING_SPOKES + 1];
        Span<SplineRenderer.TRSComponents> ringSamples = stackalloc SplineRenderer.TRSComponents[RING_SPOKES + 1];

        for (int ring = 0; ring < RING_COUNT; ring++)
        {
            for (int spoke = 0; spoke < RING_SPOKES; spoke++)
            {
                ringNodeIndices[spoke] = RingNode(ring, spoke);
            }

            // Close the ring: append spoke 0 again as the last sample.
            ringNodeIndices[RING_SPOKES] = RingNode(ring, 0);

            // With spoke 0 at both ends, the one-sided end tangents make a small kink at the seam
            // instead of a smooth loop.
            BuildSamples(ego, (ReadOnlySpan<int>)ringNodeIndices, ringSamples);
            SplineRenderer.AddTube((ReadOnlySpan<SplineRenderer.TRSComponents>)ringSamples, in WireColor, in UvScale, TUBE_RADIUS, TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);
        }
    }

    /// <summary>Meridian cords: apex → RING_0[spoke c] → RING_1[spoke c] → … → RING_N[spoke c].</summary>
    private static void DrawSpokes(ChuteClothTopology topology, ReadOnlySpan<float3> ego,
        in SplineRenderer.PerDrawData perDrawData, Viewport viewport, int frameIndex)
    {
        // Index 0 holds the apex, then one node per ring, for RING_COUNT + 1 entries.
        Span<int> spokeNodeIndices = stackalloc int[RING_COUNT + 1];
        Span<SplineRenderer.TRSComponents> spokeSamples = stackalloc SplineRenderer.TRSComponents[RING_COUNT + 1];

        for (int spoke = 0; spoke < RING_SPOKES; spoke++)
        {
            // The topology's apex index is used here, while ring nodes use the fixed RingNode
            // layout.
            spokeNodeIndices[0] = topology.ApexIndex;

            for (int ring = 0; ring < RING_COUNT; ring++)
            {
                spokeNodeIndices[ring + 1] = RingNode(ring, spoke);
            }

            BuildSamples(ego, (ReadOnlySpan<int>)spokeNodeIndices, spokeSamples);
            SplineRenderer.AddTube(spokeSamples, in WireColor, in UvScale, TUBE_RADIUS, TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);
        }
    }

    /// <summary>
    /// Draw the terrain vertex wireframe (row + column polylines) around the parachute.
    /// Diagnostic-only.
    /// </summary>
    public static void DrawTerrain(in TerrainPatchAnchor anchor, double3[] verticesCcf, float3 originLocal, floatQuat rotLocal, in double4x4 local2Ego,
        Viewport viewport, int frameIndex)
    {
        // Cheap checks run before any texture lookup or vertex work; an invalid anchor or missing
        // pose draws nothing.
        if (!DrawTerrainGrid || !anchor.IsValid || !TerrainPatch.TryGetPose(in anchor, out double3 anchorOriginCcf, out doubleQuat worldFromAnchors))
        {
            return;
        }

        // The grid is square, so the vertex array must hold exactly resolution² entries.
        int vertexResolution = TerrainPatch.GetVertexResolution(anchor.QuadResolution);
        // A mismatch between the array size and the grid size skips the draw, so no indexing goes
        // out of range.
        if (verticesCcf.Length != vertexResolution * vertexResolution)
        {
            return;
        }

        _debugTexture ??= ModLibrary.Get<TextureReference>("DefaultPbrMap");

        SplineRenderer.PerDrawData perDrawData = new()
        {
            AlbedoTextureIndex = _debugTexture.BindlessHandle,
            NormalTextureIndex = _debugTexture.BindlessHandle,
            PbrTextureIndex = _debugTexture.BindlessHandle,
        };

        // The inverse anchor rotation maps CCF offsets into the anchor frame.
        doubleQuat anchorInv = QuaternionEx.Inverse(worldFromAnchors);
        // Conversion to double precision happens once here instead of once per vertex.
        double3 originLocal64 = double3.Unpack(ref originLocal);
        doubleQuat rotLocal64 = doubleQuat.Unpack(ref rotLocal);

        // Sized for one row or column; if vertexResolution exceeds 65, the slices below go out of
        // range.
        Span<float3> ego = stackalloc float3[MAX_TERRAIN_SAMPLES];
        Span<SplineRenderer.TRSComponents> samples = stackalloc SplineRenderer.TRSComponents[MAX_TERRAIN_SAMPLES];

        // Rows: a row of constant localRow across all columns.
        for (int localRow = 0; localRow < vertexResolution; localRow++)
        {
            for (int localColumn = 0; localColumn < vertexResolution; localColumn++)
            {
                // Row and column passes each transform every vertex, so each vertex is converted
                // twice per draw.
                ego[localColumn] = TerrainVertexToEgo(localRow, localColumn, vertexResolution,
                    in anchor, verticesCcf, anchorOriginCcf, anchorInv, originLocal64, rotLocal64, in local2Ego);
            }

            // Slicing to vertexResolution keeps unused buffer entries out of the tube.
            BuildSamples(ego[..vertexResolution], samples);
            SplineRenderer.AddTube(samples[..vertexResolution], in TerrainWireColor, in UvScale, TUBE_RADIUS, TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);
        }

        // Columns: a column of constant localColumn across all rows.
        for (int localColumn = 0; localColumn < vertexResolution; localColumn++)
        {
            for (int localRow = 0; localRow < vertexResolution; localRow++)
            {
                ego[localRow] = TerrainVertexToEgo(localRow, localColumn, vertexResolution,
                    in anchor, verticesCcf, anchorOriginCcf, anchorInv, originLocal64, rotLocal64, in local2Ego);
            }

            BuildSamples(ego[..vertexResolution], samples);
            SplineRenderer.AddTube(samples[..vertexResolution], in TerrainWireColor, in UvScale, TUBE_RADIUS, TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);
        }
    }

    /// <summary>Maps one wrapped terrain vertex into the craft's ego frame.</summary>
    private static float3 TerrainVertexToEgo(int localRow, int localColumn, int vertexResolution,
        in TerrainPatchAnchor anchor, double3[] verticesCcf, double3 anchorOriginCcf,
        doubleQuat anchorInv, double3 originLocal, doubleQuat rotLocal, in double4x4 local2Ego)
    {
        // Wrap the local window position into the owner grid before sampling it.
        int worldRow = TerrainPatch.WrapIndex(localRow + anchor.RowOffset, vertexResolution);
        // Wrapping lets the local window cross the owner grid edge and come back in on the other
        // side.
        int worldColumn = TerrainPatch.WrapIndex(localColumn + anchor.ColumnOffset, vertexResolution);

        // Recentered on the anchor origin, rotated into the anchor frame, then posed to ego.
        double3 positionCcf = verticesCcf[TerrainPatch.GetVertexIndex(worldRow, worldColumn, vertexResolution)];
        // The subtraction happens in doubles before packing to float, so large CCF coordinates
        // keep their precision.
        double3 shellBody = Double3Ex.Transform(positionCcf - anchorOriginCcf, anchorInv);
        double3 position = Double3Ex.Transform(originLocal + Double3Ex.Transform(shellBody, rotLocal), local2Ego);

        // The result is packed to float only after the position is in the ego frame, where values
        // are small.
        return float3.Pack(ref position);
    }

    /// <summary>
    /// Compute tangent-aligned per-node samples by using the neighbors along the input order.
    /// </summary>
    internal static void BuildSamples(ReadOnlySpan<float3> ego, Span<SplineRenderer.TRSComponents> dst)
    {
        // A single point yields prev == next, so its tangent is zero and RotationFromUnitZ returns
        // identity.
        int n = ego.Length;
        for (int i = 0; i < n; i++)
        {
            // First/last nodes fall back to their own position for the missing neighbor, so
            // the boundary tangent is one-sided rather than wrap-adjacent.
            float3 prev = ego[i > 0 ? i - 1 : i];
            // The (next - prev) length does not matter because RotationFromUnitZ normalizes it.
            float3 next = ego[i < n - 1 ? i + 1 : i];

            dst[i] = new()
            {
                Position = ego[i],
                Rotation = RotationFromUnitZ(next - prev),
            };
        }
    }

    /// <summary>
    /// Same as the overload above, but reads positions through an index list such as ring or spoke
    /// node order.
    /// </summary>
    internal static void BuildSamples(ReadOnlySpan<float3> ego, ReadOnlySpan<int> nodeIdx, Span<SplineRenderer.TRSComponents> dst)
    {
        // The count comes from nodeIdx, not ego, so dst must be at least nodeIdx.Length long.
        int n = nodeIdx.Length;
        for (int i = 0; i < n; i++)
        {
            // First/last nodes fall back to their own position for the missing neighbor, so
            // the boundary tangent is one-sided rather than wrap-adjacent.
            float3 prev = ego[nodeIdx[i > 0 ? i - 1 : i]];
            // With a repeated closing index, the closing sample's tangent points back along the
            // final edge.
            float3 next = ego[nodeIdx[i < n - 1 ? i + 1 : i]];

            dst[i] = new()
            {
                Position = ego[nodeIdx[i]],

                // Tangent along the wireframe edge: direction from prev to next.
                Rotation = RotationFromUnitZ(next - prev),
            };
        }
    }

    /// <summary>
    /// Build a <see cref="floatQuat"/> that rotates unit <c>+Z</c> into the given direction.
    /// Degenerate inputs (zero or antiparallel) fall back to identity / 180° around X.
    /// </summary>
    internal static floatQuat RotationFromUnitZ(float3 direction)
    {
        float3 dir = Float3Ex.NormalizeOrZero(direction);
        // NormalizeOrZero returns either unit or zero length, so 0.5 separates the two cases
        // without float noise.
        if (dir.LengthSquared() < 0.5f)
        {
            return floatQuat.Identity;
        }

        // If direction is -Z, rotate 180 deg around X
        if (dir.Z < -0.999999f) return new(1, 0, 0, 0);
        // This is the half-way form: the cross product of Z and dir gives (-y, x, 0), and w is 1 +
        // z; normalizing it gives the rotation from Z onto dir.
        return QuaternionEx.NormalizedOrIdentity(new floatQuat(-dir.Y, dir.X, 0, 1 + dir.Z));
    }
}
