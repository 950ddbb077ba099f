using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Fixed outer-shell topology for the low-resolution ballistic chute render mesh.
/// Y is the chute axis; ring 0 sits just below the apex and ring 7 is the hem the suspension lines attach to.
/// </summary>
public sealed class ChuteClothTopology
{
    /// <summary>
    /// Rings run from just below the apex (ring 0) down to the hem (ring 7). Canopy node indices
    /// are 1 + ring * Spokes + spoke, so 1..128, and node 0 is the apex.
    /// </summary>
    public const int Rings = 8;
    public const int Spokes = 16;
    public const int RiserSegments = 2;

    /// <summary>
    /// Zero compliance makes suspension-line and riser links fully stiff. Canopy links get their
    /// own compliance values in Build.
    /// </summary>
    private const float LineCompliance = 0f;

    public int NodeCount;
    public int CanopyNodeCount;

    public int ApexIndex;
    public int PinIndex;
    public int ConfluenceIndex;

    public int[] ConstraintA;
    public int[] ConstraintB;
    public float[] RestLengthNormalized;
    public float[] Compliance;
    public int LineLinkStartIndex;
    public int RiserLinkStartIndex;
    public int LineChains;
    public int LineSegmentsPerChain;
    public int[] LineChainNodeIndices;
    public int[] RiserNodeIndices;

    /// <summary>Lower bound for an unloaded deploy pack relative to the inflated envelope.</summary>
    public const float MinAttractorFillScale = 0.15f;

    /// <summary>
    /// Axial elongation of the canopy per unit of reefing, applied while the reef factor is below one.
    /// </summary>
    private const float ReefAxialElongation = 0.5f;

    /// <summary>
    /// Example: a 10 m chute has 7.5 m suspension lines.
    /// </summary>
    public static float SuspensionLength(float diameter) => SuspensionLengthPerDiameter * diameter;

    /// <summary>Maximum extended source-vehicle line length, riser plus suspension-line stage.</summary>
    public static float TotalLineLength(float diameter, float riserLength) =>
        riserLength + SuspensionLength(diameter);

    /// <summary>
    /// A chain has LineSegmentsPerChain + 1 entries. The first is its hem node and the last is the
    /// shared confluence.
    /// </summary>
    public ReadOnlySpan<int> LineChainNodes(int chainIndex)
    {
        // LineChainNodeIndices is packed chain by chain with this stride, so chainIndex must be
        // below LineChains.
        int count = LineSegmentsPerChain + 1;
        return LineChainNodeIndices.AsSpan(chainIndex * count, count);
    }

    public ReadOnlySpan<int> RiserNodes => RiserNodeIndices;

    public const float SuspensionLengthPerDiameter = 0.75f;

