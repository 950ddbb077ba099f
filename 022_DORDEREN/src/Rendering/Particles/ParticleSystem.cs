/*
 * Builds and drives a GPU particle system with one shared particle data buffer and a fixed pool of
 * emitters over it. It also holds two mesh buffers, a set of compute updaters and a set of
 * renderers, each created once and shared by every emitter. An emitter is set up from a mod
 * library reference, which picks one renderer and a list of updaters for that emitter to register
 * with. Each frame the caller uses UpdateEmitters for CPU-side state and UpdateRenderData to write
 * instance data. UpdateParticles then writes per-emitter parameters and records compute
 * dispatches, and the two WriteCommandsColor methods record draws. When the particles graphics
 * setting is off, each of these per-frame methods returns at once.
 */
using System;
using System.Collections.Generic;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using DORDEREN.Rendering.Particles.MeshBuffers;

namespace DORDEREN.Rendering.Particles
{
    /// <summary>
    /// Generic over the per-particle update and render structs; the unmanaged constraint keeps both
    /// as plain value types with no managed references inside.
    /// </summary>
    public class ParticleSystem<TUpdate, TRender> : IDisposable
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        /// <summary>
        /// Shared by the pool, every updater and every renderer, so the constructor must create it
        /// before any of them.
        /// </summary>
        public readonly ParticleDataBuffer<TUpdate, TRender> ParticleDataBuffer;
        /// <summary>
        /// Holds every emitter this system can hand out; its size comes from the data buffer's
        /// Capacity.
        /// </summary>
        public readonly ParticleEmitterPool EmitterPool;
        /// <summary>
        /// Mesh drawn by the simple color and billboard renderers.
        /// </summary>
        public readonly ParticleMeshBuffer PositionMeshBuffer;
        /// <summary>
        /// Mesh drawn by the PBR, PBR no-cull and planet color renderers.
        /// </summary>
        public readonly ParticleMeshBuffer PositionNormalUvMeshBuffer;
        /// <summary>
        /// One renderer per ParticleEmitterReference.ParticleRenderer value; InitializeEmitter maps
        /// each of the six values to one of these six fields.
        /// </summary>
        public readonly IParticleRenderer SimpleColorRenderer;
        public readonly IParticleRenderer PbrRenderer;
        public readonly IParticleRenderer PlanetColorRenderer;
        public readonly IParticleRenderer VolumetricRenderer;
        public readonly IParticleRenderer BillboardRenderer;
        public readonly IParticleRenderer PbrNoCullRenderer;

        /// <summary>
        /// Not selectable from a reference: InitializeEmitter adds it only to emitters that use one
        /// of the two movement updaters.
        /// </summary>
        public readonly IParticleUpdater<TUpdate, TRender> RebaseUpdater;
        /// <summary>
        /// The remaining updaters each match one ParticleEmitterReference.ParticleUpdater value and
        /// are created once, whatever the number of emitters that register them.
        /// </summary>
        public readonly IParticleUpdater<TUpdate, TRender> SimpleMovementUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> VehicleAttachedMovementUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> ScreenSpaceCollisionUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> PlaneCollisionUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> PlanetColorUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> HueShiftUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> AgeUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> VehicleRelativeSpawnUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> ShrinkOverLifetimeUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> VehicleAttachedScaleUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> GrowOverLifetimeUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> GrowOnSpawnUpdater;
        public readonly IParticleUpdater<TUpdate, TRender> ModelMatrixUpdater;
        /// <summary>
        /// Creation order matters: the data buffer comes first because the pool, updaters and
        /// renderers all take it, and the mesh buffers come before the renderers because
        /// InitializeRenderers reads PositionMeshBuffer and PositionNormalUvMeshBuffer. The out
        /// arguments write straight into the readonly fields, which the language allows only during
        /// construction.
        /// </summary>
        public ParticleSystem(int emitterCount, int maxParticlesPerEmitter)
        {
            var program = Program.Instance;
            ParticleDataBuffer = new ParticleDataBuffer<TUpdate, TRender>(program, emitterCount, maxParticlesPerEmitter);
            EmitterPool = new ParticleEmitterPool(ParticleDataBuffer);
            InitializeMeshBuffers(out PositionMeshBuffer, out PositionNormalUvMeshBuffer);
            InitializeUpdaters(out RebaseUpdater, out SimpleMovementUpdater, out VehicleAttachedMovementUpdater, out ScreenSpaceCollisionUpdater, out PlaneCollisionUpdater, out PlanetColorUpdater, out HueShiftUpdater, out GrowOverLifetimeUpdater, out AgeUpdater, out VehicleRelativeSpawnUpdater, out ShrinkOverLifetimeUpdater, out VehicleAttachedScaleUpdater, out GrowOnSpawnUpdater, out ModelMatrixUpdater);
            InitializeRenderers(out SimpleColorRenderer, out PbrRenderer, out PlanetColorRenderer, out VolumetricRenderer, out BillboardRenderer, out PbrNoCullRenderer);
        }

