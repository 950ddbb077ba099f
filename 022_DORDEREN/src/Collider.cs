using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Core;
using RenderCore;

namespace DORDEREN;

/// Wrapper
public class ColliderModule : Module<ColliderModule>, IDisposable, IRescale
{
    [XmlType(TypeName = "Collider")]
    public new class Template : ModuleBase.TemplateDataBase
    {
        [XmlElement("Box", typeof(BoxColliderTemplate))]
        [XmlElement("Capsule", typeof(CapsuleColliderTemplate))]
        [XmlElement("Cylinder", typeof(CylinderColliderTemplate))]
        [XmlElement("Sphere", typeof(SphereColliderTemplate))]
        [XmlElement("ConvexHull", typeof(ConvexHullColliderTemplate))]
        public List<ColliderTemplate> Colliders = new();  // Collider in metre

        public override void OnDataLoad(Mod mod)
        {
            foreach (var c in Colliders) c.OnDataLoad(mod);
        }
    }

    public double3 PositionPartAsmb;              // Collider Centre point to Part/Assembly point in Part coordinates
    public doubleQuat Collider2PartAsmb;
    public BepuPhysics.Collidables.TypedIndex Handle;
    public bool NeedsColliderUpdate;

    /// <summary>
    /// The template is shared by every module built from it, and so is its cached unscaled Handle.
    /// Only shapes baked for a non-identity scale belong to this module.
    /// </summary>
    private readonly ColliderTemplate _template;
    private double _scale = 1;

    public ColliderModule(string templateId, ColliderTemplate template,
        double3 positionPartAsmb, doubleQuat collider2PartAsmb) : base(templateId)
    {
        _template = template;
        PositionPartAsmb = positionPartAsmb;
        Collider2PartAsmb = collider2PartAsmb;
        // The module starts on the shared unscaled shape, which matches _scale = 1.
        Handle = template.GetShape();
    }

    void IRescale.SetScale(in ScaleFactors scale) => SetScale(in scale);

    public void SetScale(in ScaleFactors scale)
    {
        // An unchanged scale returns early, so no new shape is baked and no shape is leaked.
        if (scale.Scale.Equals(_scale))
            return;
        _scale = scale.Scale;
        // Recomputed from the authored location rather than from the current value, so repeated
        // rescaling does not compound.
        PositionPartAsmb = scale.ScaleOffset(_template.ComputeAuthoredLocationPartAsmb());
        // The new shape is built before the old owned one is released. At identity scale the
        // cached shared shape is reused, and it is never disposed here.
        var newShape = scale.IsIdentity
            ? _template.GetShape()
            : _template.CreateOwnedShape(scale.Scale);
        ReleaseOwnedShape();
        Handle = newShape;
        // Signals that Handle was replaced and the physics body must be rebound to it.
        NeedsColliderUpdate = true;
    }

    /// <summary>
    /// Disposes Handle only when it is not the template's shared shape, then points Handle back at
    /// the shared shape, or at default if the template has none.
    /// </summary>
    private void ReleaseOwnedShape()
    {
        var shared = _template.Handle;
        if (!Handle.Exists) return;
        if (shared.HasValue && shared.GetValueOrDefault().Packed == Handle.Packed) return;
        using (var shapes = ConstraintSim.UnlockShapesBlocking())
            shapes.Shapes.RemoveAndDispose(Handle, shapes.BufferPool);
        Handle = shared.GetValueOrDefault();
    }

    public override void Dispose()
    {
        ReleaseOwnedShape();
        base.Dispose();
    }

    /// <summary>
    /// Rotates the part-space offset into vehicle space, then adds the part's vehicle-space
    /// position.
    /// </summary>
    public double3 PositionVehicleAsmb => PositionPartAsmb.Transform(Parent.Asmb2VehicleAsmb) + Parent.PositionVehicleAsmb;

    /// <summary>The volume of this module's shape at its current scale; NaN when the shape does
    /// not know it.</summary>
    public double VolumeCubicMetres => _template.ComputeVolume(_scale);

    public doubleQuat Collider2VehicleAsmb => Collider2PartAsmb.Concatenate(Parent.Asmb2VehicleAsmb);

    /// <summary>
    /// Adds one ColliderModule per shape entry, across every Collider component on the part.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var c in template.Components)
        {
            if (c is not Template colliderTemplate) continue;
            foreach (var collider in colliderTemplate.Colliders)
                part.Modules.Add(collider.Create(part));
        }
    }
}

/// <summary>
/// Collider Template for XML setting input.
/// This class can be instanced by multiple vehicles. 
/// Actual Instance would be one per each instanced. 
/// </summary>
public abstract class ColliderTemplate : SerializedId
{
    [XmlElement] public Vector3Reference LocationAsmb = new(double3.Zero);
    [XmlElement] public Vector3Reference Collider2Asmb = new(double3.Zero);

    /// Bepu Shape reference, managed by ConstraintSim rather than being fully deep-copied
    [XmlIgnore] public BepuPhysics.Collidables.TypedIndex? Handle;

    [XmlIgnore] public virtual double3 ShapeOffsetCollider => double3.Zero;

