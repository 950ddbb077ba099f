using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

/// <summary>
/// Maps the canopy clip's bones onto cloth nodes and turns cloth positions into bone poses with slack rotations.
/// </summary>
public static class ChuteCanopyBones
{
    /// <summary>Number of bone rings in the artist topology.</summary>
    public const int ArtistRings = 4;

    /// <summary>Suspension lines per ring in the artist topology, every other cloth spoke.</summary>
    public const int ArtistSpokes = 8;

    /// <summary>Cloth nodes carrying a contract bone: root, apex, every artist ring node.</summary>
    public const int ContractBoneCount = 34;

    /// <summary>Cloth nodes carrying a slack delta rotation: the apex plus every artist ring node.</summary>
    public const int ContractDeltaCount = 33;

    /// <summary>The clip's root bone: confluence node.</summary>
    public const string RootBoneName = "Canopy_Root";
    /// <summary>The clip's apex bone.</summary>
    public const string ApexBoneName = "Apex";
    /// <summary>Ring bones are named <c>Ring{r}_Spoke{s}</c> with r 1-based from the apex and s the 1-based line number.</summary>
    public const string RingPrefix = "Ring";
    public const string SpokeSeparator = "_Spoke";

    /// <summary>Largest horizontal distance of the <c>Ring4_Spoke*</c> bind translations from the canopy axis.</summary>
    public static float MeasureBindHemRadius(Skeleton skeleton)
    {
        List<string>? names = skeleton.BoneNames;

        if (names == null || skeleton.DefaultLocalPose is not { } pose)
        {
            return 0;
        }

        // Only the outermost artist ring is measured; the prefix is "Ring4_Spoke" because
        // ArtistRings is 4.
        string prefix = RingPrefix + ArtistRings + SpokeSeparator;
        // BoneNames and BoneCount can disagree, so only bones present in both are scanned.
        int boneCount = int.Min(names.Count, skeleton.BoneCount);
        float maxRadius = 0;

        for (int i = 0; i < boneCount; i++)
        {
            if (!names[i].StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            float3 p = pose[i].Translation;
            // Radius is taken in the XZ plane, so Y is the canopy axis; with no matching bone the
            // result stays 0.
            maxRadius = float.Max(maxRadius, MathF.Sqrt(p.X * p.X + p.Z * p.Z));
        }

        return maxRadius;
    }

    /// <summary>Mean bind Y of the <c>Ring4_Spoke*</c> bones.</summary>
    public static float MeasureBindHemHeightY(Skeleton skeleton)
    {
        List<string>? names = skeleton.BoneNames;

        // A missing default pose gives 0, which callers treat as "no hem height".
        if (names == null || skeleton.DefaultLocalPose is not { } pose)
        {
            return 0;
        }

        string prefix = RingPrefix + ArtistRings + SpokeSeparator;
        int boneCount = int.Min(names.Count, skeleton.BoneCount);
        float sumY = 0;
        int sampleCount = 0;

        for (int i = 0; i < boneCount; i++)
        {
            if (!names[i].StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            sumY += pose[i].Translation.Y;
            sampleCount++;
        }

        // With no hem bones the mean is 0 rather than a division by zero.
        return sampleCount <= 0 ? 0 : sumY / sampleCount;
    }

    /// <summary>Maps each bone name to its cloth node index, -1 where the name is not part of the contract. Returns the count resolved.</summary>
    public static int ResolveBoneNodes(ChuteClothTopology topology, List<string>? boneNames, Span<int> boneNodeIndex)
    {
        // Every slot starts unresolved, including slots past the name list, so callers never see
        // stale indices.
        boneNodeIndex.Fill(-1);

        if (boneNames == null)
        {
            return 0;
        }

        int resolved = 0;
        // Names beyond the span length are ignored rather than overflowing the output.
        int boneCount = int.Min(boneNames.Count, boneNodeIndex.Length);

        for (int i = 0; i < boneCount; i++)
        {
            int node = NodeIndexForBoneName(topology, boneNames[i].AsSpan());
            boneNodeIndex[i] = node;

            if (node >= 0)
            {
                resolved++;
            }
        }

        return resolved;
    }

    /// <summary>Slack rest deltas per contract delta node: the node's current surface frame relative to the reference pose's frame. Identity everywhere when a canopy or confluence position is non-finite.</summary>
    public static void ComputeDeltas(ChuteClothTopology topology, ReadOnlySpan<float3> positions, Span<floatQuat> deltas)
    {
        int canopyNodeCount = topology.CanopyNodeCount;
        float3 rawSum = float3.Zero;

        for (int i = 0; i < canopyNodeCount; i++)
        {
            float3 p = positions[i];

            // One non-finite canopy node resets every delta, so a broken frame never produces a
            // half-updated set of rotations.
            if (!IsFinite(p))
            {
                deltas.Fill(floatQuat.Identity);
                return;
            }

            rawSum += p;
        }

        // The confluence is not part of the centroid but is still checked, matching the early
        // exits in Compute.
        if (!IsFinite(positions[topology.ConfluenceIndex]))
        {
            deltas.Fill(floatQuat.Identity);
            return;
        }

        // The centroid divides by CanopyNodeCount, which the loop above assumes to be at least 1.
        float3 centroid = rawSum / canopyNodeCount;
        int count = int.Min(ContractDeltaNodes.Length, deltas.Length);

        for (int i = 0; i < count; i++)
        {
            int node = ContractDeltaNodes[i];
            // Nodes outside the reference table or with a degenerate frame keep identity, so they
            // render with no slack rotation.
            deltas[i] = node < ReferenceFrameInvQuat.Length
                && TrySurfaceFrame(topology, positions, node, centroid, out float4x4 frame)
                ? QuaternionEx.Concatenate(ReferenceFrameInvQuat[node], floatQuat.CreateFromRotationMatrix(frame))
                : floatQuat.Identity;
        }
    }

    /// <summary>Sets each bone's confluence-rooted local translation from gathered contract positions, rotated by the slack delta. Returns -1 on success, otherwise the first non-finite canopy node or the confluence index when the confluence is non-finite.</summary>
    public static int Compute(ChuteClothTopology topology, ReadOnlySpan<float3> positions, ReadOnlySpan<int> boneNodeIndex,
        Span<TransformTRS> localPose, float invMeshScale, ReadOnlySpan<floatQuat> deltas)
    {
        int canopyNodeCount = topology.CanopyNodeCount;

        for (int i = 0; i < canopyNodeCount; i++)
        {
            if (!IsFinite(positions[i]))
            {
                // The first bad canopy index is returned before any pose is written, so the pose
                // stays untouched on failure.
                return i;
            }
        }

        if (!IsFinite(positions[topology.ConfluenceIndex]))
        {
            return topology.ConfluenceIndex;
        }

        float3 confluence = positions[topology.ConfluenceIndex];
        int boneCount = int.Min(boneNodeIndex.Length, localPose.Length);

        for (int i = 0; i < boneCount; i++)
        {
            int node = boneNodeIndex[i];

            if (node < 0)
            {
                continue;
            }

            TransformTRS trs = localPose[i];

            if (node == topology.ConfluenceIndex)
            {
                // The root bone carries the absolute confluence position, while every other bone
                // is relative to it.
                trs.Translation = confluence * invMeshScale;
                localPose[i] = trs;
                continue;
            }

            // For example, a node at (0, 3, 0) with the confluence at (0, 1, 0) and invMeshScale
            // 0.5 gets a translation of (0, 1, 0).
            trs.Translation = (positions[node] - confluence) * invMeshScale;
            // Only nodes with a delta slot get a slack rotation; other bound nodes keep their
            // current rotation.
            int slot = node < NodeToDeltaSlot.Length ? NodeToDeltaSlot[node] : -1;

            if (slot >= 0 && slot < deltas.Length)
            {
                trs.Rotation = QuaternionEx.Concatenate(trs.Rotation, deltas[slot]);
            }

            localPose[i] = trs;
        }

        return -1;
    }

    /// <summary>The contract nodes carrying a delta rotation: the apex, then every artist ring node in bone name order.</summary>
    private static int[] BuildContractDeltaNodes()
    {
        int[] nodes = new int[ContractDeltaCount];
        // Slot 0 is the apex, so ring bones occupy slots 1 to 32, in the same order that
        // NodeIndexForBoneName produces.
        nodes[0] = 0;
        int slot = 1;

        for (int ring = 1; ring <= ArtistRings; ring++)
        {
            for (int spoke = 1; spoke <= ArtistSpokes; spoke++)
            {
                // The spoke offset of 12 shifts line 1 to full-resolution spoke 12, wrapping
                // modulo 16 inside RingNode.
                nodes[slot++] = RingNode(2 * ring - 1, 12 + 2 * (spoke - 1)); // artist rings sit on the full-resolution odd rings
            }
        }

        return nodes;
    }

    private static int[] BuildNodeToDeltaSlot()
    {
        // 129 covers the apex plus 8 rings of 16 spokes, which is the full-resolution canopy node
        // count that RingNode addresses.
        int[] map = new int[129];
        System.Array.Fill(map, -1);

        for (int i = 0; i < ContractDeltaNodes.Length; i++)
        {
            map[ContractDeltaNodes[i]] = i;
        }

        return map;
    }

    public static bool IsFinite(float3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);

    /// <summary>Inverse surface frame per canopy node of the inflated reference pose at the full-resolution 16-spoke topology.</summary>
    private static floatQuat[] BuildReferenceFrameInvQuats()
    {
        // The reference must match the 16-spoke layout hard-coded in RingNode; the inverse
        // quaternions are indexed by those node numbers.
        ChuteClothTopology reference = ChuteClothTopology.Build(8, 4);
        float3[] bindPositions = new float3[reference.NodeCount];
        reference.FillInflatedPose(bindPositions, 1f, 1f, 1f, false);
        float3 centroid = CanopyCentroid(reference, bindPositions);
        floatQuat[] invQuats = new floatQuat[reference.CanopyNodeCount];

        for (int i = 0; i < invQuats.Length; i++)
        {
            // The transpose of an orthonormal frame is its inverse, so concatenating this with the
            // live frame gives the rotation away from the rest pose.
            invQuats[i] = TrySurfaceFrame(reference, bindPositions, i, centroid, out float4x4 frame)
                ? floatQuat.CreateFromRotationMatrix(float4x4.Transpose(frame))
                : floatQuat.Identity;
        }

        return invQuats;
    }

    /// <summary>Surface frame of one canopy node: normal away from the canopy centroid, tangent along the node's ring (across the first ring for the apex), bitangent their cross product. Returns false where either axis is degenerate.</summary>
    private static bool TrySurfaceFrame(ChuteClothTopology topology, ReadOnlySpan<float3> positions, int node, float3 centroid, out float4x4 frame)
    {
        frame = float4x4.Identity;
        float3 normal = Float3Ex.NormalizeOrZero(positions[node] - centroid);

        // NormalizeOrZero yields zero for a node at the centroid, and the check also rejects NaN.
        if (!(normal.LengthSquared() > 0.5f))
        {
            return false;
        }

        float3 tangent;

        if (node == topology.ApexIndex)
        {
            // The apex has no ring, so its tangent spans across ring 0, from spoke 8 to spoke 0.
            tangent = positions[RingNode(0, 0)] - positions[RingNode(0, ArtistSpokes)];
        }
        else
        {
            // Node 0 is the apex; node n ≥ 1 lies on ring (n-1)/16, spoke (n-1)%16.
            int ring = (node - 1) / (2 * ArtistSpokes);
            int spoke = (node - 1) % (2 * ArtistSpokes);
            tangent = positions[RingNode(ring, spoke + 1)] - positions[RingNode(ring, spoke - 1)];
        }

        // The tangent is projected off the normal, which keeps the frame orthogonal before the
        // cross product.
        tangent = Float3Ex.NormalizeOrZero(tangent - normal * float3.Dot(normal, tangent));

        if (!(tangent.LengthSquared() > 0.5f))
        {
            return false;
        }

        float3 bitangent = float3.Cross(tangent, normal);

        frame = new float4x4(
            tangent.X, tangent.Y, tangent.Z, 0,
            normal.X, normal.Y, normal.Z, 0,
            bitangent.X, bitangent.Y, bitangent.Z, 0,
            0, 0, 0, 1);

        return true;
    }

    private static float3 CanopyCentroid(ChuteClothTopology topology, ReadOnlySpan<float3> positions)
    {
        float3 sum = float3.Zero;
        int canopyNodeCount = topology.CanopyNodeCount;

        for (int i = 0; i < canopyNodeCount; i++)
        {
            sum += positions[i];
        }

        return sum / canopyNodeCount;
    }

    /// <summary>
    /// The double modulo wraps negative spokes, so spoke -1 maps to 15 and spoke 16 maps to 0.
    /// </summary>
    private static int RingNode(int ring, int spoke) => 1 + ring * 16 + (spoke % 16 + 16) % 16;

    /// <summary>
    /// Field order matters here: NodeToDeltaSlot reads ContractDeltaNodes during static
    /// initialisation, so it must stay declared after it.
    /// </summary>
    private static readonly floatQuat[] ReferenceFrameInvQuat = BuildReferenceFrameInvQuats();

    private static readonly int[] ContractDeltaNodes = BuildContractDeltaNodes();
    private static readonly int[] NodeToDeltaSlot = BuildNodeToDeltaSlot();

    private static int NodeIndexForBoneName(ChuteClothTopology topology, ReadOnlySpan<char> boneName)
    {
        if (boneName.SequenceEqual(RootBoneName.AsSpan()))
        {
            return topology.ConfluenceIndex;
        }

        if (boneName.SequenceEqual(ApexBoneName.AsSpan()))
        {
            return topology.ApexIndex;
        }

        if (!boneName.StartsWith(RingPrefix.AsSpan()))
        {
            return -1;
        }

        ReadOnlySpan<char> rest = boneName[RingPrefix.Length..];
        int spokeIndex = rest.IndexOf(SpokeSeparator.AsSpan());

        // A zero index means no ring digits; -1 means the separator is absent.
        if (spokeIndex <= 0)
        {
            return -1;
        }

        if (!int.TryParse(rest.Slice(0, spokeIndex), out int ring) || ring < 1 || ring > ArtistRings)
        {
            return -1;
        }

        if (!int.TryParse(rest[(spokeIndex + SpokeSeparator.Length)..], out int spoke) || spoke < 1 || spoke > ArtistSpokes)
        {
            return -1;
        }

        // Artist ring r maps to full-resolution ring 2r-1, and line s maps to spoke 12+2(s-1); for
        // example, Ring1_Spoke1 maps to node 1+16+12 = 29.
        return RingNode(2 * ring - 1, 12 + 2 * (spoke - 1));
    }
}
