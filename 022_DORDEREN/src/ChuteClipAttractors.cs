/*
 * Turns the imported parachute reefing and line-stretch clips into target positions for the
 * canopy's cloth nodes. On first use EnsureLoaded loads the canopy mesh and both clips, maps the
 * clip skeleton's bones to cloth nodes through ChuteCanopyBones, builds a fill table and caches
 * bind measurements in static fields. A failed load leaves the class unavailable and is tried
 * again on the next call. TryFillCanopyPose has EnsureRawPose sample the chosen clip into
 * bone-space targets, cached by clip and time, then scales and lifts them to the requested
 * diameter, fill and line extension.
 */
using System;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Numerics;
using Core;
using RenderCore;
using RenderCore.Animation;

namespace DORDEREN;

/// <summary>
/// Canopy shape targets sampled from the imported parachute reefing and line-stretch clips.
/// </summary>
public static class ChuteClipAttractors
{
    private const string ReefingAnimId = "ParachuteCanopyAnimReefingGlb";
    private const string LineStretchAnimId = "ParachuteCanopyAnimLineStretchGlb";

    /// <summary>
    /// Limits the unavailable warning to one log entry, while the load itself is retried on every
    /// call until it succeeds.
    /// </summary>
    private static bool _loggedUnavailable;
    private static AnimationAssetRef? _clip;
    private static AnimationAssetRef? _lineStretchClip;

    /// <summary>
    /// True only once EnsureLoaded has stored every table, because _clip is assigned last.
    /// </summary>
    public static bool IsLive => _clip != null;

    /// <summary>Why the imported canopy clip could not replace the procedural attractor; meaningful when <see cref="IsLive"/> is false.</summary>
    public static string? UnavailableReason { get; private set; }

    /// <summary>Length of the given clip in seconds; false with zero while the assets are unavailable.</summary>
    public static bool TryGetClipLengthS(ChuteClipKind kind, out float lengthS)
    {
        // Loading happens on demand here, so asking for a length can trigger the full asset load.
        if (!EnsureLoaded())
        {
            lengthS = 0;
            return false;
        }

        lengthS = ClipFor(kind).AnimLength;
        return true;
    }

    /// <summary>
    /// The apex is canopy node 0; BuildTable fills it first and uses it as the inner neighbor of
    /// ring 0.
    /// </summary>
    private const int ApexNode = 0;

    /// <summary>Bind hem radius and mean bind hem height of the <c>Ring4_Spoke*</c> bones.</summary>
    private static float _bindHemRadius;
    private static float _bindHemHeightY;

    /// <summary>
    /// Cloth node per clip bone, or -1 where the bone name is outside the contract.
    /// </summary>
    private static int[]? _boneNodeIndex;
    /// <summary>
    /// First bone bound to the confluence node, or -1 when none is; its scale is forced to 1.
    /// </summary>
    private static int _rootBoneIndex;
    /// <summary>
    /// Bones of the even spokes on ring 7, the outermost artist ring, whose sampled Y values are
    /// averaged per sample.
    /// </summary>
    private static int[]? _hemBoneIndices;
    /// <summary>
    /// Per canopy node, the bone that drives it directly, or -1 for nodes filled by FillMidpoint.
    /// </summary>
    private static int[]? _directBoneIndex;
    private static int[]? _order;
    private static int[]? _midA;
    private static int[]? _midB;

    /// <summary>The clip output, resampled only when the clip or the sample time changes.</summary>
    private static TransformTRS[]? _bindPose;
    /// <summary>
    /// Scratch pose the clip is sampled into; it is reseeded from _bindPose before each sample.
    /// </summary>
    private static TransformTRS[]? _rawSample;
    private static float3[]? _rawTargets;
    private static float _rawAvgHemY;
    private static IAnimation? _rawSampleClip;
    /// <summary>
    /// NaN never compares equal, so the first EnsureRawPose call always samples.
    /// </summary>
    private static float _rawSampleTimeS = float.NaN;