    /// This is for index array. all elements trivial type. Just copying memory
    protected abstract void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle);

    // Preload mesh data from Mod into this Template. 
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LocationAsmb.OnDataLoad(mod);
        Collider2Asmb.OnDataLoad(mod);
    }

    /// Resolve any referenced data this template depends on. Only applicable for mesh collider
    public virtual void Resolve() { }

    /// The shape's volume in cubic metres at a uniform scale; NaN when the shape does not know it.
    public virtual double ComputeVolume(double scale) => double.NaN;

    /// Get a Collider Shape for Bepu
    public BepuPhysics.Collidables.TypedIndex GetShape()
    {
        // Created once per template at scale 1 and cached. Every unscaled module uses this same
        // handle.
        if (Handle is { } h) return h;
        using var lifetime = ConstraintSim.UnlockShapesBlocking();
        CreateShapeInto(in lifetime, 1.0, out var newHandle);
        Handle = newHandle;
        return newHandle;
    }

    /// Bake an owned, scaled copy (caller disposes it). Not cached, so callers must dispose the result.
    public BepuPhysics.Collidables.TypedIndex CreateScaledShape(in ShapesUnlock unlock, double scale)
    {
        CreateShapeInto(in unlock, scale, out var shape);
        return shape;
    }

    /// Bake an owned, scaled copy with its own lock scope (caller disposes it; not cached).
    public BepuPhysics.Collidables.TypedIndex CreateOwnedShape(double scale)
    {
        using var lifetime = ConstraintSim.UnlockShapesBlocking();
        return CreateScaledShape(in lifetime, scale);
    }

    /// Authored LocationAsmb (Part/Assembly point in Part coords) seen from the shape's own
    /// origin rather than from its geometric centre: add the rotated shape-centre-to-origin
    /// offset. For a centre-origin shape this is just LocationAsmb.
    public double3 ComputeAuthoredLocationPartAsmb() =>
        LocationAsmb.ToDouble3() + ShapeOffsetCollider.Transform(QuaternionEx.CreateFromXyzRadians((double3)Collider2Asmb));

    /// Create for this Part, not for Template
    public ColliderModule Create(Part part)
    {
        return new ColliderModule(
            Id,
            this,
            ComputeAuthoredLocationPartAsmb(),
            QuaternionEx.CreateFromXyzRadians((double3)Collider2Asmb))
        {
            Parent = part
        };
    }
}

public class BoxColliderTemplate : ColliderTemplate
{
    [XmlElement] public DistanceReference LengthX = new();  // Length of X side (in metre)
    [XmlElement] public DistanceReference LengthY = new();  // Length of Y side (in metre)
    [XmlElement] public DistanceReference LengthZ = new();  // Length of Z side (in metre)

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LengthX.OnDataLoad(mod);
        LengthY.OnDataLoad(mod);
        LengthZ.OnDataLoad(mod);
    }

    public override double ComputeVolume(double scale) =>
        (double)LengthX * (double)LengthY * (double)LengthZ * scale * scale * scale;

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        // Side lengths are scaled in double before narrowing to float. For example, a 2 m side at
        // scale 1.5 becomes 3 m.
        var shape = new BepuPhysics.Collidables.Box((float)((double)LengthX * scale), (float)((double)LengthY * scale), (float)((double)LengthZ * scale));
        // Only trivial types are allowed. Safe call
        handle = unlock.Shapes.Add(in shape);
    }
}

public class CapsuleColliderTemplate : ColliderTemplate
{
    [XmlElement] public DistanceReference LengthY = new();  // Height of the Capsule (in metre)
    [XmlElement] public DistanceReference Radius = new();     // Radius of the Capsule (in metre)

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LengthY.OnDataLoad(mod);
        this.Radius.OnDataLoad(mod);
    }

    /// A cylinder of the capsule's length capped by two hemispheres.
    public override double ComputeVolume(double scale)
    {
        var radius = (double)Radius * scale;
        return Math.PI * radius * radius * ((double)LengthY * scale + 4.0 / 3.0 * radius);
    }

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        var shape = new BepuPhysics.Collidables.Capsule((float)((double)Radius * scale), (float)((double)LengthY * scale));
        // Only trivial types are allowed.  Safe call
        handle = unlock.Shapes.Add(in shape);
    }
}

public class CylinderColliderTemplate : ColliderTemplate
{
    [XmlElement] public DistanceReference LengthY = new();  // Height of the Cylinder (in metre)
    [XmlElement] public DistanceReference Radius = new();     // Radius of the Cylinder (in metre)

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        LengthY.OnDataLoad(mod);
        this.Radius.OnDataLoad(mod);
    }

    public override double ComputeVolume(double scale)
    {
        var radius = (double)Radius * scale;
        return Math.PI * radius * radius * (double)LengthY * scale;
    }

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        var shape = new BepuPhysics.Collidables.Cylinder((float)((double)Radius * scale), (float)((double)LengthY * scale));
        // Only trivial types are allowed.  Safe call
        handle = unlock.Shapes.Add(in shape);
    }
}