    /// <summary>
    /// lineNodesPerChain is the number of segments per chain, not the number of nodes. It must be
    /// at least 1, and each chain adds lineNodesPerChain - 1 free nodes. With more than Spokes
    /// chains, some chains share a hem node.
    /// </summary>
    public static ChuteClothTopology Build(int lineChains = 8, int lineNodesPerChain = 4)
    {
        const int canopyCount = 1 + Rings * Spokes;
        int riserNodeCount = RiserSegments - 1;
        int lineNodeCount = lineChains * (lineNodesPerChain - 1);
        // Node layout is apex, canopy rings, free line nodes, confluence, inner riser nodes, then
        // the pin last. With the defaults that is 129 + 24 + 1 + 1 + 1 = 156 nodes: confluence at
        // 153, pin at 155.
        int nodeCount = canopyCount + lineNodeCount + 1 + riserNodeCount + 1;
        int pinIndex = nodeCount - 1;
        int confluenceIndex = canopyCount + lineNodeCount;
        // These four counts must equal the canopy loops below: hoops 8 * 16 = 128, apex plus
        // meridians 16 + 7 * 16 = 128, shear 7 * 16 = 112, bend bands 6 * 16 = 96. Changing Rings
        // or Spokes without updating them overflows or under-fills the arrays.
        const int apronConstraintCount = 128;
        const int canopyConstraintCount = 128;
        const int chuteBandConstraintCount = 112;
        const int twoRingBandConstraintCount = 96;
        // Each chain adds one link per segment, so the defaults give 8 * 4 = 32 line links and 498
        // constraints in all.
        int lineConstraintCount = lineChains * lineNodesPerChain;
        int riserConstraintCount = RiserSegments;
        int constraintCapacity = apronConstraintCount + canopyConstraintCount +
                                 chuteBandConstraintCount + twoRingBandConstraintCount +
                                 lineConstraintCount + riserConstraintCount;
        var topology = new ChuteClothTopology
        {
            NodeCount = nodeCount,
            CanopyNodeCount = canopyCount,
            ApexIndex = 0,
            PinIndex = pinIndex,
            ConfluenceIndex = confluenceIndex,
            LineChains = lineChains,
            LineSegmentsPerChain = lineNodesPerChain,
            ConstraintA = new int[constraintCapacity],
            ConstraintB = new int[constraintCapacity],
            RestLengthNormalized = new float[constraintCapacity],
            Compliance = new float[constraintCapacity]
        };

        const float structuralCompliance = 1e-7f;
        const float shearCompliance = 0.002f;
        const float bendCompliance = 0.004f;
        // c is the running constraint cursor. The line and riser ranges are recorded from it, so
        // the order of the loops below fixes the index layout.
        int c = 0;

        // Hoop edges: every ring is tied to its neighbouring spokes.
        for (int ring = 0; ring < Rings; ring++)
            for (int spoke = 0; spoke < Spokes; spoke++)
                topology.AddConstraint(ref c, NodeIndex(ring, spoke), NodeIndex(ring, spoke + 1), CanopyUnit(ring, spoke), CanopyUnit(ring, spoke + 1), structuralCompliance);

        // Meridional edges: apex -> first ring -> lower rings.
        for (int spoke = 0; spoke < Spokes; spoke++)
            topology.AddConstraint(ref c, topology.ApexIndex, NodeIndex(0, spoke), ApexUnit, CanopyUnit(0, spoke), structuralCompliance);

        // Meridians link each ring to the one below at the same spoke. The apex-to-ring-0 links
        // above complete them.
        for (int ring = 0; ring < Rings - 1; ring++)
            for (int spoke = 0; spoke < Spokes; spoke++)
                topology.AddConstraint(ref c, NodeIndex(ring, spoke), NodeIndex(ring + 1, spoke), CanopyUnit(ring, spoke), CanopyUnit(ring + 1, spoke), structuralCompliance);

        // The diagonals reach spoke + 1, which NodeIndex wraps back to spoke 0 on the last spoke.
        for (int ring = 0; ring < Rings - 1; ring++)
            for (int spoke = 0; spoke < Spokes; spoke++)
                topology.AddConstraint(ref c, NodeIndex(ring, spoke), NodeIndex(ring + 1, spoke + 1), CanopyUnit(ring, spoke), CanopyUnit(ring + 1, spoke + 1), shearCompliance);

        // A few longer bands help keep the rounded shell from collapsing into a rigid origami pose.
        for (int ring = 0; ring < Rings - 2; ring++)
            for (int spoke = 0; spoke < Spokes; spoke++)
                topology.AddConstraint(ref c, NodeIndex(ring, spoke), NodeIndex(ring + 2, spoke), CanopyUnit(ring, spoke), CanopyUnit(ring + 2, spoke), bendCompliance);

        // Suspension lines run from evenly spaced hem nodes to a shared confluence;
        // a single riser continues from the confluence down to the pin.
        topology.LineLinkStartIndex = c;
        int chainNodeCount = lineNodesPerChain + 1;
        topology.LineChainNodeIndices = new int[lineChains * chainNodeCount];
        int freeLineNode = canopyCount;
        for (int ch = 0; ch < lineChains; ch++)
        {
            // Hem attachment spokes are evenly spread. With 8 chains this picks every second
            // spoke: 0, 2, 4 … 14.
            int spoke = ch * Spokes / lineChains;
            int canopyNode = NodeIndex(Rings - 1, spoke);
            int suspensionNode = canopyNode;
            topology.LineChainNodeIndices[ch * chainNodeCount] = canopyNode;
            for (int segment = 1; segment <= lineNodesPerChain; segment++)
            {
                // The last segment of every chain ends on the shared confluence instead of a fresh
                // node.
                int nextNode = segment == lineNodesPerChain ? confluenceIndex : freeLineNode++;
                topology.ConstraintA[c] = suspensionNode;
                topology.ConstraintB[c] = nextNode;
                // Line rest lengths are fractions of the whole chain length. Canopy links instead
                // use unit-chute distances that scale with the diameter.
                topology.RestLengthNormalized[c] = 1f / lineNodesPerChain;
                topology.Compliance[c] = LineCompliance;
                c++;
                topology.LineChainNodeIndices[ch * chainNodeCount + segment] = nextNode;
                suspensionNode = nextNode;
            }
        }

        topology.RiserLinkStartIndex = c;
        topology.RiserNodeIndices = new int[RiserSegments + 1];
        topology.RiserNodeIndices[0] = confluenceIndex;
        int previousRiserNode = confluenceIndex;
        int nextFreeRiserNode = confluenceIndex + 1;
        for (int segment = 1; segment <= RiserSegments; segment++)
        {
            // The riser ends on the pin, which is always the last node. With RiserSegments = 2
            // there is exactly one inner riser node.
            int nextNode = segment == RiserSegments ? pinIndex : nextFreeRiserNode++;
            topology.ConstraintA[c] = previousRiserNode;
            topology.ConstraintB[c] = nextNode;
            // Riser links are normalised to the riser length in the same way, here 0.5 each.
            topology.RestLengthNormalized[c] = 1f / RiserSegments;
            topology.Compliance[c] = LineCompliance;
            c++;
            topology.RiserNodeIndices[segment] = nextNode;
            previousRiserNode = nextNode;
        }

        return topology;
    }