    /// <summary>Fills the canopy-node targets of the sampled clip pose, scaled to the canopy diameter, and the scale of every clip bone (1 for the root and unresolved bones). Returns false while the assets are unavailable.</summary>
    public static bool TryFillCanopyPose(Span<float3> canopyTargets, Span<float> boneScales, ChuteClipKind kind, float clipTimeS,
        bool traveling, float diameter, float reefFactor, float fill, float minFillScale, float lineExtension)
    {
        if (!EnsureLoaded())
        {
            return false;
        }

        EnsureRawPose(ClipFor(kind), clipTimeS);

        TransformTRS[] raw = _rawSample!;
        int[] boneNodeIndex = _boneNodeIndex!;
        int boneCount = int.Min(boneNodeIndex.Length, int.Min(raw.Length, boneScales.Length));

        for (int i = 0; i < boneCount; i++)
        {
            // Bones without a node and the root report scale 1; the others pass on the X component
            // of the sampled scale.
            boneScales[i] = i == _rootBoneIndex || boneNodeIndex[i] < 0 ? 1 : raw[i].Scale.X;
        }

        // Converts bone units to world units so the bind hem radius spans half the diameter; with
        // diameter 10 and a bind hem radius of 2.5, bindScale is 2.
        float bindScale = _bindHemRadius > 0 ? 0.5f * diameter / _bindHemRadius : 1;
        // The world-space hem height above the confluence is divided by bindScale to express it in
        // bone units.
        float bindHemHeightBones = ChuteClothTopology.HemHeightAboveConfluence(diameter, reefFactor) / bindScale;

        float relaxedHemHeightBones = bindHemHeightBones;

        float hemHeightScale = 1;

        // Only while traveling does the sampled hem height shrink the offset, as the ratio of mean
        // sampled hem Y to mean bind hem Y, clamped to 0..1.
        if (traveling && _hemBoneIndices!.Length != 0 && _bindHemHeightY != 0)
        {
            hemHeightScale = float.Clamp(_rawAvgHemY / _bindHemHeightY, 0, 1);
        }

        float hemHeightBones = (relaxedHemHeightBones - _bindHemHeightY) * hemHeightScale;
        float clampedFill = float.Max(minFillScale, fill);
        // While reefed (reefFactor below 1) the size is not reduced by fill.
        float sizeFill = reefFactor < 1 ? 1 : clampedFill;

        // The canopy is lifted by at least the line extension, so stretched lines raise it even at
        // small fill.
        float lift = float.Clamp(float.Max(sizeFill, lineExtension), 0, 1);

        float scaleXY = bindScale * sizeFill;
        float scaleZ = bindScale * sizeFill;
        // With bindScale 2, relaxed height 3, bind hem Y 1, scale 1 and sizeFill and lift 1,
        // hemHeightBones is 2 and the offset is 2*(3 + (2 - 3)) = 4, so a hem at bone Y 1 lands at
        // 2*1 + 4 = 6, the requested hem height.
        float heightOffset = bindScale * (lift * relaxedHemHeightBones + sizeFill * (hemHeightBones - relaxedHemHeightBones));

        float3[] raws = _rawTargets!;
        int targetCount = int.Min(raws.Length, canopyTargets.Length);

        for (int i = 0; i < targetCount; i++)
        {
            float3 p = raws[i];

            canopyTargets[i] = new float3(
                scaleXY * p.X,
                scaleZ * p.Y + heightOffset,
                scaleXY * p.Z);
        }

        return true;
    }

    /// <summary>
    /// Any kind other than LineStretch selects the reefing clip.
    /// </summary>
    private static AnimationAssetRef? ClipFor(ChuteClipKind kind)
    {
        return kind switch
        {
            ChuteClipKind.LineStretch => _lineStretchClip,
            _ => _clip,
        };
    }

    private static void EnsureRawPose(IAnimation clip, float timeS)
    {
        // The cached targets are reused when both the clip instance and the exact time match the
        // last sample.
        if (ReferenceEquals(clip, _rawSampleClip) && timeS == _rawSampleTimeS)
        {
            return;
        }

        TransformTRS[] raw = _rawSample!;
        TransformTRS[] bind = _bindPose!;
        float3[] targets = _rawTargets!;
        int[] hemBoneIndices = _hemBoneIndices!;
        int[] order = _order!;
        int[] directBoneIndex = _directBoneIndex!;
        int[] midA = _midA!;
        int[] midB = _midB!;

        // Copying the bind pose first gives bones the clip leaves unanimated their rest transform
        // after sampling.
        bind.AsSpan(0, int.Min(bind.Length, raw.Length)).CopyTo(raw);
        clip.Sample(timeS, raw);
        _rawSampleClip = clip;
        _rawSampleTimeS = timeS;

        // Seed from the bind pose so bones the clip does not animate keep their rest transform.
        float avgHemY = 0;

        for (int i = 0; i < hemBoneIndices.Length; i++)
        {
            avgHemY += raw[hemBoneIndices[i]].Translation.Y;
        }

        _rawAvgHemY = hemBoneIndices.Length != 0 ? avgHemY / hemBoneIndices.Length : 0;

        // Order matters: every midpoint node comes after both of its neighbors in _order, so
        // FillMidpoint reads only nodes filled earlier in this pass.
        for (int n = 0; n < order.Length; n++)
        {
            int node = order[n];
            int directBone = directBoneIndex[node];

            if (directBone >= 0)
            {
                // Direct nodes take the bone's sampled local translation unchanged; scaling
                // happens later in TryFillCanopyPose.
                targets[node] = raw[directBone].Translation;
                continue;
            }

            FillMidpoint(targets, node, midA, midB);
        }
    }

