/*
 * Draws shadow casters into the light system's shadow atlas, one bucket per shadow-casting light
 * slot, each registered on the render system's ShadowBucketSystem. Each frame PrepareShadowCasters
 * culls the render system's shadow pool against each light's range. Build then lays each bucket's
 * instances and commands out one after another in the render system's current buffer slices.
 * DrawShadowCastersForLight replays a bucket once per face, and FinishShadowCasters clears the
 * shared shadow bucket system. The bucketed draw runs are keyed by the render system's CSM depth
 * techniques and are mapped by reference to this provider's own depth techniques. Those techniques
 * are built for the atlas pass with zero bias.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RenderCore;
using RenderCore.Systems;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;

namespace DORDEREN;

public class SuperMeshShadowCasterProvider : IShadowCasterProvider, IDisposable
{
    public string DebugName => "SuperMesh";
    public ProfilerTag ShadowTag => Profiler.GpuTag.LightShadowSuperMesh;
    /// <summary>
    /// True when at least one bucket produced draws in the last PrepareShadowCasters.
    /// </summary>
    public bool HasDraws => _hasPreparedDraws;

    public CpuPhaseTimer TimerPrepare { get; set; } = new(60);
    public CpuPhaseTimer TimerDraw { get; set; } = new(60);

    private bool _hasPreparedDraws;

    private readonly SuperMeshRenderSystem _renderSystem;

    private readonly MeshRenderTechnique _staticDepth;
    private readonly MeshRenderTechnique _skinnedDepth;

    /// <summary>
    /// Draw runs whose MeshRenderer equals one of these by reference are redrawn with the matching
    /// atlas technique.
    /// </summary>
    private readonly IMeshRenderer _staticDepthKey;
    private readonly IMeshRenderer _skinnedDepthKey;

    private ByteSize _cachedUboOffset;

    private LightShadowBucket<InstanceData>[] _buckets;

    /// <summary>
    /// Extra distance added to the light-to-renderable cull range in IsVisibleToLight.
    /// </summary>
    const float LIGHT_CULL_PAD = 0.1f;

    /// <summary>
    /// The set the depth techniques take the shadow layout at (after their own set, textures and
    /// materials).
    /// </summary>
    const int LIGHT_VP_SET = 3;

    /// <summary>
    /// One per light slot; keeps its bucket handle, the draw runs and the draw context produced by
    /// its last Build.
    /// </summary>
    private class LightShadowBucket<T> where T : unmanaged
    {
        public ShadowBucketHandle Handle;
        public List<MeshBucketDrawCount> DrawCalls;
        public MeshDrawContext Context;
        public bool HasDraws;
        public LightShadowBucket(ShadowBucketSystem<T> inBucketSystem, int inCapacity)
        {
            Handle = inBucketSystem.RegisterShadowCaster();
            DrawCalls = new List<MeshBucketDrawCount>(inCapacity);
        }

        public bool Build(SuperMeshRenderSystem inRenderSystem)
        {
            // Old runs are dropped first; new commands and instances are written at the render
            // system's current offsets.
            DrawCalls.Clear();
            inRenderSystem.GetIndirectDrawBuffers(out var instanceBuffer, out var indirectBuffer);

            inRenderSystem.ShadowBucketSystem.UpdateListsForIndirectDraws(
                Handle,
                instanceBuffer, out var instanceCount,
                indirectBuffer, out var indirectCount,
                DrawCalls);

            // The offsets still move by the reported counts, so later buckets start after anything
            // this one wrote.
            if (instanceCount == 0)
            {
                inRenderSystem.ConsumeIndirectDrawBuffers(instanceCount, indirectCount);
                HasDraws = false;
                return false;
            }

            // Read before consuming, because consuming moves the offsets past this bucket's range.
            var indirectOffsets = inRenderSystem.IndirectOffset;
            var instanceOffsets = inRenderSystem.InstanceOffset;

            inRenderSystem.ConsumeIndirectDrawBuffers(instanceCount, indirectCount);

            // Camera fields are placeholders because the light's view-projection is bound
            // separately at set 3. The instance offset is turned from elements into bytes, e.g.
            // element 8292 × sizeof(InstanceData). The command count is filled per run at draw
            // time.
            Context = new MeshDrawContext
            {
                CamView = float4x4.Identity,
                CamProj = float4x4.Identity,
                CamViewInv = float4x4.Identity,
                CamProjInv = float4x4.Identity,
                CamViewProj = float4x4.Identity,
                CamViewProjInv = float4x4.Identity,
                CamPos = float3.Zero,
                CamDir = float3.UnitZ,
                CamAspectRatio = 1f,
                CamExposure = 1f,
                GlobalTime = (float)Program.GetPlayerTime(),
                IndirectDrawBuffer = inRenderSystem.IndirectBuffer,
                IndirectDrawBufferOffset = indirectOffsets,
                IndirectDrawBufferCount = 0,
                InstanceBuffer = inRenderSystem.InstanceBuffer,
                InstanceBufferOffset = instanceOffsets * ByteSize.Of<InstanceData>()
            };
            HasDraws = true;
            return true;
        }
    }

    public SuperMeshShadowCasterProvider(SuperMeshRenderSystem inRenderSystem, ILightSystem inLightSystem)
    {
        _renderSystem = inRenderSystem;
        var device = inRenderSystem.DeviceCtx.Device;

        // Separate depth techniques built for the atlas render pass and light shadow layout, with
        // depth and slope bias both zero.
        inRenderSystem.SetupDepthRenderers(device, inLightSystem.GetShadowAtlasRenderPassInfo(), inLightSystem.GetShadowDescriptorSetLayout(), 0f, 0f, out _staticDepth, out _skinnedDepth);
        var lightMax = inLightSystem.MaxShadowCasters;
        var bucketSystem = inRenderSystem.ShadowBucketSystem;
        // One bucket per possible shadow caster, indexed like the casting-light span.
        _buckets = new LightShadowBucket<InstanceData>[lightMax];
        for (var i = 0; i < lightMax; i++) _buckets[i] = new LightShadowBucket<InstanceData>(bucketSystem, lightMax);

        // The light's view-projection set is bound by DrawShadowCastersForLight with each face's
        // offset, not the cascade set Draw would bind; viewport and scissor change per face.
        foreach (var technique in (ReadOnlySpan<MeshRenderTechnique>)[_staticDepth, _skinnedDepth])
        {
            technique.ShadowSetBinding = -1;
            technique.PipelineWrapper.CreationSettings.DynamicStates = [VkDynamicState.Viewport, VkDynamicState.Scissor];
        }

        // Only vertex shaders are loaded, without the pipeline-options flag.
        Rendering.Utils.SetShaderFromMod(_staticDepth.PipelineWrapper, device, "ModelShadowVert");
        Rendering.Utils.SetShaderFromMod(_skinnedDepth.PipelineWrapper, device, "ModelShadowSkinnedVert");

        _staticDepth.Rebuild();
        _skinnedDepth.Rebuild();

        _staticDepthKey = inRenderSystem.MeshRendererStaticDepth;
        _skinnedDepthKey = inRenderSystem.MeshRendererSkinnedDepth;
    }

    /// <summary>
    /// No-op when the count is unchanged; otherwise all old handles are unregistered before fresh
    /// buckets are registered, and those start with no draws.
    /// </summary>
    public void RebuildBuckets(int newMaxCasters)
    {
        if (newMaxCasters == _buckets.Length)
        {
            return;
        }

        foreach (var t in _buckets)
        {
            _renderSystem.ShadowBucketSystem.UnregisterShadowCaster(t.Handle);
        }

        _buckets = new LightShadowBucket<InstanceData>[newMaxCasters];
        for (var i = 0; i < newMaxCasters; i++)
        {
            _buckets[i] = new LightShadowBucket<InstanceData>(_renderSystem.ShadowBucketSystem, newMaxCasters);
        }
    }
    
    /// <summary>
    /// Bounding-sphere test in double precision on squared distances: with Range 10 and Radius 2
    /// the limit is 12.1, so dist2 must be at most 146.41.
    /// </summary>
    private static bool IsVisibleToLight(in ShadowRenderable renderable, in Light light)
    {
        var worldPos = double3.Unpack(renderable.Position);
        var cullRange = light.Range + renderable.Radius + LIGHT_CULL_PAD;
        var dist2 = (light.Position - worldPos).LengthSquared();
        return dist2 <= cullRange * (double)cullRange;
    }

    /// <summary>
    /// Fills each casting light's bucket with the pooled renderables inside its range, then lays
    /// the buckets out one after another in the frame's instance and indirect slices.
    /// </summary>
    public bool PrepareShadowCasters(ReadOnlySpan<Light> inCastingLights, int inFrameIndex)
    {
        TimerPrepare.Start();

        _hasPreparedDraws = false;
        // A span over the list, so the pool must not be resized while this loop runs.
        var pool = CollectionsMarshal.AsSpan(_renderSystem.ShadowRenderablePool);
        for (var lightIdx = 0; lightIdx < _buckets.Length; lightIdx++)
        {
            var bucket = _buckets[lightIdx];
            // Resetting every slot, including those past the casting-light count, stops stale
            // draws from being replayed for lights absent this frame.
            bucket.HasDraws = false;
            if (lightIdx >= inCastingLights.Length)
                continue;

            ref readonly var light = ref inCastingLights[lightIdx];
            foreach (ref readonly var renderable in pool)
            {
                if (IsVisibleToLight(renderable, light))
                    _renderSystem.ShadowBucketSystem.DrawMeshInstance(bucket.Handle, renderable.BucketHandle, renderable.InstanceData);
            }

            // Build runs for each slot with a light, even with no visible instances; buckets are
            // laid out in light order and any one with draws sets the result.
            _hasPreparedDraws |= bucket.Build(_renderSystem);
        }

        TimerPrepare.Stop(false);
        return _hasPreparedDraws;
    }

    /// <summary>
    /// Draws the light's bucket once per face: the face's viewport and scissor, the light's
    /// view-projection slot at set 3 (bound with the drawing technique's layout), then each run of
    /// indirect commands with this provider's atlas technique standing for the CSM one that keyed
    /// the bucket.
    /// </summary>
    public void DrawShadowCastersForLight(CommandBuffer inCmdBuffer, VkDescriptorSet inVpSet, ReadOnlySpan<ShadowFaceDrawInfo> inFaces, int inLightIndex, int inFrameIndex)
    {
        // The unsigned cast rejects negative and too-large indices in one compare, since −1
        // becomes 4294967295.
        if ((uint)inLightIndex >= (uint)_buckets.Length)
            return;
        var bucket = _buckets[inLightIndex];
        if (!bucket.HasDraws)
            return;

        TimerDraw.Start();

        foreach (ref readonly var face in inFaces)
        {
            inCmdBuffer.SetViewport(face.Viewport);
            inCmdBuffer.SetScissor(face.Scissor);

            var context = bucket.Context;
            // Restarts at the bucket's first command for each face, so every face replays the same
            // commands.
            var firstCommand = context.IndirectDrawBufferOffset;
            foreach (var drawCall in bucket.DrawCalls)
            {
                // Runs whose renderer matches neither key are not drawn, but their command count
                // still advances firstCommand: runs of 3 and 5 at offset 40 start at 40 and 43.
                var technique = ReferenceEquals(drawCall.MeshRenderer, _skinnedDepthKey) ? _skinnedDepth
                    : ReferenceEquals(drawCall.MeshRenderer, _staticDepthKey) ? _staticDepth
                    : null;
                if (technique is not null)
                {
                    // Bound before each run with that technique's own pipeline layout, using the
                    // face's dynamic offset into the view-projection set.
                    inCmdBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, technique.PipelineWrapper.PipelineLayout, LIGHT_VP_SET,
                        [inVpSet], [(ByteSize32)face.VpDynamicOffset]);
                    context.IndirectDrawBufferOffset = firstCommand;
                    context.IndirectDrawBufferCount = drawCall.DrawCmdCount;
                    technique.Draw(inCmdBuffer, context);
                }
                firstCommand += drawCall.DrawCmdCount;
            }
        }

        TimerDraw.Stop(false);
    }

    public void FinishShadowCasters()
    {
        // Only the draw timer is finished here; clearing the shared shadow bucket system also
        // affects buckets keyed by other handles, such as the sun's.
        TimerDraw.FinishFrame();
        _renderSystem.ShadowBucketSystem.Clear(false);
    }

    public void Dispose()
    {
        _staticDepth.Dispose();
        _skinnedDepth.Dispose();
        // Unregisters every bucket handle from the shared shadow bucket system after disposing the
        // atlas techniques.
        foreach (var t in _buckets) _renderSystem.ShadowBucketSystem.UnregisterShadowCaster(t.Handle);
    }

    public void ResetWorstTimer()
    {
        TimerPrepare.ResetWorst();
        TimerDraw.ResetWorst();
    }
}