    /// <summary>
    /// Drives the canopy, line and riser attractor targets to one requested fill state
    /// and rotates them into the visual frame.
    /// </summary>
    public void OrientAndScaleCanopyAttractors(Span<float3> targets, float diameter, float riserLength,
        floatQuat orientation, float fill, float reefFactor,
        float minFillScale = MinAttractorFillScale, float lineExtension = 1f)
    {
        // The canopy shell is built in the unrotated local frame, and only the canopy nodes are
        // produced. Lines and the riser are placed afterwards from the scaled hem.
        Span<float3> canonicalCanopy = stackalloc float3[CanopyNodeCount];
        FillInflatedPose(
            canonicalCanopy,
            diameter,
            riserLength,
            reefFactor,
            canopyOnly: true);

        // The fill is floored at minFillScale so an unloaded pack stays a small ellipsoid; above that the
        // canopy scales linearly up to the full inflated envelope at fill == 1.
        float inflationScale = MathF.Max(minFillScale, fill);
        // With the default lineExtension of 1 this is always 1. A smaller extension is still never
        // pulled below the current inflation scale.
        float clampedLineExtension = Math.Clamp(MathF.Max(inflationScale, lineExtension), 0f, 1f);

        // While reefed the shape already carries its narrowing, so only an unreefed canopy is scaled by fill.
        float collapseScale = reefFactor < 1f ? 1f : inflationScale;

        // The canopy is scaled about the confluence-plus-hem height. The hem ring therefore stays
        // on the extended base height while the shell above it shrinks toward it.
        float baseHeight = CanopyBaseHeight(diameter, riserLength, reefFactor);
        for (int i = 0; i < CanopyNodeCount; i++)
        {
            float3 at = canonicalCanopy[i];
            canonicalCanopy[i] = new float3(
            collapseScale * at.X,
                clampedLineExtension * baseHeight + collapseScale * (at.Y - baseHeight),
                collapseScale * at.Z);
        }

        // The confluence offset is zero here because the pose is already expressed relative to the
        // pin at the origin.
        FinishCanopyAttractors(targets, canonicalCanopy, float3.Zero, riserLength, clampedLineExtension, orientation);
    }

    /// <summary>
    /// Finishes a prepared canopy shape: offsets it by the confluence offset, writes line/riser attractors,
    /// then applies the one visual-frame rotation used by apply and display.
    /// </summary>
    public void FinishCanopyAttractors(Span<float3> targets, ReadOnlySpan<float3> canonicalCanopy,
        float3 confluenceOffset, float riserLength, float lineExtension, floatQuat orientation)
    {
        // Canopy targets must be written before FillLinesAndRiser, which reads the hem nodes as
        // the start of each line.
        for (int i = 0; i < CanopyNodeCount; i++)
            targets[i] = confluenceOffset + canonicalCanopy[i];

        FillLinesAndRiser(targets, riserLength, lineExtension);

        // Rotation is applied last and to the whole span, so every entry in targets, not only
        // chute nodes, is turned into the visual frame.
        RotatePose(targets, orientation);
    }