    /// <summary>Fills a node the clip bones skip with the midpoint of its two already filled neighbors, pushed out to their mean distance from the canopy axis.</summary>
    private static void FillMidpoint(Span<float3> canopyTargets, int node, int[] midA, int[] midB)
    {
        float3 a = canopyTargets[midA[node]];
        float3 b = canopyTargets[midB[node]];
        float3 target = 0.5f * (a + b);
        // Y stays the plain average; only the horizontal distance is restored, so for a at (1,0,0)
        // and b at (0,0,1) the midpoint (0.5,0,0.5) at radius about 0.707 is pushed out to about
        // (0.707,0,0.707).
        float meanRadius = 0.5f * (MathF.Sqrt(a.X * a.X + a.Z * a.Z) + MathF.Sqrt(b.X * b.X + b.Z * b.Z));
        float midRadius = MathF.Sqrt(target.X * target.X + target.Z * target.Z);

        // Keep the neighbors' mean radius so the midpoint does not cut the chord inward; left as is near the axis.
        if (midRadius > 1e-6f)
        {
            float scaleXZ = meanRadius / midRadius;
            target.X *= scaleXZ;
            target.Z *= scaleXZ;
        }

        canopyTargets[node] = target;
    }

    private static bool EnsureLoaded()
    {
        if (_clip != null)
        {
            return true;
        }

        try
        {
            SuperMeshRenderSystem system = Program.Instance.SuperMeshRenderSystem;

            // The skinned canopy mesh is loaded before the clips, although its result is not kept
            // here.
            system.GltfSystemSkinned.GetOrLoad(new AssetName("ParachuteCanopyGlb"));
            AnimationAssetRef clip = system.AnimationClipSystem.GetOrLoad(new AssetName(ReefingAnimId));
            AnimationAssetRef lineStretchClip = system.AnimationClipSystem.GetOrLoad(new AssetName(LineStretchAnimId));

            Skeleton skeleton = clip.Skeleton.SkeletonData;
            int boneCount = skeleton.BoneCount;
            int[] boneNodeIndex = new int[boneCount];
            ChuteClothTopology topology = ChuteClothSystem.Topology;
            int resolved = ChuteCanopyBones.ResolveBoneNodes(topology, skeleton.BoneNames, boneNodeIndex);

            // Fewer resolved bones than the contract needs makes the load fail, and the catch
            // below records the reason.
            if (resolved < ChuteCanopyBones.ContractBoneCount)
            {
                throw new InvalidOperationException("Reefing clip skeleton resolved only " + resolved + "/" + ChuteCanopyBones.ContractBoneCount + " contract bones");
            }

            BuildTable(topology, boneNodeIndex, out int[] directBoneIndex, out int[] order, out int[] midA, out int[] midB);

            int rootBoneIndex = -1;

            for (int i = 0; i < boneNodeIndex.Length; i++)
            {
                if (boneNodeIndex[i] == topology.ConfluenceIndex)
                {
                    rootBoneIndex = i;
                    break;
                }
            }

            int[] hemBoneIndices = new int[ChuteCanopyBones.ArtistSpokes];
            const int hemRingIndex = (2 * ChuteCanopyBones.ArtistRings) - 1;

            // Steps over the 16 full-resolution spokes two at a time, keeping the 8 spokes that
            // carry artist bones.
            for (int s = 0; s < 2 * ChuteCanopyBones.ArtistSpokes; s += 2)
            {
                hemBoneIndices[s / 2] = directBoneIndex[ChuteClothTopology.NodeIndex(hemRingIndex, s)];
            }

            float bindHemRadius = ChuteCanopyBones.MeasureBindHemRadius(skeleton);
            float bindHemHeightY = ChuteCanopyBones.MeasureBindHemHeightY(skeleton);

            TransformTRS[] bindPose = new TransformTRS[boneCount];
            ComputeBindPose(skeleton, bindPose);

            TransformTRS[] rawSample = new TransformTRS[boneCount];
            float3[] rawTargets = new float3[topology.CanopyNodeCount];

            // All fields are assigned only after every step above succeeded, so a throw leaves the
            // previous state untouched.
            _boneNodeIndex = boneNodeIndex;
            _rootBoneIndex = rootBoneIndex;
            _hemBoneIndices = hemBoneIndices;
            _directBoneIndex = directBoneIndex;
            _order = order;
            _midA = midA;
            _midB = midB;
            _bindHemRadius = bindHemRadius;
            _bindHemHeightY = bindHemHeightY;
            _bindPose = bindPose;
            _rawSample = rawSample;
            _rawTargets = rawTargets;
            // Clearing the cache forces the next EnsureRawPose to sample with the new tables.
            _rawSampleClip = null;
            _rawSampleTimeS = float.NaN;
            _clip = clip;
            _lineStretchClip = lineStretchClip;
            return true;
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause, not a wrapping exception.
            UnavailableReason = ex.GetBaseException().Message;

            if (!_loggedUnavailable)
            {
                _loggedUnavailable = true;
                LogCategory log = DefaultCategory.Log;
                log.Warning($"Chute clip attractors unavailable, cloth canopy attractors stay procedural: {UnavailableReason}");
            }

            return false;
        }
    }

