/*
 * Runs one pooled particle emitter that owns a slot in a shared particle data buffer and feeds new
 * particles into that slot. It tracks when each particle expires on the CPU to decide which slots
 * can be reused and when the whole emission is done. Each Update call starts or advances a clock
 * based on universe time. It then refreshes gravity, frame and model transforms in UpdateUniforms
 * and spawns particles by walking a ring of slot indices. Once spawning is done and the last
 * particle has expired, the emitter waits MaxFramesInFlight further updates and then calls
 * ResetEmitter. ResetEmitter detaches the renderer and pipelines, clears the state, bumps the
 * generation counter that Handle checks, and marks the emitter free for reuse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN.Rendering.Particles;

public class ParticleEmitter<TUpdate, TRender> : IDisposable
    where TUpdate : unmanaged, IParticleUpdateData
    where TRender : unmanaged, IParticleRenderData
{
    /// <summary>
    /// Holds a snapshot of the emitter's InitializationId taken when the handle is made.
    /// ResetEmitter increments that id, so any handle made before a reset stops being valid once
    /// the emitter is recycled.
    /// </summary>
    public readonly struct Handle
    {
        private readonly ParticleEmitter<TUpdate, TRender> _emitter;
        private readonly uint _generation;

        internal Handle(ParticleEmitter<TUpdate, TRender> emitter)
        {
            _emitter = emitter;
            _generation = emitter.InitializationId;
        }

        /// <summary>
        /// A default Handle has a null emitter, so it is never valid.
        /// </summary>
        public bool IsValid => _emitter != null && _emitter.InitializationId == _generation;

        public ParticleEmitter<TUpdate, TRender> TryGet() =>
            IsValid ? _emitter : null;
    }

    public struct EmitterContext
    {
        public Astronomical Astronomical;
        public Part         Part;
        public Vehicle      Vehicle;
        public List<float4x4?> PrecomputedSpawnTransforms;
    }

    public struct EmitterShapeInfo
    {
        public Func<ParticleEmitter<TUpdate, TRender>, float4x4?> EmitterSpawnLogic;
        public float Radius;
        public float3 Extents;
        public float4 Extra;
    }

    public struct ParticleSpawnInfo
    {
        /// <summary>
        /// Invoked once per slot being filled. A null result skips the upload, but SpawnParticles
        /// still counts the slot as spawned and advances the cursor. ResetVariables leaves this
        /// delegate null, so it must be set again before a spawning mode other than None runs.
        /// </summary>
        public Func<ParticleEmitter<TUpdate, TRender>, TUpdate?> ParticleSpawnLogic;
        /// <summary>
        /// TrySpawnParticles uses the larger of X and Y only to decide whether to accumulate spawns
        /// at all; each particle's own Lifespan sets its decay time.
        /// </summary>
        public float2 Lifespan;
        public float4 Color;
        public float3 ColorVariation;
        public float2 Size;
        public float3 Velocity;
        public float VelocityVariation;
        public float3 AngularVelocity;
        public float4 Extra;
    }

    public EmitterShapeInfo EmitterSpawnInfo;
    public ParticleSpawnInfo ParticleInfo;
    public EmitterSpawnMode SpawnMode;

    public EmitterContext Context;

    public float SpawnRate;
    public float SpawnDuration;
    public float4 Extra;
    public float4 UpdaterExtra;
    public int    MaterialIndex;

    /// <summary>
    /// While age is frozen, _frozenStartSimTime replaces the current time in slot-expiry checks,
    /// and HasCompletedSimulation stays false.
    /// </summary>
    private bool   _freezeAge;
    private double _frozenStartSimTime;

    public float3         PendingPosOffset;
    public float3         PendingVelOffset;
    public BubbleOrigin?  Origin;

    private readonly ParticleDataBuffer<TUpdate, TRender> _pool;

    private IParticleRenderer _renderer;

    private ParticleMeshReference _meshRef;
    private MeshDrawInfo          _meshDrawInfo;

    /// <summary>
    /// _particleDecayTimes holds one absolute expiry time per slot, measured on the emitter's
    /// clock, with 0 meaning the slot was never used since the last reset.
    /// _longestParticleDecayTime is the latest of those times, and _nextParticleIndex is the ring
    /// cursor.
    /// </summary>
    private double _longestParticleDecayTime;
    private readonly double[] _particleDecayTimes;
    private int _nextParticleIndex;

    /// <summary>
    /// Fractional particle count carried between frames, so low rates still spawn over several
    /// updates.
    /// </summary>
    private float _spawnAccumulator;
    private bool  _spawningComplete;
    private int   _activeParticles;
    private int   _maximumParticleCount;

    private uint  _initializationId;
    /// <summary>
    /// The clock is relative: the first Update records universe time, and every later Update stores
    /// the time elapsed since then.
    /// </summary>
    private double _simulationStartTime;
    private bool _simulationStarted;
    private double _simulationTimeElapsed;

    public bool FreezeAge
    {
        get => _freezeAge;
        set
        {
            if (_freezeAge == value) return;
            if (!value)
            {
                // On unfreeze, the frozen span is added to the longest decay time and to each slot
                // whose decay time was still ahead when the freeze began, so those particles are not
                // treated as expired. Example: frozen at 10 s and unfrozen at 14 s gives a delta of
                // 4, so a decay time of 12 becomes 16 and one of 20 becomes 24.
                var delta = _simulationTimeElapsed - _frozenStartSimTime;
                _longestParticleDecayTime += delta;
                for (int i = 0; i < _particleDecayTimes.Length; i++)
                    if (_particleDecayTimes[i] > 0.0 && _particleDecayTimes[i] > _frozenStartSimTime)
                        _particleDecayTimes[i] += delta;
            }
            else
            {
                _frozenStartSimTime = _simulationTimeElapsed;
            }
            _freezeAge = value;
        }
    }

    public int  ActiveParticles      => _activeParticles;
    public bool IsActive             => !HasCompletedSimulation;
    /// <summary>
    /// Example: spawning complete, last decay at 3.5 s, elapsed 3.6 s, not frozen gives true. Kill
    /// forces it true by zeroing the longest decay time.
    /// </summary>
    public bool HasCompletedSimulation => !_freezeAge && _spawningComplete && _simulationTimeElapsed >= _longestParticleDecayTime;

    public bool IsRegistered => _computePipelines.Count > 0 && _renderer != null;

    /// <summary>
    /// Compares against the quality-scaled maximum, not the stored raw limit.
    /// </summary>
    public bool  CanSpawnParticles => _activeParticles < MaximumParticleCount;
    public int   BufferIndex       { get; }
    private int TotalAllocatedParticles => _pool.MaxParticlesPerEmitter;

    public Handle CreateHandle() => new Handle(this);

    public int MaximumParticleCount
    {
        // The stored limit is divided by the quality setting cast to int. Example: a stored 1000
        // at quality 2 gives 500 usable slots.
        get => _maximumParticleCount / (int)GameSettings.Current.Graphics.ParticleQuality;
        set
        {
            // The setter stores the unscaled value clamped to the pool's per-emitter capacity,
            // then pulls the active count and the cursor inside the new range. Example: cursor 100
            // with a new limit of 64 wraps to 36. The int.Max guards the modulo against a limit of
            // 0.
            _maximumParticleCount = int.Min(value, TotalAllocatedParticles);
            _activeParticles = int.Min(_activeParticles, _maximumParticleCount);
            _nextParticleIndex %= int.Max(1, _maximumParticleCount);
        }
    }

    public float3 Force = float3.Zero;  // Per-emitter force (e.g. sideslip vector)

    public float3 Gravity = float3.Zero; // Computed gravity vector (cached per-emitter per-frame)
    public float4x4 ModelMatrix = float4x4.Identity;
    public float4x4 LocalOffset = float4x4.Identity; // orientation of the emitter from the origin
    public float4x4 GpuLocalOffset = float4x4.Identity; // orientation of the emitter tracked in the gpu
    public bool EmitterRelative = false;
    public float Opacity = 1.0f;  // Per-emitter opacity multiplier [0, 1]

    public float3 EmitterVelocity = float3.Zero;            // Vehicle kinematic velocity (bubble-relative, computed per-frame)
    public float3 AngularVelocity = float3.Zero;            // For rotating frames
    public float3 OriginPositionBub = float3.Zero;          // Bubble-relative origin position
    public bool CanAcquireFromPool { get; private set; } = true;
    public bool  InheritVelocity = false;
    public bool  VehicleIsParent = true;                    // Vehicle bubble is the emitter's frame origin; skip GPU velocity math in that case
    public float GravityStrength = 1.0f;                    // Per-emitter multiplier on cached gravity (0 = weightless for this emitter)

    private readonly List<IParticleUpdater<TUpdate, TRender>> _computePipelines = new(2);
    private int _pendingUnregisterFrames = -1;

    /// <summary>
    /// A maxParticles of 0 or less means full per-emitter capacity. The decay array is always sized
    /// to that capacity, so a later larger limit still fits.
    /// </summary>
    public ParticleEmitter(ParticleDataBuffer<TUpdate, TRender> pool, int maxParticles = 0)
    {
        _pool = pool;
        BufferIndex = pool.AcquireSlot();
        _maximumParticleCount = maxParticles <= 0
            ? _pool.MaxParticlesPerEmitter
            : int.Min(maxParticles, _pool.MaxParticlesPerEmitter);
        _particleDecayTimes = new double[_pool.MaxParticlesPerEmitter];
    }

    public void UpdateMesh(ParticleMeshReference meshRef) => UpdateMesh(meshRef.Id);
    /// <summary>
    /// Looks the mesh up by a hash of its id. If a renderer is already attached, the mesh is
    /// registered immediately; otherwise RegisterRenderer does this later. If the lookup fails,
    /// _meshRef becomes null and the previous draw info is left as it was.
    /// </summary>
    public void UpdateMesh(string meshId)
    {
        _meshRef = ModLibrary.AllParticleMeshes.Find(KeyHash.Make(meshId.AsSpan()));
        
        if (_renderer != null && _meshRef != null)
            _meshDrawInfo = _renderer.RegisterMesh(_meshRef);
    }
    
    public MeshReference Mesh => _meshRef != null ? ModLibrary.Get<MeshFileReference>(_meshRef.Id).Mesh?.Get() : null;
    /// <summary>
    /// Reading throws when no mesh is set; writing goes through UpdateMesh.
    /// </summary>
    public string MeshId { get => _meshRef?.Id ?? throw new NullReferenceException("Particle Emitter: Mesh not set"); set => UpdateMesh(value); }
    internal uint InitializationId => _initializationId;
    public double SimulationTimeElapsed => _simulationTimeElapsed;
    
    /// <summary>
    /// Detaches any earlier renderer first so its draw info is not reused, then registers the
    /// current mesh with the new one.
    /// </summary>
    public void RegisterRenderer(IParticleRenderer renderer)
    {
        UnregisterRenderer();

        _renderer = renderer;
        if (_meshRef != null)
            _meshDrawInfo = renderer.RegisterMesh(_meshRef);
    }
    
    public void UnregisterRenderer()
    {
        if (_renderer == null) return;

        _renderer = null;
        _meshDrawInfo = default;
    }

    /// <summary>
    /// Does not check for duplicates: adding the same pipeline twice stores it twice and registers
    /// the emitter twice. Each UnregisterComputePipeline call removes one entry.
    /// </summary>
    public void RegisterComputePipeline(IParticleUpdater<TUpdate, TRender> computePipeline)
    {
        _computePipelines.Add(computePipeline);
        computePipeline.RegisterEmitter(this);
    }

    public void UnregisterComputePipeline(IParticleUpdater<TUpdate, TRender> computePipeline)
    {
        // The pipeline is only told to unregister when it was actually in the list.
        if (!_computePipelines.Remove(computePipeline))
            return;

        computePipeline.UnregisterEmitter(this);
    }
    
    public void UnregisterAllComputePipelines()
    {
        // The list is cleared only after the loop, because a List cannot be modified while foreach
        // enumerates it.
        foreach (var computePipeline in _computePipelines)
            computePipeline.UnregisterEmitter(this);
        
        _computePipelines.Clear();
    }

    /// <summary>
    /// Restores configuration and spawn state to defaults. The clock, slot decay times, active
    /// count, cursor and attachments are left untouched; ResetEmitter clears those.
    /// </summary>
    public void ResetVariables()
    {
        ModelMatrix = float4x4.Identity;
        LocalOffset = float4x4.Identity;
        ParticleInfo = new ParticleSpawnInfo();
        EmitterSpawnInfo = new EmitterShapeInfo();
        // Re-running the setter with the stored value re-clamps the active count and cursor
        // against the current pool capacity.
        MaximumParticleCount = _maximumParticleCount;
        Force = float3.Zero;
        Gravity = float3.Zero;
        Extra = new float4(0);
        UpdaterExtra = new float4(0);
        Opacity = 1.0f;
        MaterialIndex = 0;
        SpawnRate = 0.0f;
        SpawnDuration = 0.0f;
        SpawnMode = EmitterSpawnMode.None;
        
        _spawnAccumulator = 0.0f;
        _spawningComplete = false;
        _longestParticleDecayTime = 0.0;

        _freezeAge            = false;
        _frozenStartSimTime   = 0.0;
        
        Origin = null;
        Context = new();
        GravityStrength = 1.0f;
        PendingPosOffset = float3.Zero;
        PendingVelOffset = float3.Zero;
        EmitterVelocity = float3.Zero;
        AngularVelocity = float3.Zero;
        OriginPositionBub = float3.Zero;
        EmitterRelative = false;
        InheritVelocity = false;
        VehicleIsParent = true;
        GpuLocalOffset = float4x4.Identity;
        _meshRef = null;
    }
    
    /// <summary>
    /// Does nothing until AcquireFromPool has been called. nextSimDeltaTime is used only for
    /// spawning; the clock comes from universe time.
    /// </summary>
    public void Update(float nextSimDeltaTime)
    {
        if (CanAcquireFromPool) return;
        // Once the simulation has completed, this update only runs the unregister countdown, with
        // no uniform refresh or spawning.
        if (TryUnregisterEmitter()) return;
        
        if (!_simulationStarted)
        {
            _simulationStartTime = Universe.GetElapsedTime().Seconds();
            _simulationStarted = true;
        }
        // Example: a start at 100 s and a current time of 102.5 s give 2.5 s elapsed.
        _simulationTimeElapsed = Universe.GetElapsedTime().Seconds() - _simulationStartTime;

        UpdateUniforms();
        TrySpawnParticles(nextSimDeltaTime);
    }

    /// <summary>
    /// The first completed call sets a countdown of MaxFramesInFlight and returns true; each later
    /// call decrements it and resets the emitter when it hits zero. With 2 frames in flight, the
    /// reset happens on the third completed call. If the emitter becomes active again, for example
    /// through FreezeAge, the countdown is kept and resumes later.
    /// </summary>
    public bool TryUnregisterEmitter()
    {
        // Regardless of estimates, if the simulation says a particle hasn't been either despawned, or if it isn't completed yet, its cancelled
        if ( !HasCompletedSimulation ) return false;

        if (_pendingUnregisterFrames > 0)
        {
            _pendingUnregisterFrames--;
            if (_pendingUnregisterFrames == 0)
            {
                ResetEmitter();
            }
            return true;
        }

        _pendingUnregisterFrames = Program.GetRenderer().MaxFramesInFlight;
        return true;
    }

    /// <summary>
    /// Offsets are added up in single precision until ResetVariables clears them.
    /// </summary>
    public void UpdateParticles(double3 posOffset, double3 velOffset)
    {
        PendingPosOffset += float3.Pack(posOffset);
        PendingVelOffset += float3.Pack(velOffset);
    }

    /// <summary>
    /// With a vehicle, gravity, GPU offset and velocity come from the vehicle's kinematic state.
    /// Without one, they come from Origin alone. Both paths build ModelMatrix from the
    /// bubble-to-CCE rotation and the bubble centre's position relative to the camera.
    /// </summary>
    public void UpdateUniforms()
    {
        Camera cam = Program.MainViewport.GetCamera();

        if (Context.Vehicle is not null)
        {
            Origin = Context.Vehicle.BubbleOrigin;
            LocalOffset.Decompose(out _, out floatQuat orientation, out float3 localTranslation);

            // Recompute emitter position from current vehicle kinematic state
            // so gravity direction and magnitude update every frame as the vehicle moves.
            double3 localPosPhys = double3.Unpack(localTranslation) - Context.Vehicle.CenterOfMassAsmb;
            // Local translation minus the centre of mass is rotated by Body2Phys and offset by
            // PositionPhys, giving the emitter's physics-frame position where gravity is sampled.
            double3 newPosPhys = localPosPhys.Transform(Context.Vehicle.KinematicStates.Body2Phys)
                                 + Context.Vehicle.KinematicStates.PositionPhys;
            double3 gravityPhys = Origin.Value.GetGravitationPhys(newPosPhys);
            Gravity = float3.Pack(gravityPhys) * GravityStrength;

            // Update the GPU local offset and emitter velocity for emitter-relative particles
            if (this.EmitterRelative)
            {
                doubleQuat localRotation   = doubleQuat.Unpack(orientation);
                // GpuLocalOffset becomes the local rotation combined with the vehicle orientation,
                // placed at the emitter's physics position. EmitterVelocity is v + ω × r at that
                // point.
                doubleQuat combinedRotation = QuaternionEx.Concatenate(localRotation, Context.Vehicle.KinematicStates.Body2Phys);
                GpuLocalOffset = float4x4.CreateFromQuaternion(floatQuat.Pack(combinedRotation))
                                 * float4x4.CreateTranslation(float3.Pack(newPosPhys));
                double3 localWorldPos = localPosPhys.Transform(Context.Vehicle.KinematicStates.Body2Phys);
                EmitterVelocity = float3.Pack(Context.Vehicle.KinematicStates.VelocityPhys
                                + double3.Cross(Context.Vehicle.KinematicStates.AngularVelocityPhys, localWorldPos));
            }
            else
            {
                GpuLocalOffset = LocalOffset;
            }

            BubbleOrigin origin = Origin.Value;
            SetRotatingFrameParams(in origin);
            
            doubleQuat worldRotation = origin.GetBub2Cce();
            
            origin.GetStatesCci(out double3 posAtParent, out _);
            
            // The bubble's CCI position is rotated into CCE and added to the parent's ecliptic
            // position. EclToEgo then makes it camera-relative before it is packed to float.
            double3 posAtCenter = origin.Parent.GetPositionEcl() + posAtParent.Transform(origin.Parent.GetCci2Cce());
            double3 renderedPosBub = cam.EclToEgo(posAtCenter);
            double4x4 worldTransform = double4x4.CreateFromQuaternion(worldRotation) *
                                       double4x4.CreateTranslation(renderedPosBub);
            
            ModelMatrix = float4x4.Pack(worldTransform);
        }
        else
        {

            // With neither a vehicle nor an origin, only GpuLocalOffset is refreshed; Gravity and
            // ModelMatrix keep their previous values.
            if (Origin is not {} origin)
            {
                GpuLocalOffset = LocalOffset;
                return;
            }

            SetRotatingFrameParams(in origin);

            // Update gravity for the emitter's current state.
            Gravity = float3.Pack(origin.GetGravitationPhys(double3.Zero)) * GravityStrength;
            
            double3 posAtCcf;

            // In a Ccf bubble the GPU offset is identity and the position comes from PositionBub;
            // other frames use the local offset and the bubble's CCI state.
            if (origin.BubFrame == BubbleFrame.Ccf)
            {
                GpuLocalOffset = float4x4.Identity;
                posAtCcf = origin.PositionBub;
            }
            else
            { 
                GpuLocalOffset = LocalOffset;
                posAtCcf = default;
                origin.GetStatesCci(out posAtCcf, out _);
            }

            doubleQuat worldRotation = origin.GetBub2Cce();
            
            double3 posAtCenter = origin.Parent.GetPositionEcl() + posAtCcf.Transform(origin.Parent.GetCci2Cce());
            double3 renderedPosBub = cam.EclToEgo(posAtCenter);
            
            double4x4 worldTransform = double4x4.CreateFromQuaternion(worldRotation)
                                       * double4x4.CreateTranslation(renderedPosBub);
            ModelMatrix = float4x4.Pack(worldTransform);
        }
    }

    /// <summary>
    /// Only Ccf bubbles pass the parent's angular velocity and the bubble position on for
    /// rotating-frame handling; other frames get zeros.
    /// </summary>
    private void SetRotatingFrameParams(in BubbleOrigin origin)
    {
        if (origin.BubFrame == BubbleFrame.Ccf)
        {
            AngularVelocity = float3.Pack(origin.Parent.GetAngularVelocityCci());
            OriginPositionBub = float3.Pack(origin.PositionBub);
        }
        else
        {
            AngularVelocity = float3.Zero;
            OriginPositionBub = float3.Zero;
        }
    }

    /// <summary>
    /// Draws _activeParticles instances starting at this emitter's slot range. Example: BufferIndex
    /// 3 with 1024 particles per emitter gives FirstInstance 3072. Nothing is drawn without
    /// particles or a valid mesh registration.
    /// </summary>
    public void WriteInstancesToGpu(int frameIndex)
    {
        if (_activeParticles == 0 || !_meshDrawInfo.IsValid)
            return;

        VkDrawIndexedIndirectCommand cmd = new()
        {
            IndexCount = _meshDrawInfo.IndexCount,
            InstanceCount = _activeParticles,
            FirstIndex = _meshDrawInfo.FirstIndex,
            VertexOffset = _meshDrawInfo.VertexOffset,
            FirstInstance = BufferIndex * _pool.MaxParticlesPerEmitter,
        };
        _renderer.AddDrawCommand(frameIndex, cmd);
    }

    public void TrySpawnParticles(float nextSimDeltaTime)
    {
        if (_spawningComplete || SpawnMode == EmitterSpawnMode.None)
            return;

        if (SpawnRate <= 0.0f)
            return;

        // Burst spawns SpawnRate particles, truncated, once. Spawning is then marked complete even
        // if no slot was free.
        if (SpawnMode == EmitterSpawnMode.Burst)
        {
            if (CanSpawnParticles)
                SpawnParticles((int)SpawnRate , _simulationTimeElapsed);
            _spawningComplete = true;
            return;
        }

        if (SpawnMode is EmitterSpawnMode.OverTime or EmitterSpawnMode.Endless)
        {
            // OverTime stops once elapsed time reaches SpawnDuration. Endless never stops on its
            // own.
            if (SpawnMode == EmitterSpawnMode.OverTime && _simulationTimeElapsed >= SpawnDuration)
                _spawningComplete = true;

            if (_spawningComplete) return;

            var lifespan = float.Max(ParticleInfo.Lifespan.X, ParticleInfo.Lifespan.Y);

            // Skip accumulation when particles die within a single frame — they'd spawn and despawn if the accumulator was started
            if (!_freezeAge && lifespan <= nextSimDeltaTime)
            {
                _spawnAccumulator = 0.0f;
                return;
            }

            // Example: 30 per second over 0.05 s adds 1.5, so one particle spawns and 0.5 carries
            // over. Unfilled requests stay in the accumulator, capped at the maximum count.
            _spawnAccumulator += SpawnRate * nextSimDeltaTime;
            _spawnAccumulator = float.Min(_spawnAccumulator, MaximumParticleCount);

            var toSpawn = (int)_spawnAccumulator;
            if (toSpawn > 0)
                _spawnAccumulator -= SpawnParticles(toSpawn, _simulationTimeElapsed);
        }
    }

    /// <summary>
    /// Walks the ring from the cursor and stops at the first slot whose particle is still alive, so
    /// spawning never overwrites live particles. Returns how many slots were filled. The ring wraps
    /// at the quality-scaled maximum. Example: a maximum of 4, cursor 3 and count 2 fill slots 3
    /// and 0.
    /// </summary>
    private int SpawnParticles(int count, double simulationTime)
    {
        int spawned = 0;
        int lastIndex = MaximumParticleCount;
        LocalOffset.Decompose(out _, out floatQuat localRotation, out float3 localTranslation);

        while ( spawned < count )
        {
            double particleExpiration = _particleDecayTimes[_nextParticleIndex];

            // Check if the particle has expired. If it hasn't, break spawning.
            double simulationReference = _freezeAge ? _frozenStartSimTime : simulationTime;
            // A slot is free when it is unused (0) or its expiry is at or before the reference
            // time. While frozen, that reference is the freeze start.
            if ( particleExpiration > 0.0 && particleExpiration > simulationReference )
            {
                break;
            }

            SpawnIndividualParticle(_nextParticleIndex, simulationTime, localRotation, localTranslation);
            _nextParticleIndex = (_nextParticleIndex + 1) % lastIndex;
            spawned++;
        }
        return spawned;
    }

    /// <summary>
    /// Gets a particle from the spawn delegate and moves it into the frame the GPU simulates. It
    /// queues the particle for upload into this emitter's slot and records its expiry.
    /// </summary>
    private void SpawnIndividualParticle(int index, double simulationTime, floatQuat localRotation, float3 localTranslation)
    {
        TUpdate? spawnedParticle = ParticleInfo.ParticleSpawnLogic.Invoke(this);
        if ( spawnedParticle is not { } particle )
            return;

        // Transform particle position from emitter-local to vehicle-local space, then to physics.
        // Subtract CenterOfMassAsmb so the physics origin is at [0,0,0] rather than the tile origin.
        if (Context.Vehicle is not null && !EmitterRelative)
        {
            float3 localPos = localTranslation + particle.Position.Transform(localRotation);
            double3 posVehicleLocal = double3.Unpack(localPos) - Context.Vehicle.CenterOfMassAsmb;
            double3 posPhysics = posVehicleLocal.Transform(Context.Vehicle.KinematicStates.Body2Phys)
                                 + Context.Vehicle.KinematicStates.PositionPhys;
            particle.Position = float3.Pack(posPhysics);

            // Emitter world-space velocity at the spawn point: v_vehicle + omega x r_body_local,
            // transformed from body to physics frame, then added to velocity expressed in vehicle-local.
            double3 emitterVelPhys = double3.Cross(
                Context.Vehicle.KinematicStates.AngularVelocityPhys,
                posVehicleLocal.Transform(Context.Vehicle.KinematicStates.Body2Phys));
            float3 particleVelLocal = particle.Velocity.Transform(localRotation);
            double3 particleVelPhys = double3.Unpack(particleVelLocal)
                                      .Transform(Context.Vehicle.KinematicStates.Body2Phys)
                                      + Context.Vehicle.KinematicStates.VelocityPhys
                                      + emitterVelPhys;
            particle.Velocity = float3.Pack(particleVelPhys);
        }
        // In a rotating frame, orient the particle by the emitter's local rotation
        else if (Origin is { BubFrame: BubbleFrame.Ccf })
        {
            doubleQuat localRot = doubleQuat.Unpack(localRotation);
            particle.Position = float3.Pack(double3.Unpack(particle.Position).Transform(localRot));
            particle.Velocity = float3.Pack(double3.Unpack(particle.Velocity).Transform(localRot));
        }

        // Upload immediately so the GPU can simulate this particle even after the emitter's values change
        _pool.QueueParticleCreation(BufferIndex, index, particle);
        
        // Example: spawned at 2.0 s with a lifespan of 1.5 s, the slot expires at 3.5 s.
        var decayTime = simulationTime + particle.Lifespan;
        _particleDecayTimes[index] = decayTime;
        _longestParticleDecayTime = Math.Max(_longestParticleDecayTime, decayTime);

        // Only ResetEmitter and the MaximumParticleCount setter lower this count. It counts slots
        // filled since reset, capped by the maximum, and the draw covers that many instances.
        if (_activeParticles < MaximumParticleCount)
            _activeParticles++;
    }

    /// <summary>
    /// Detaches pipelines and the renderer before clearing, so they drop this emitter. It then
    /// clears slot times and the clock, bumps the generation that invalidates handles, and marks
    /// the emitter as available.
    /// </summary>
    public void ResetEmitter()
    {
        UnregisterAllComputePipelines();
        UnregisterRenderer();
        
        _activeParticles = 0;
        _nextParticleIndex = 0;
        Array.Clear(_particleDecayTimes);

        ResetVariables();
        _pendingUnregisterFrames = -1;

        _simulationTimeElapsed = 0.0;
        _simulationStartTime = 0.0;
        _simulationStarted = false;
        _initializationId++;
        CanAcquireFromPool = true;
    }

    /// <summary>
    /// Until this is called, Update returns immediately.
    /// </summary>
    public void AcquireFromPool()
    {
        CanAcquireFromPool = false;
    }

    public void ForceSpawningComplete() => _spawningComplete = true;

    /// <summary>
    /// Zeroing the longest decay time with age unfrozen makes HasCompletedSimulation true, so the
    /// next Update starts the unregister countdown. Particles already queued to the GPU are not
    /// touched here.
    /// </summary>
    public void Kill()
    {
        ForceSpawningComplete();
        _freezeAge = false;
        _longestParticleDecayTime = 0.0;
    }

    /// <summary>
    /// Resets first so pipelines and the renderer are detached before the buffer slot goes back to
    /// the pool.
    /// </summary>
    public void Dispose()
    {
        ResetEmitter();
        _pool.ReleaseSlot(BufferIndex);
    }
}