public class SphereColliderTemplate : ColliderTemplate
{
    [XmlElement] public DistanceReference Radius = new();     // Radius of the Sphere (in metre)

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        this.Radius.OnDataLoad(mod);
    }

    public override double ComputeVolume(double scale)
    {
        var radius = (double)Radius * scale;
        return 4.0 / 3.0 * Math.PI * radius * radius * radius;
    }

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        var shape = new BepuPhysics.Collidables.Sphere((float)((double)Radius * scale));
        // Only trivial types are allowed.  Safe call
        handle = unlock.Shapes.Add(in shape);
    }
}

/// Resolve collider vertex data from an authored mesh dependency.
public class MeshColliderTemplate : ColliderTemplate
{
    [XmlElement("Mesh")] public MeshReference Mesh = new();
    [XmlElement("Scale")] public Vector3Reference? Scale;

    [XmlIgnore] public double3 ScaleValue => Scale?.ToDouble3() ?? double3.One;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // In the preload pass, only the base data is loaded. The mesh is neither checked nor
        // loaded.
        if (mod.Preload) return;
        if (string.IsNullOrEmpty(Mesh.Id))
            throw new Exception("Mesh collider " + Id + " does not name a mesh");
        Mesh.OnDataLoad(mod);
        Scale?.OnDataLoad(mod);
    }

    public override void Resolve()
    {
        // Already resolved meshes are left as they are. Otherwise the reference is swapped for the
        // loaded mesh, and it throws if that mesh is still only a reference.
        if (!Mesh.IsReference()) return;
        var resolved = Mesh.Get();
        if (resolved.IsReference())
            throw new Exception("Mesh collider " + Id + ": collision mesh '" + Mesh.Id + "' was never loaded");
        Mesh = resolved;
    }

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        throw new NotSupportedException(
            "Mesh collider " + Id + " cannot be registered with Bepu yet");
    }

    /// Vertices of the collider mesh scaled by the optional per-axis Scale.
    protected System.Numerics.Vector3[] ScaledPoints()
    {
        // Applies the per-axis Scale, which is separate from the uniform scale used when baking.
        // For example, Scale (2,1,1) maps vertex (1,1,1) to (2,1,1).
        if (Mesh.IsReference() || Mesh.HostPrimitives == null)
            throw new Exception("Mesh collider " + Id + ": collision mesh '" + Mesh.Id + "' was never loaded");
        var vertices = ((Ellatix.Render.Mesh.Mesh<MeshAttribute>)Mesh.HostMesh).GetVertexSpan<float3>(MeshAttribute.Position);
        if (vertices.IsEmpty)
            throw new Exception("Mesh collider " + Id + ": collision mesh '" + Mesh.Id + "' has no vertices");
        var s = ScaleValue;
        var points = new System.Numerics.Vector3[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
            points[i] = new System.Numerics.Vector3(
                (float)(vertices[i].X * s.X),
                (float)(vertices[i].Y * s.Y),
                (float)(vertices[i].Z * s.Z));
        return points;
    }

}

/// Convex hull collider built from a mesh: the hull is built once,
/// then a scaled copy is baked per request.
public class ConvexHullColliderTemplate : MeshColliderTemplate
{
    private BepuPhysics.Collidables.ConvexHull _baseHull;
    private bool _baseHullBuilt;
    private double3 _shapeOffsetCollider;

    public override double3 ShapeOffsetCollider
    {
        get { EnsureBaseHull(); return _shapeOffsetCollider; }
    }

    /// <summary>
    /// Builds the hull once from the scaled mesh points and keeps the centroid Bepu reports as
    /// ShapeOffsetCollider. If creation throws, _baseHullBuilt stays false and the next call tries
    /// again.
    /// </summary>
    private void EnsureBaseHull()
    {
        if (_baseHullBuilt) return;
        var points = ScaledPoints();
        // The lock is held to use the shared buffer pool.
        using var lifetime = ConstraintSim.UnlockShapesBlocking();
        if (!BepuPhysics.Collidables.ConvexHullHelper.CreateShape(
                points, lifetime.BufferPool, out var centroid, out _baseHull))
            throw new Exception("Convex hull collider " + Id + ": collision mesh '" + Mesh.Id + "' has no volume. It needs to be a closed, non-degenerate solid.");
        _shapeOffsetCollider = Double3Ex.FromBepu(centroid);
        _baseHullBuilt = true;
    }

    protected override void CreateShapeInto(in ShapesUnlock unlock, double scale, out BepuPhysics.Collidables.TypedIndex handle)
    {
        EnsureBaseHull();
        // A uniform scale matrix is used. The copy is allocated from the pool, so the base hull
        // stays unchanged for later scales.
        BepuUtilities.Matrix3x3.CreateScale(new System.Numerics.Vector3((float)scale), out var matrix);
        BepuPhysics.Collidables.ConvexHull transformed = default;
        BepuPhysics.Collidables.ConvexHullHelper.CreateTransformedCopy(
            ref _baseHull, ref matrix, unlock.BufferPool, out transformed);
        handle = unlock.Shapes.Add(in transformed);
    }
}