    /// <summary>Bind local pose of every bone, decomposed from the skeleton's default local matrices.</summary>
    private static void ComputeBindPose(Skeleton skeleton, Span<TransformTRS> pose)
    {
        NativeList<float4x4>? localPose = skeleton.DefaultLocalPose;

        // Without default matrices the pose is left as it is, in this case all default values.
        if (localPose is null)
        {
            return;
        }

        int boneCount = int.Min((int)localPose.Count, pose.Length);

        for (int i = 0; i < boneCount; i++)
        {
            pose[i] = TransformTRS.FromMatrix(localPose[i]);
        }
    }

    /// <summary>Node fill order with the two neighbors of every filled node: bone-bound nodes first, then the odd spokes of the bone rings, then the rings between them, then ring 0 between the apex and ring 1.</summary>
    private static void BuildTable(ChuteClothTopology topology, int[] boneNodeIndex, out int[] directBoneIndex, out int[] order, out int[] midA, out int[] midB)
    {
        // Covers canopy nodes only; confluence and other nodes beyond this count are ignored.
        int nodeCount = topology.CanopyNodeCount;
        directBoneIndex = new int[nodeCount];
        System.Array.Fill(directBoneIndex, -1);

        // Where several bones bind one node, the last one wins.
        for (int i = 0; i < boneNodeIndex.Length; i++)
        {
            int node = boneNodeIndex[i];

            if (node >= 0 && node < nodeCount)
            {
                directBoneIndex[node] = i;
            }
        }

        order = new int[nodeCount];
        midA = new int[nodeCount];
        midB = new int[nodeCount];

        const int spokes = ChuteCanopyBones.ArtistSpokes * 2;
        int count = 0;

        // Bone-bound nodes: the apex, then the even spokes of the odd rings.
        order[count++] = ApexNode;

        // Odd rings 1, 3, 5 and 7 carry the artist bones on their even spokes: 4 rings of 8 nodes
        // after the apex.
        for (int ring = 1; ring < ChuteCanopyBones.ArtistRings * 2; ring += 2)
        {
            for (int spoke = 0; spoke < spokes; spoke += 2)
            {
                order[count++] = ChuteClothTopology.NodeIndex(ring, spoke);
            }
        }

        // Odd spokes of those rings lie between the two bone spokes beside them on the same ring.
        for (int ring = 1; ring < ChuteCanopyBones.ArtistRings * 2; ring += 2)
        {
            for (int spoke = 1; spoke < spokes; spoke += 2)
            {
                int node = ChuteClothTopology.NodeIndex(ring, spoke);
                midA[node] = ChuteClothTopology.NodeIndex(ring, spoke - 1);
                midB[node] = ChuteClothTopology.NodeIndex(ring, spoke + 1);
                order[count++] = node;
            }
        }

        // Even rings 2, 4 and 6 take every spoke from the odd rings directly inside and outside
        // them, which are complete by now.
        for (int ring = 2; ring < ChuteCanopyBones.ArtistRings * 2; ring += 2)
        {
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                int node = ChuteClothTopology.NodeIndex(ring, spoke);
                midA[node] = ChuteClothTopology.NodeIndex(ring - 1, spoke);
                midB[node] = ChuteClothTopology.NodeIndex(ring + 1, spoke);
                order[count++] = node;
            }
        }

        // Ring 0 sits between the apex and ring 1.
        for (int spoke = 0; spoke < spokes; spoke++)
        {
            int node = ChuteClothTopology.NodeIndex(0, spoke);
            midA[node] = ApexNode;
            midB[node] = ChuteClothTopology.NodeIndex(1, spoke);
            order[count++] = node;
        }
    }
}