    /// <summary>
    /// Places the pin at the origin and the confluence on the axis at the extended riser length,
    /// then interpolates the inner riser nodes and the suspension-line nodes between their ends.
    /// </summary>
    private void FillLinesAndRiser(Span<float3> targets, float riserLength, float lineExtension)
    {
        targets[PinIndex] = float3.Zero;
        // Pin-to-confluence distance follows lineExtension. A value of 0.5 puts the confluence
        // half a riser length above the pin.
        float3 confluenceTarget = new(0f, lineExtension * riserLength, 0f);
        targets[ConfluenceIndex] = confluenceTarget;
        for (int segment = 1; segment < RiserSegments; segment++)
            targets[RiserNodeIndices[segment]] = float3.Lerp(
                confluenceTarget, float3.Zero, segment / (float)RiserSegments);

        for (int ch = 0; ch < LineChains; ch++)
        {
            ReadOnlySpan<int> nodes = LineChainNodes(ch);
            float3 bottomTarget = targets[nodes[0]];
            // Only interior chain nodes are written. The hem node and the confluence are the
            // endpoints already set.
            for (int k = 1; k < LineSegmentsPerChain; k++)
            {
                targets[nodes[k]] = float3.Lerp(
                    bottomTarget, confluenceTarget, k / (float)LineSegmentsPerChain);
            }
        }
    }

    /// <summary>
    /// Smallest rotation that brings the canonical local +Y (chute axis) onto the given direction.
    /// </summary>
    public static floatQuat OrientationFromDirection(float3 direction) =>
        QuaternionEx.FromToRotation(
                double3.UnitY, direction,
                QuaternionEx.QuaternionFallbackAxis.X,
                QuaternionEx.QuaternionFallbackAxis.Z)
            .Pack();

    /// <summary>
    /// Rotates each position about the local origin, which is the pin.
    /// </summary>
    private static void RotatePose(Span<float3> positions, floatQuat rotation)
    {
        for (int i = 0; i < positions.Length; i++)
            positions[i] = Float3Ex.Transform(positions[i], rotation);
    }

    /// <summary>
    /// Returns how far above the confluence the hem ring sits for a chute of the given diameter and reef factor,
    /// using the same chord model as <see cref="FillInflatedPose"/>.
    /// </summary>
    public static float HemHeightAboveConfluence(float diameter, float reefFactor)
    {
        // Chord model: the line runs from the hem radius to the axis. Example: d = 10, unreefed,
        // gives sqrt(7.5² − 5²) ≈ 5.59 m. The Max guards a hem radius wider than the line, where
        // the height collapses to 0.
        float suspensionLength = SuspensionLength(diameter);
        float rHem = 0.5f * diameter * reefFactor;
        return MathF.Sqrt(MathF.Max(0f, suspensionLength * suspensionLength - rHem * rHem));
    }

    /// <summary>
    /// Returns the shared confluence height for the inflated rest envelope.
    /// </summary>
    private static float CanopyBaseHeight(float diameter, float riserLength, float reefFactor) =>
        riserLength + HemHeightAboveConfluence(diameter, reefFactor);

