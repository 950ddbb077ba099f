/*
 * Holds one particle emitter definition loaded from mod XML, with optional child emitters and an
 * optional parent it inherits from. OnDataLoad runs after loading: it loads nested references,
 * decides whether the entry only points at another registered emitter, and registers it with
 * ModLibrary if not. ApplyTo later copies the settings onto a live ParticleEmitter, applying the
 * parent chain first. It also turns the shape and spawn enums into preset delegates from
 * EmitterSpawnPresets and ParticleSpawnPresets. Get resolves a reference entry to its registered
 * definition, and GetTotalEmitterCount walks the child tree through Get.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using Microsoft.Extensions.Logging;

namespace DORDEREN.Rendering.Particles;

public class ParticleEmitterReference : SerializedId, IKeyed
{
    /// <summary>
    /// ResolveShapeLogic maps these values to EmitterSpawnPresets methods; an undefined value falls
    /// back to Point.
    /// </summary>
    public enum ParticleEmitterShape
    {
        Point,
        Sphere,
        Box,
        Cone,
        Torus,
        Capsule,
        VehicleSurface,
        PrecomputedTransform
    }

    public enum ParticleRenderer
    {
        SimpleColor,
        Pbr,
        Billboard,
        Volumetric,
        PlanetColor,
        PbrNoCull
    }
    
    /// <summary>
    /// ResolveSpawnLogic maps these values to ParticleSpawnPresets methods; an undefined value
    /// falls back to Basic.
    /// </summary>
    public enum ParticleSpawnType { Basic, MoveAwayFromCenter, Fountain, ScatterFromCenter, SurfaceNormalRandomRotation, SurfaceNormalAlignedRotation }
    
    public enum ParticleUpdater
    {
        SimpleMovement,
        VehicleAttachedMovement,
        ScreenSpaceCollision,
        PlaneCollision,
        PlanetColor,
        HueShift,
        Age,
        VehicleRelativeSpawn,
        ShrinkOverLifetime,
        VehicleAttachedScale,
        GrowOverLifetime,
        GrowOnSpawn,
        ModelMatrix,
    }

    /// <summary>
    /// Names a registered emitter whose ApplyTo runs before this entry's own.
    /// </summary>
    public StringReference ParentEmitter = null;
    
    [System.Xml.Serialization.XmlElement("SpawnMode")]
    public EmitterSpawnMode SpawnMode;
    
    public FloatReference SpawnRate = new(64f);
    public FloatReference SpawnDuration = new(10f);
    public Vector3Reference Force = new(0.0f);
    
    public ParticleMeshReference Mesh = null;
    
    /// <summary>
    /// Becomes EmitterSpawnInfo.Radius: the sphere radius, cone base radius, torus ring radius or
    /// capsule radius in the spawn presets.
    /// </summary>
    public FloatReference EmitterSize = new(1.0f);
    public ParticleEmitterShape EmitterSpawnLogic = ParticleEmitterShape.Point;
    /// <summary>
    /// Becomes EmitterSpawnInfo.Extents, read differently per shape: full box edge lengths, cone
    /// height in X, torus tube radius in X with X spread in Y, and capsule length in X.
    /// </summary>
    public Vector3Reference EmitterExtents = new(0.0);
    public ParticleSpawnType ParticleSpawnLogic = ParticleSpawnType.Basic;
    public Vector4Reference ParticleColor = new(new float4(1f));
    public Vector2Reference ParticleLifespan = new(new float2(5));
    public Vector3Reference ParticleVelocity = new(0.0f);
    public Vector2Reference ParticleSize = new(new float2(0));
    public FloatReference ParticleVelocityShift = new(0.0f);
    public Vector3Reference ParticleColorShift = new(0f);
    public Vector4Reference ParticleExtra = new(new float4(0));
    public Vector4Reference EmitterExtra = new(new float4(0));
    public Vector4Reference EmitterUpdaterExtra = new(new float4(0));
    public FloatReference Opacity = new(1f);
    public FloatReference GravityStrength = new(1f);
    public Vector3Reference ParticleAngularVelocity = new(0f);
    /// <summary>
    /// Copied to MaximumParticleCount before anything else in ApplyTo.
    /// </summary>
    public IntegerReference MaxParticles = new(1024);
    public BoolReference VehicleIsParent = new(false);
    public StringReference MaterialId = null;
    /// <summary>Optional scale over the particles' lifetime; none leaves their size as spawned.</summary>
    public ParticleEnvelopeStops? ScaleEnvelope = null;
    
    [System.Xml.Serialization.XmlElement("Renderer")]
    public ParticleRenderer? Renderer = null;
    
    [System.Xml.Serialization.XmlElement("Updaters")]
    public List<ParticleUpdater?> Updaters = new(1);
    
    [System.Xml.Serialization.XmlElement("ParticleEmitters")]
    public List<ParticleEmitterReference> ParticleEmitters = new(1);
    public BoolReference InheritVelocity = new(true);
    public BoolReference EmitterRelative = new(false);

    [System.Xml.Serialization.XmlIgnore]
    private bool _isReference;
    
    public override bool IsReference() => _isReference;

    [System.Xml.Serialization.XmlIgnore]
    public int LookupIndex { get; set; }

    /// <summary>
    /// Calls the base first. In preload mode it stops there, leaving nested references unloaded and
    /// the entry unregistered.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        if (mod.Preload)
            return;

        Mesh?.OnDataLoad(mod);
        ParticleLifespan?.OnDataLoad(mod);
        ParticleSize?.OnDataLoad(mod);
        Force?.OnDataLoad(mod);
        EmitterExtents?.OnDataLoad(mod);
        ParticleColor?.OnDataLoad(mod);
        ParticleVelocity?.OnDataLoad(mod);
        ParticleExtra?.OnDataLoad(mod);
        EmitterExtra?.OnDataLoad(mod);
        EmitterUpdaterExtra?.OnDataLoad(mod);
        Opacity?.OnDataLoad(mod);
        ParticleColorShift?.OnDataLoad(mod);
        ParticleAngularVelocity?.OnDataLoad(mod);
        VehicleIsParent?.OnDataLoad(mod);
        EmitterRelative?.OnDataLoad(mod);
        
        // Children load recursively before this entry's own reference test; null entries in the
        // list are skipped.
        foreach (ParticleEmitterReference pe in ParticleEmitters)
        {
            if (pe == null)
                continue;

            pe.OnDataLoad(mod);
        }

        // An entry counts as a pure reference only when every listed field is null. Most of these
        // fields start with non-null defaults, so they must all be set to null before this runs.
        // Any other entry is registered with ModLibrary as a definition of its own.
        _isReference = ParentEmitter == null
            && ParticleColor == null
            && ParticleLifespan == null
            && Force == null
            && ParticleSize == null
            && Mesh == null
            && ParticleVelocity == null
            && ParticleColorShift == null
            && ParticleExtra == null
            && EmitterExtra == null
            && EmitterUpdaterExtra == null
            && EmitterExtents == null
            && ParticleAngularVelocity == null
            && MaterialId == null
            && Renderer == null;

        if (!_isReference)
        {
            ModLibrary.Register(this);
        }
    }
    
    /// <summary>
    /// Applies the parent first, recursively up the chain, and then this entry's values.
    /// </summary>
    public void ApplyTo<TUpdate, TRender>(ParticleEmitter<TUpdate, TRender> emitter)
        where TUpdate : unmanaged, IParticleUpdateData
        where TRender : unmanaged, IParticleRenderData
    {
        
        // ModLibrary.Get resolves the parent by name. Every value below except Mesh and
        // MaterialIndex is assigned unconditionally, so the parent's settings survive only where
        // this entry leaves Mesh or MaterialId null.
        if (ParentEmitter != null)
        {
            ParticleEmitterReference parent = ModLibrary.Get<ParticleEmitterReference>(ParentEmitter);
            parent.ApplyTo(emitter);
        }
        
        emitter.MaximumParticleCount = MaxParticles.Value;

        if (Mesh != null)
            emitter.UpdateMesh(Mesh);

        // Spawn info is edited in a local and assigned back once all fields are set; ParticleInfo
        // below follows the same pattern.
        var emitterShapeInfo = emitter.EmitterSpawnInfo;

        emitterShapeInfo.EmitterSpawnLogic = ResolveShapeLogic<TUpdate, TRender>(EmitterSpawnLogic);
        
        emitter.SpawnMode = SpawnMode;
        emitter.SpawnRate = SpawnRate.Value;
        emitter.SpawnDuration = SpawnDuration.Value;
        emitter.Force = Force!;
        emitter.InheritVelocity = InheritVelocity!;
        emitter.Extra = EmitterExtra!; 
        emitter.UpdaterExtra = EmitterUpdaterExtra!;
        emitter.Opacity = Opacity.Value;
        emitter.GravityStrength = GravityStrength!;
        emitter.VehicleIsParent = VehicleIsParent!;
        emitter.EmitterRelative = EmitterRelative!;
        emitterShapeInfo.Radius = EmitterSize.Value;
        emitterShapeInfo.Extents = EmitterExtents!;

        emitter.EmitterSpawnInfo = emitterShapeInfo;

        var particleSpawnInfo = emitter.ParticleInfo;
        
        // Throws NotSupportedException unless TUpdate is ParticleUpdateData, so ApplyTo completes
        // only for that update type.
        particleSpawnInfo.ParticleSpawnLogic = ResolveSpawnLogic<TUpdate, TRender>(ParticleSpawnLogic);
        particleSpawnInfo.Color = ParticleColor!;
        particleSpawnInfo.Lifespan = ParticleLifespan!;
        particleSpawnInfo.Size = ParticleSize!;
        particleSpawnInfo.Velocity = ParticleVelocity!;
        particleSpawnInfo.VelocityVariation = ParticleVelocityShift.Value;
        particleSpawnInfo.AngularVelocity = ParticleAngularVelocity!;
        particleSpawnInfo.ColorVariation = ParticleColorShift!;
        particleSpawnInfo.Extra = ParticleExtra!;
        
        emitter.ParticleInfo = particleSpawnInfo;

        // The material is fetched or loaded through the material system, and only its handle is
        // kept on the emitter.
        if (MaterialId != null)
            emitter.MaterialIndex = Program.Instance.MaterialSystem.GetOrLoad((Core.AssetName)MaterialId.Value).Handle;
    }

    /// <summary>
    /// Counts this emitter plus every descendant, resolving each child through Get first; one child
    /// with two children of its own gives 1 + (1 + 1 + 1) = 4.
    /// </summary>
    public int GetTotalEmitterCount()
    {
        int total = 1;

        foreach (ParticleEmitterReference pe in ParticleEmitters)
        {
            if (pe == null)
                continue;
            
            total += pe.Get().GetTotalEmitterCount();
        }
        return total;
    }
    
    /// <summary>
    /// An entry that is not referenceable, or that carries its own data, returns itself; a pure
    /// reference returns the registered entry with the same Id.
    /// </summary>
    public ParticleEmitterReference Get()
    {
        if (!IsReferenceable)
            return this;
        else if (IsReference())
            return ModLibrary.Get<ParticleEmitterReference>(Id);
        else
            return this;
    }

    private static Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>? ResolveSpawnLogic<TUpdate, TRender>(ParticleSpawnType type) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        // Only TUpdate is checked here. The casts below pass through object and succeed at runtime
        // only when TRender is also ParticleRenderData; otherwise they throw InvalidCastException.
        if (typeof(TUpdate) != typeof(ParticleUpdateData))
        {
            throw new NotSupportedException(
                $"ParticleEmitterReference: TUpdate type {typeof(TUpdate).Name} is not supported for automatic spawn logic resolution.");
        }

        // Each arm converts the concrete ParticleUpdateData preset to the generic delegate type
        // through object, because the compiler cannot convert between the two constructed delegate
        // types directly.
        return type switch
        {
            ParticleSpawnType.Basic => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.Basic<ParticleUpdateData, ParticleRenderData>,
                
            ParticleSpawnType.MoveAwayFromCenter => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.MoveAwayFromCenter<ParticleUpdateData, ParticleRenderData>,
                
            ParticleSpawnType.Fountain => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.Fountain<ParticleUpdateData, ParticleRenderData>,
                
            ParticleSpawnType.ScatterFromCenter => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.ScatterFromCenter<ParticleUpdateData, ParticleRenderData>,
                
            ParticleSpawnType.SurfaceNormalRandomRotation => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.SurfaceNormalRandomRotation<ParticleUpdateData, ParticleRenderData>,
                
            ParticleSpawnType.SurfaceNormalAlignedRotation => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.SurfaceNormalAlignedRotation<ParticleUpdateData, ParticleRenderData>,
                
            _ => (Func<ParticleEmitter<TUpdate, TRender>, TUpdate?>)(object)
                (Func<ParticleEmitter<ParticleUpdateData, ParticleRenderData>, ParticleUpdateData?>)
                ParticleSpawnPresets.Basic<ParticleUpdateData, ParticleRenderData>
        };
    }
    
    /// <summary>
    /// Method groups convert directly here because the presets are generic over the same TUpdate
    /// and TRender. An undefined value falls back to Point, so the result is never null despite the
    /// nullable return type.
    /// </summary>
    private static Func<ParticleEmitter<TUpdate, TRender>, float4x4?>? ResolveShapeLogic<TUpdate, TRender>(ParticleEmitterShape shape) 
        where TUpdate : unmanaged, IParticleUpdateData 
        where TRender : unmanaged, IParticleRenderData
    {
        return shape switch
        {
            ParticleEmitterShape.Point => EmitterSpawnPresets.PointEmitter<TUpdate, TRender>,
            ParticleEmitterShape.Sphere => EmitterSpawnPresets.SphericalEmitter<TUpdate, TRender>,
            ParticleEmitterShape.Box => EmitterSpawnPresets.BoxEmitter<TUpdate, TRender>,
            ParticleEmitterShape.Cone => EmitterSpawnPresets.ConeEmitter<TUpdate, TRender>,
            ParticleEmitterShape.Torus => EmitterSpawnPresets.TorusEmitter<TUpdate, TRender>,
            ParticleEmitterShape.Capsule => EmitterSpawnPresets.CapsuleEmitter<TUpdate, TRender>,
            ParticleEmitterShape.VehicleSurface => EmitterSpawnPresets.VehicleSurfaceEmitter<TUpdate, TRender>,
            ParticleEmitterShape.PrecomputedTransform => EmitterSpawnPresets.PrecomputedTransformEmitter<TUpdate, TRender>,
            _ => EmitterSpawnPresets.PointEmitter<TUpdate, TRender>
        };
    }
}
