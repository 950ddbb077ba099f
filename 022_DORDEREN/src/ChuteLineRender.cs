/*
 * Draws a chute's suspension lines and riser as tube splines. Cloth node positions are gathered
 * for each line chain and for the riser, then SplineCurve turns them into local-frame samples
 * stored one after another in a caller-owned buffer, all chains first and the riser last. Draw
 * transforms that buffer into the ego frame and submits one tube per chain plus one for the riser.
 * The local buffer is rebuilt only when Draw is asked to; otherwise the earlier samples are
 * reused.
 */
#nullable enable
using System;
using Ellatix.Numerics;

namespace DORDEREN;

public static class ChuteLineRender
{
    // Six sides keeps the rod visually round.
    private const int TUBE_RADIAL_SEGMENTS = 6;
    /// <summary>
    /// Tube radii; the riser tube is drawn thicker than each suspension chain.
    /// </summary>
    private const float CHAIN_TUBE_RADIUS = 0.012f;
    private const float RISER_TUBE_RADIUS = 0.02f;

    // Sample between cloth nodes so the renderer can bend through node->pin / node->confluence without changing topology.
    private const int CURVE_SAMPLES_PER_SEGMENT = 4;

    // A chain of N nodes spans N-1 segments of CURVE_SAMPLES_PER_SEGMENT samples each, plus the closing node.
    private static int CurveSampleCount(int nodeCount) => (nodeCount - 1) * CURVE_SAMPLES_PER_SEGMENT + 1;

    /// <summary>
    /// Total number of samples the local buffer must hold. With Build's defaults of 8 chains of 4
    /// segments and 2 riser segments, this is 8 × 17 + 9 = 145.
    /// </summary>
    public static int LocalSampleCount(ChuteClothTopology topology) =>
        topology.LineChains * CurveSampleCount(topology.LineSegmentsPerChain + 1)
        + CurveSampleCount(topology.RiserNodes.Length);

    /// <summary>
    /// Builds the local-frame spline samples for the chute's suspension chains and main riser.
    /// </summary>
    public static void BuildLocalSamples(
        ChuteClothTopology topology,
        ReadOnlySpan<float3> positionsLocal,
        Span<SplineRenderer.TRSComponents> dst)
    {
        int lineNodes = topology.LineSegmentsPerChain + 1;
        ReadOnlySpan<int> riserNodes = topology.RiserNodes;
        int chainSampleCount = CurveSampleCount(lineNodes);
        int riserSampleCount = CurveSampleCount(riserNodes.Length);

        int sampleIndex = 0;
        // One scratch buffer serves both the chains and the riser, so it is sized to whichever has
        // more nodes.
        Span<float3> chainNodes = stackalloc float3[Math.Max(lineNodes, riserNodes.Length)];
        for (int chainIndex = 0; chainIndex < topology.LineChains; chainIndex++)
        {
            ReadOnlySpan<int> nodes = topology.LineChainNodes(chainIndex);
            for (int node = 0; node < nodes.Length; node++)
                chainNodes[node] = positionsLocal[nodes[node]];
            // Each chain's samples go into the next slice in turn, in the same order Draw uses
            // when it assigns sample counts and radii.
            SplineCurve.BuildSamples(chainNodes[..nodes.Length], dst.Slice(sampleIndex, chainSampleCount));
            sampleIndex += chainSampleCount;
        }

        for (int node = 0; node < riserNodes.Length; node++)
            chainNodes[node] = positionsLocal[riserNodes[node]];
        SplineCurve.BuildSamples(chainNodes[..riserNodes.Length], dst.Slice(sampleIndex, riserSampleCount));
    }

    /// <summary>
    /// Emits chute tube splines for the given viewport; positions are parent local (not body).
    /// </summary>
    public static void Draw(
        ChuteClothTopology topology,
        ReadOnlySpan<float3> positionsLocal,
        in double4x4 local2Ego,
        Viewport viewport,
        int frameIndex,
        SplineRenderer.TRSComponents[] localSamples,
        bool rebuildLocal)
    {
        // With too few positions or too small a sample cache, nothing is drawn, so no read goes
        // past the spans.
        if (positionsLocal.Length < topology.NodeCount)
            return;
        if (localSamples.Length < LocalSampleCount(topology))
            return;

        SplineRenderer.PerDrawData perDrawData = BuildPerDrawData();

        int lineNodes = topology.LineSegmentsPerChain + 1;
        ReadOnlySpan<int> riserNodes = topology.RiserNodes;
        int chainSampleCount = CurveSampleCount(lineNodes);
        int riserSampleCount = CurveSampleCount(riserNodes.Length);
        int splineCount = topology.LineChains + 1;
        int sampleCount = topology.LineChains * chainSampleCount + riserSampleCount;

        // Without a rebuild, the samples left in localSamples by an earlier call are drawn as they
        // are.
        if (rebuildLocal)
            BuildLocalSamples(topology, positionsLocal, localSamples.AsSpan(0, sampleCount));

        float4x4 local2Ego4 = local2Ego.Pack();
        float4x4 ego2World4 = local2Ego4;
        // Clearing the W row drops the translation, so the quaternion holds only the rotation part
        // of local2Ego. Sample orientations get this rotation, while positions get the full
        // transform.
        ego2World4.W = new float4(0f, 0f, 0f, 1f);
        floatQuat ego2World = floatQuat.CreateFromRotationMatrix(ego2World4);

        Span<SplineRenderer.TRSComponents> samples = stackalloc SplineRenderer.TRSComponents[sampleCount];
        Span<int> splineSampleCounts = stackalloc int[splineCount];
        Span<float> radii = stackalloc float[splineCount];

        for (int i = 0; i < sampleCount; i++)
        {
            samples[i] = new SplineRenderer.TRSComponents
            {
                Position = Float3Ex.Transform(localSamples[i].Position, local2Ego4),
                Rotation = QuaternionEx.Concatenate(localSamples[i].Rotation, ego2World)
            };
        }

        for (int i = 0; i < topology.LineChains; i++)
        {
            splineSampleCounts[i] = chainSampleCount;
            radii[i] = CHAIN_TUBE_RADIUS;
        }
        // The last spline is the riser, matching its place at the end of the sample buffer.
        splineSampleCounts[splineCount - 1] = riserSampleCount;
        radii[splineCount - 1] = RISER_TUBE_RADIUS;

        SplineRenderer.AddTubes(samples, splineSampleCounts, radii, LineColor, UvScale,
            TUBE_RADIAL_SEGMENTS, in perDrawData, viewport, frameIndex);
    }

    private static TextureReference? _lineTexture;

    private static SplineRenderer.PerDrawData BuildPerDrawData()
    {
        // The texture is looked up once and cached; the albedo, normal and PBR slots all bind this
        // same texture.
        _lineTexture ??= ModLibrary.Get<TextureReference>("DefaultPbrMap");

        return new SplineRenderer.PerDrawData
        {
            AlbedoTextureIndex = _lineTexture.BindlessHandle,
            NormalTextureIndex = _lineTexture.BindlessHandle,
            PbrTextureIndex = _lineTexture.BindlessHandle
        };
    }

    private static readonly float4 LineColor = new(0.85f, 0.82f, 0.75f, 0f);
    private static readonly float2 UvScale = new(1f, 1f);
}