    /// <summary>
    /// Fills the inflated rest pose: the canopy shell above the confluence (apex on +Y), the suspension lines
    /// from the hem to the confluence, and the riser from the confluence down to the pin at the origin.
    /// Positions are in local meters.
    /// </summary>
    public void FillInflatedPose(Span<float3> positions, float diameter, float riserLength, float reefFactor = 1f, bool canopyOnly = false)
    {
        // The shell centre sits at the hem height, because the hem ring (ring 7) has zero vertical
        // offset in the unit sphere.
        float3 center = new(0f, CanopyBaseHeight(diameter, riserLength, reefFactor), 0f);
        bool isNarrowingReefBlend = reefFactor < 1f;
        // Reefing stretches the canopy along the axis. Example: reefFactor 0.5 gives 1 + 0.5 * 0.5
        // = 1.25.
        float axialNarrowingScale = isNarrowingReefBlend
            ? 1f + (1f - reefFactor) * ReefAxialElongation
            : 1f;
        for (int ring = 0; ring < Rings; ring++)
        {
            // Narrowing grows toward the hem. Ring 7 gets exactly reefFactor, matching the hem
            // radius used by HemHeightAboveConfluence.
            float radialScale = isNarrowingReefBlend
                ? float.Lerp(1f, reefFactor, (ring + 1) / (float)Rings)
                : 1f;
            for (int spoke = 0; spoke < Spokes; spoke++)
            {
                // Cached unit vectors lie on a radius-0.5 hemisphere, so scaling by the diameter
                // gives the real canopy size.
                float3 u = diameter * _canopyUnits[ring * Spokes + spoke];
                positions[NodeIndex(ring, spoke)] = new float3(
                    center.X + u.X * radialScale,
                    center.Y + u.Y * axialNarrowingScale,
                    center.Z + u.Z * radialScale);
            }
        }

        // The apex sits half a diameter above the centre, at the top of the same sphere as the
        // rings.
        float3 apexOffset = new(0f, 0.5f * diameter, 0f);
        positions[ApexIndex] = new float3(
            center.X + apexOffset.X,
            center.Y + apexOffset.Y * axialNarrowingScale,
            center.Z + apexOffset.Z);
        // In canopy-only mode, line, riser and pin slots are left untouched, so the span may be
        // only CanopyNodeCount long.
        if (canopyOnly)
            return;

        float3 pinPosition = float3.Zero;
        positions[PinIndex] = pinPosition;
        float3 confluencePos = new(0f, riserLength, 0f);
        positions[ConfluenceIndex] = confluencePos;
        // Inner riser nodes.
        for (int k = 1; k < RiserSegments; k++)
            positions[RiserNodeIndices[k]] = float3.Lerp(
                confluencePos, pinPosition, k / (float)RiserSegments);

        // Suspension-line nodes along the hem -> confluence line.
        for (int ch = 0; ch < LineChains; ch++)
        {
            ReadOnlySpan<int> nodes = LineChainNodes(ch);
            float3 bottomLocal = positions[nodes[0]];
            for (int k = 1; k < LineSegmentsPerChain; k++)
            {
                float t = (float)k / LineSegmentsPerChain;
                positions[nodes[k]] = float3.Lerp(bottomLocal, confluencePos, t);
            }
        }
    }

    private void AddConstraint(ref int c, int i, int j, float3 unitA, float3 unitB, float compliance)
    {
        ConstraintA[c] = i;
        ConstraintB[c] = j;
        // Rest lengths are measured on the unit chute, so they are in multiples of the diameter.
        RestLengthNormalized[c] = (unitA - unitB).Length();
        Compliance[c] = compliance;
        c++;
    }

    /// <summary>
    /// The double modulo wraps negative and overflowing spokes. For example, -1 maps to spoke 15
    /// and 16 to spoke 0.
    /// </summary>
    public static int NodeIndex(int r, int sp) => 1 + r * Spokes + ((sp % Spokes) + Spokes) % Spokes;

    private static float3 CanopyUnit(int r, int sp)
    {
        // Latitude starts one step below the apex and reaches π/2 at ring 7, putting the hem on
        // the equator with horizontal radius 0.5.
        float lat = (r + 1) * (MathF.PI / 2) / Rings;
        float lon = sp * (MathF.PI * 2) / Spokes;
        float horizontal = 0.5f * MathF.Sin(lat);
        return new float3(horizontal * MathF.Cos(lon), 0.5f * MathF.Cos(lat), horizontal * MathF.Sin(lon));
    }

    private static readonly float3[] _canopyUnits = BuildCanopyUnits();

    private static readonly float3 ApexUnit = new(0f, 0.5f, 0f);

    private static float3[] BuildCanopyUnits()
    {
        var units = new float3[Rings * Spokes];
        for (int r = 0; r < Rings; r++)
            for (int sp = 0; sp < Spokes; sp++)
                units[r * Spokes + sp] = CanopyUnit(r, sp);
        return units;
    }
}