        /// <summary>
        /// Creates the two meshes, one of type Position and one of type PositionNormalUv, both from
        /// the running program instance.
        /// </summary>
        public void InitializeMeshBuffers(out ParticleMeshBuffer positionMeshBuffer, out ParticleMeshBuffer positionNormalUvMeshBuffer)
        {
            var program = Program.Instance;
            positionMeshBuffer = new ParticleMeshBuffer(program, ParticleMeshBuffer.MeshBufferType.Position);
            positionNormalUvMeshBuffer = new ParticleMeshBuffer(program, ParticleMeshBuffer.MeshBufferType.PositionNormalUv);
        }

        /// <summary>
        /// Each updater is bound to the shared data buffer and given a shader name and a label; the
        /// collision and planet color updaters use their own subclasses, while the rest share
        /// ParticleUpdater. Out parameters are matched to fields by position in the constructor's
        /// call, not by name, so the order of arguments there decides which field gets which
        /// updater.
        /// </summary>
        public void InitializeUpdaters(out IParticleUpdater<TUpdate, TRender> rebaseUpdater, out IParticleUpdater<TUpdate, TRender> simpleMovementUpdater, out IParticleUpdater<TUpdate, TRender> vehicleAttachedMovementUpdater, out IParticleUpdater<TUpdate, TRender> screenSpaceCollisionUpdater, out IParticleUpdater<TUpdate, TRender> planeCollisionUpdater, out IParticleUpdater<TUpdate, TRender> planetColorUpdater, out IParticleUpdater<TUpdate, TRender> hueShiftUpdater, out IParticleUpdater<TUpdate, TRender> volumetricFadeUpdater, out IParticleUpdater<TUpdate, TRender> ageUpdater, out IParticleUpdater<TUpdate, TRender> vehicleRelativeSpawnUpdater, out IParticleUpdater<TUpdate, TRender> scaleByAgeUpdater, out IParticleUpdater<TUpdate, TRender> vehicleAttachedScaleUpdater, out IParticleUpdater<TUpdate, TRender> growOnSpawnUpdater, out IParticleUpdater<TUpdate, TRender> modelMatrixUpdater)
        {
            var program = Program.Instance;
            rebaseUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "rebase", "RebaseUpdater");
            simpleMovementUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "simpleMovement", "SimpleMovementUpdater");
            vehicleAttachedMovementUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "vehicleAttachedMovement", "VehicleAttachedMovementUpdater");
            screenSpaceCollisionUpdater = new ScreenSpaceCollider<TUpdate, TRender>(program, ParticleDataBuffer, "collision", "CollisionUpdater");
            planeCollisionUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "planeCollision", "PlaneCollisionUpdater");
            planetColorUpdater = new PlanetColorParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "planetColor", "PlanetColorUpdater");
            hueShiftUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "hueShift", "HueShiftUpdater");
            volumetricFadeUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "volumetricFadeUpdater", "GrowOverLifetimeUpdater");
            ageUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "age", "AgeUpdater");
            vehicleRelativeSpawnUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "vehicleRelativeSpawn", "VehicleRelativeSpawnUpdater");
            scaleByAgeUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "scaleByAge", "ShrinkOverLifetimeUpdater");
            vehicleAttachedScaleUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "vehicleAttachedScale", "VehicleAttachedScaleUpdater");
            growOnSpawnUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "growOnSpawn", "GrowOnSpawnUpdater");
            modelMatrixUpdater = new ParticleUpdater<TUpdate, TRender>(program, ParticleDataBuffer, "modelMatrix", "ModelMatrixUpdater");
        }

        /// <summary>
        /// PBR, no-cull PBR, planet color and billboard also bind the material system's and texture
        /// system's descriptor set layouts and sets, passed as stack-allocated arrays. No-cull PBR
        /// differs from PBR only in cull mode, and planet color keeps the PBR vertex shader with
        /// its own fragment shader. Billboard uses the position-only mesh, tests depth without
        /// writing it, blends color with alpha and disables culling. The volumetric renderer is a
        /// separate screen-space type that takes only the data buffer.
        /// </summary>
        public unsafe void InitializeRenderers(out IParticleRenderer simpleColorRenderer, out IParticleRenderer pbrRenderer, out IParticleRenderer planetColorRenderer, out IParticleRenderer volumetricRenderer, out IParticleRenderer billboardRenderer, out IParticleRenderer pbrRendererNoCull)
        {
            var program = Program.Instance;
            simpleColorRenderer = new ParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer, PositionMeshBuffer, "default", "SimpleParticleVert", "SimpleParticleFrag");
            pbrRenderer = new ParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer, PositionNormalUvMeshBuffer, "pbr", "PbrParticleVert", "PbrParticleFrag", stackalloc VkDescriptorSetLayout[] { Program.Instance.MaterialSystem.DescriptorSetLayout, Program.Instance.TextureSystem.Layout }, stackalloc VkDescriptorSet[] { Program.Instance.MaterialSystem.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet });
            pbrRendererNoCull = new ParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer, PositionNormalUvMeshBuffer, "pbr", "PbrParticleVert", "PbrParticleFrag", stackalloc VkDescriptorSetLayout[] { Program.Instance.MaterialSystem.DescriptorSetLayout, Program.Instance.TextureSystem.Layout }, stackalloc VkDescriptorSet[] { Program.Instance.MaterialSystem.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet }, cullMode: VkCullModeFlags.None);
            planetColorRenderer = new ParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer, PositionNormalUvMeshBuffer, "planetColor", "PbrParticleVert", "PlanetColorParticleFrag", stackalloc VkDescriptorSetLayout[] { Program.Instance.MaterialSystem.DescriptorSetLayout, Program.Instance.TextureSystem.Layout }, stackalloc VkDescriptorSet[] { Program.Instance.MaterialSystem.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet });
            volumetricRenderer = new ScreenspaceParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer);
            billboardRenderer = new ParticleRenderer<TUpdate, TRender>(program, ParticleDataBuffer, PositionMeshBuffer, "billboard", "BillboardParticleVert", "BillboardParticleFrag", stackalloc VkDescriptorSetLayout[] { Program.Instance.MaterialSystem.DescriptorSetLayout, Program.Instance.TextureSystem.Layout }, stackalloc VkDescriptorSet[] { Program.Instance.MaterialSystem.DescriptorSet, Program.Instance.TextureSystem.DescriptorSet }, depthStencilState: RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite, colorBlendAttachment: RenderingPresets.BlendAttachment.BlendColorAlpha, cullMode: VkCullModeFlags.None);
        }

        /// <summary>
        /// Applies a reference's settings to an acquired emitter, then registers exactly one
        /// renderer and one compute pipeline per listed updater. An updater value listed twice is
        /// registered twice. An unknown enum value throws after ApplyTo has already run on the
        /// emitter.
        /// </summary>
        public void InitializeEmitter(ParticleEmitter<TUpdate, TRender> emitter, ParticleEmitterReference reference)
        {
            reference.ApplyTo(emitter);
            switch (reference.Renderer)
            {
            case ParticleEmitterReference.ParticleRenderer.SimpleColor:
                emitter.RegisterRenderer(SimpleColorRenderer);
                break;
            case ParticleEmitterReference.ParticleRenderer.Pbr:
                emitter.RegisterRenderer(PbrRenderer);
                break;
            case ParticleEmitterReference.ParticleRenderer.Billboard:
                emitter.RegisterRenderer(BillboardRenderer);
                break;
            case ParticleEmitterReference.ParticleRenderer.Volumetric:
                emitter.RegisterRenderer(VolumetricRenderer);
                break;
            case ParticleEmitterReference.ParticleRenderer.PlanetColor:
                emitter.RegisterRenderer(PlanetColorRenderer);
                break;
            case ParticleEmitterReference.ParticleRenderer.PbrNoCull:
                emitter.RegisterRenderer(PbrNoCullRenderer);
                break;
            default:
                throw new ArgumentOutOfRangeException($"ParticleSystem: Invalid renderer type: {nameof(reference.Renderer)}");
            }

            // Set by either movement updater so the rebase pipeline is registered once after the
            // loop, even when both are listed. Example: updaters {SimpleMovement, Age,
            // VehicleAttachedMovement} register three pipelines and then one rebase, four in all;
            // {Age, HueShift} registers two and no rebase.
            var needsRebase = false;
            foreach (var updater in reference.Updaters)
            {
                switch (updater)
                {
                case ParticleEmitterReference.ParticleUpdater.SimpleMovement:
                    emitter.RegisterComputePipeline(SimpleMovementUpdater);
                    needsRebase = true;
                    break;
                case ParticleEmitterReference.ParticleUpdater.VehicleAttachedMovement:
                    emitter.RegisterComputePipeline(VehicleAttachedMovementUpdater);
                    needsRebase = true;
                    break;
                case ParticleEmitterReference.ParticleUpdater.ScreenSpaceCollision:
                    emitter.RegisterComputePipeline(ScreenSpaceCollisionUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.PlaneCollision:
                    emitter.RegisterComputePipeline(PlaneCollisionUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.PlanetColor:
                    emitter.RegisterComputePipeline(PlanetColorUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.HueShift:
                    emitter.RegisterComputePipeline(HueShiftUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.GrowOverLifetime:
                    emitter.RegisterComputePipeline(GrowOverLifetimeUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.GrowOnSpawn:
                    emitter.RegisterComputePipeline(GrowOnSpawnUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.Age:
                    emitter.RegisterComputePipeline(AgeUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.VehicleRelativeSpawn:
                    emitter.RegisterComputePipeline(VehicleRelativeSpawnUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.ShrinkOverLifetime:
                    emitter.RegisterComputePipeline(ShrinkOverLifetimeUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.VehicleAttachedScale:
                    emitter.RegisterComputePipeline(VehicleAttachedScaleUpdater);
                    break;
                case ParticleEmitterReference.ParticleUpdater.ModelMatrix:
                    emitter.RegisterComputePipeline(ModelMatrixUpdater);
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"ParticleSystem: Invalid updater type: {nameof(updater)}");
                }
			}
            if (needsRebase)
            {
                emitter.RegisterComputePipeline(RebaseUpdater);
            }
        }

        /// <summary>
        /// Looks up a reference by id, acquires as many emitters as its tree needs and initializes
        /// them in depth-first order. When the pool cannot supply that many it returns false with
        /// null handles, and Get has already reset any emitters it took. On success the handles
        /// come back in the same depth-first order as the tree.
        /// </summary>
        public bool GetAndInitializeEmitters(string modLibraryId, out List<ParticleEmitter<TUpdate, TRender>.Handle>? emitterHandles)
        {
            ParticleEmitterReference reference = ModLibrary.Get<ParticleEmitterReference>(modLibraryId);
            // The total covers the root and all its descendants; it has to equal the number of
            // nodes InitializeEmittersRecursive visits, or emitters[index] runs past the acquired
            // list.
            var emitterCount = reference.GetTotalEmitterCount();
            if (!EmitterPool.Get(emitterCount, out var emitters))
            {
                emitterHandles = null;
                return false;
            }

            var index = 0;
            InitializeEmittersRecursive(reference, emitters, ref index);
            emitterHandles = new(emitters.Count);
            foreach (var emitter in emitters)
            {
                emitterHandles.Add(emitter.CreateHandle());
            }
            return true;
        }

        /// <summary>
        /// Pre-order walk sharing one counter: each node takes emitters[index] and advances it,
        /// then each non-null child recurses with the same counter. Example: root R with children A
        /// and B, where A has child C, gives R=0, A=1, C=2, B=3.
        /// </summary>
        private void InitializeEmittersRecursive(ParticleEmitterReference reference, List<ParticleEmitter<TUpdate, TRender>> emitters, ref int index)
        {
            var first = reference.Get();
            InitializeEmitter(emitters[index++], first);
            foreach (var child in first.ParticleEmitters)
                if (child is not null)
                    InitializeEmittersRecursive(child, emitters, ref index);
        }

        /// <summary>
        /// Advances CPU-side state for every pooled emitter, registered or not, by the upcoming
        /// simulation step.
        /// </summary>
        public void UpdateEmitters(float nextSimDeltaTime)
        {
            if (!GameSettings.Current.Graphics.Particles) return;
            foreach (var emitter in EmitterPool.Emitters)
            {
                emitter.Update(nextSimDeltaTime);
            }
		}

		/// <summary>
		/// Each renderer is reset for this frame index before any emitter writes its instances, so
		/// the resets must stay ahead of the loop.
		/// </summary>
		public void UpdateRenderData(int frameIndex)
        {
            if (!GameSettings.Current.Graphics.Particles) return;

            SimpleColorRenderer.ResetFrame(frameIndex);
            PbrRenderer.ResetFrame(frameIndex);
            PlanetColorRenderer.ResetFrame(frameIndex);
            VolumetricRenderer.ResetFrame(frameIndex);
            BillboardRenderer.ResetFrame(frameIndex);
            PbrNoCullRenderer.ResetFrame(frameIndex);
            foreach (var emitter in EmitterPool.Emitters)
            {
                // Both conditions must hold; an emitter that is registered but has no origin is
                // skipped as well.
                if (!emitter.IsRegistered || !emitter.Origin.HasValue)
                    continue; // Do not write instances for inactive emitters

                emitter.WriteInstancesToGpu(frameIndex);
            }
		}

		/// <summary>
		/// Records one frame of compute work: the data buffer update and the per-emitter parameters
		/// come first, then every updater dispatches once in a fixed order. Each updater is called
		/// once per frame no matter how many emitters registered it.
		/// </summary>
		public void UpdateParticles(CommandBuffer commandBuffer, float deltaTime, int frameIndex)
        {
            if (!GameSettings.Current.Graphics.Particles) return;

            using var region = commandBuffer.TagRegion(Profiler.GpuTag.UpdateParticles);
            ParticleDataBuffer.Update(commandBuffer, frameIndex);
            // Parameters are written before any dispatch is recorded, so every updater below reads
            // this frame's values.
            WriteEmitterParams(deltaTime, frameIndex);

            // Dispatches are recorded in this sequence: spawn, rebase, color and scale stages and
            // the model matrix first, then movement, then collision, with age last. Moving a call
            // changes which stage sees another stage's output.
            VehicleRelativeSpawnUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            RebaseUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            PlanetColorUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            HueShiftUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            ShrinkOverLifetimeUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            VehicleAttachedScaleUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            GrowOverLifetimeUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            GrowOnSpawnUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            ModelMatrixUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);

            SimpleMovementUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            VehicleAttachedMovementUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            
            // Collision is recorded after both movement updaters, and age after collision.
            ScreenSpaceCollisionUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            PlaneCollisionUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
            AgeUpdater.UpdateParticles(commandBuffer, deltaTime, frameIndex);
        }

        /// <summary>
        /// Fills this frame's emitter parameter slots, one per emitter at its BufferIndex. Emitters
        /// with no active particles are skipped, so their slot keeps whatever it held before.
        /// </summary>
        private void WriteEmitterParams(float simDeltaTime, int frameIndex)
        {
            var emitterParamsSpan = ParticleDataBuffer.GetEmitterParamsSpan(frameIndex);
            foreach (var emitter in EmitterPool.Emitters)
            {
                if (emitter.ActiveParticles == 0)
                    continue;
                // FreezeAge is stored as 1f or 0f, ParticleCount is the active count cast to uint,
                // and GravityStrength goes into FrameForceStrength.
                emitterParamsSpan[emitter.BufferIndex] = new GpuEmitterParams
                {
                    DeltaTime = simDeltaTime,
                    ParticleCount = (uint)emitter.ActiveParticles,
                    FreezeAge = emitter.FreezeAge ? 1f : 0f,
                    MaterialIndex = emitter.MaterialIndex,
                    Extra = emitter.Extra,
                    UpdaterExtra = emitter.UpdaterExtra,
                    Opacity = emitter.Opacity,
                    Force = emitter.Force,
                    ModelMatrix = emitter.ModelMatrix,
                    LocalOffset = emitter.GpuLocalOffset,
                    PendingPosOffset = emitter.PendingPosOffset,
                    PendingVelOffset = emitter.PendingVelOffset,
                    EmitterVelocity = emitter.EmitterVelocity,
                    Gravity = emitter.Gravity,
                    AngularVelocity = emitter.AngularVelocity,
                    OriginPositionBub = emitter.OriginPositionBub,
                    FrameForceStrength = emitter.GravityStrength
                };
                // Pending offsets are one-shot: clearing them right after they are written means
                // each offset reaches the GPU in a single frame's parameters. An emitter skipped
                // above keeps its pending offsets until it has active particles again.
                emitter.PendingPosOffset = float3.Zero;
                emitter.PendingVelOffset = float3.Zero;
            }
        }

        /// <summary>
        /// Records the opaque draws in the order simple color, PBR, planet color, PBR no-cull;
        /// billboard and volumetric are drawn only in the translucent pass.
        /// </summary>
        public void WriteCommandsColorOpaque(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            if (!GameSettings.Current.Graphics.Particles) return;

            using var region = commandBuffer.TagRegion(Profiler.GpuTag.RenderParticles);
            SimpleColorRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
            PbrRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
            PlanetColorRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
            PbrNoCullRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
        }

        /// <summary>
        /// Records the translucent draws: billboard whenever particles are on, volumetric only when
        /// screen-space particles are enabled too.
        /// </summary>
        public void WriteCommandsColorTranslucent(CommandBuffer commandBuffer, Viewport viewport, int frameIndex)
        {
            if (!GameSettings.Current.Graphics.Particles) return;

            using var region = commandBuffer.TagRegion(Profiler.GpuTag.RenderParticlesTranslucency);
            BillboardRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
            if (GameSettings.Current.Graphics.ScreenSpaceParticles)
            VolumetricRenderer.WriteCommandsColor(commandBuffer, viewport, frameIndex);
        }

        /// <summary>
        /// Rebuilds every updater and renderer; the data buffer, mesh buffers and pool are left as
        /// they are. Unlike the per-frame methods it does not check the particles setting.
        /// </summary>
        public void Rebuild()
        {
            RebaseUpdater.Rebuild();
            SimpleMovementUpdater.Rebuild();
            VehicleAttachedMovementUpdater.Rebuild();
            ScreenSpaceCollisionUpdater.Rebuild();
            PlaneCollisionUpdater.Rebuild();
            PlanetColorUpdater.Rebuild();
            HueShiftUpdater.Rebuild();
            GrowOverLifetimeUpdater.Rebuild();
            GrowOnSpawnUpdater.Rebuild();
            AgeUpdater.Rebuild();
            VehicleRelativeSpawnUpdater.Rebuild();
            ShrinkOverLifetimeUpdater.Rebuild();
            VehicleAttachedScaleUpdater.Rebuild();
            ModelMatrixUpdater.Rebuild();

            SimpleColorRenderer.Rebuild();
            PbrRenderer.Rebuild();
            PlanetColorRenderer.Rebuild();
            VolumetricRenderer.Rebuild();
            BillboardRenderer.Rebuild();
            PbrNoCullRenderer.Rebuild();
        }

        /// <summary>
        /// Disposes users before what they share: updaters and renderers first, then the meshes the
        /// renderers draw, then the pool, and the data buffer last since every other part was built
        /// on it.
        /// </summary>
        public void Dispose()
        {
            RebaseUpdater.Dispose();
            SimpleMovementUpdater.Dispose();
            VehicleAttachedMovementUpdater.Dispose();
            ScreenSpaceCollisionUpdater.Dispose();
            PlaneCollisionUpdater.Dispose();
            PlanetColorUpdater.Dispose();
            HueShiftUpdater.Dispose();
            GrowOverLifetimeUpdater.Dispose();
            GrowOnSpawnUpdater.Dispose();
            AgeUpdater.Dispose();
            VehicleRelativeSpawnUpdater.Dispose();
            ShrinkOverLifetimeUpdater.Dispose();
            VehicleAttachedScaleUpdater.Dispose();
            ModelMatrixUpdater.Dispose();

            SimpleColorRenderer.Dispose();
            PbrRenderer.Dispose();
            PlanetColorRenderer.Dispose();
            VolumetricRenderer.Dispose();
            BillboardRenderer.Dispose();
            PbrNoCullRenderer.Dispose();

            PositionMeshBuffer.Dispose();
            PositionNormalUvMeshBuffer.Dispose();
            EmitterPool.Dispose();
            ParticleDataBuffer.Dispose();
        }

        /// <summary>
        /// Fixed set of emitters, one per data buffer slot, all created up front; Get hands them
        /// out and nothing is added to or removed from the list afterwards.
        /// </summary>
        public class ParticleEmitterPool : IDisposable
        {
            public readonly List<ParticleEmitter<TUpdate, TRender>> Emitters;
            /// <summary>
            /// Creates Capacity emitters, each bound to the shared data buffer and constructed with
            /// 0.
            /// </summary>
            public ParticleEmitterPool(ParticleDataBuffer<TUpdate, TRender> dataBuffer)
            {
                Emitters = new(dataBuffer.Capacity);
                for (var i = 0; i < dataBuffer.Capacity; i++)
                {
                    Emitters.Add(new ParticleEmitter<TUpdate, TRender>(dataBuffer, 0));
                }
            }

            /// <summary>
            /// First-fit acquire of count emitters. A count of zero or less, or above the pool
            /// size, fails at once. Otherwise emitters that report CanAcquireFromPool are acquired
            /// in pool order until count is reached. Example: count 3 with only 2 free acquires
            /// both, resets them and returns false.
            /// </summary>
            public bool Get(int count, out List<ParticleEmitter<TUpdate, TRender>>? emitters)
            {
                if (count <= 0 || count > Emitters.Count)
                {
                    emitters = null;
                    return false;
                }

                emitters = new(count);
                for (var i = 0; i < Emitters.Count && emitters.Count < count; i++)
                {
                    if (!Emitters[i].CanAcquireFromPool)
                        continue;
                    Emitters[i].AcquireFromPool();
                    emitters.Add(Emitters[i]);
                }

                if (emitters.Count == count)
                {
                    return true;
                }

                // Rollback: every emitter acquired by this call is reset before the failure is
                // returned.
                foreach (var emitter in emitters)
                {
                    emitter.ResetEmitter();
                }

                emitters = null;
                return false;
            }

            /// <summary>
            /// Resets every pooled emitter, whether it is in use or not.
            /// </summary>
            public void ResetAll()
            {
                foreach (var emitter in Emitters)
                {
                    emitter.ResetEmitter();
                }
            }

            /// <summary>
            /// Disposes each emitter; the data buffer they use is disposed later by the outer
            /// Dispose.
            /// </summary>
            public void Dispose()
            {
                foreach (var emitter in Emitters)
                {
                    emitter.Dispose();
                }
            }
        }
    }
}
