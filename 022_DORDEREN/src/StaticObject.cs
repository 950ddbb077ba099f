/*
 * Builds one shared instance per static-object template by merging the template's own models and
 * colliders with those of the sub-objects it references. ResolveAll creates and registers every
 * instance in a static dictionary keyed by template hash, then has each location on celestial
 * templates link itself. Find looks instances up by their hashed id. Resolve gathers mesh
 * placements in the assembly frame and builds one compound collision shape while the physics shape
 * set is unlocked. Each frame, UpdateRenderData queues one transform per mesh on its shared
 * StaticObjectModel. Dispose frees the shapes and empties the registry, so Find returns null until
 * ResolveAll runs again.
 */
using System;
using System.Collections.Generic;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using DORDEREN.Rendering;
using CommunityToolkit.HighPerformance;
using BepuPhysics.Collidables;
using BepuUtilities.Memory;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

/// <summary>
/// A reusable, geometry-bearing model instance - the bridge between a model definition (geometry, texture
/// indices, colliders) and the consumer that places a copy somewhere (a Location, a terrain tile, etc.).
///
/// Rendering goes through <see cref="UpdateRenderData"/>; physics is reachable through <see cref="CollisionShape"/>.
/// </summary>
public sealed class StaticObject
{
    /// <summary>
    /// Shared by every caller; ResolveAll fills it and Dispose empties it.
    /// </summary>
    private static readonly Dictionary<KeyHash, StaticObject> Objects = [];

    public readonly StaticObjectTemplate Template;

    public double GroundOffset => Template.GroundOffsetMeters;
    public double SurfaceHeight => Template.SurfaceHeightMeters;
    public double FootprintRadius => Template.FootprintRadiusMeters;
    /// <summary>
    /// Stays default when the object and its sub-objects have no colliders, because
    /// BuildCollisionShape returns before adding a shape.
    /// </summary>
    public TypedIndex CollisionShape => _collisionShape;
    private TypedIndex _collisionShape;

    /// <summary>
    /// Resolved renderable models: one per mesh in this object's own Models together with those of its
    /// sub-objects, each with its own placement in this object's assembly-frame coordinate system.
    /// </summary>
    private readonly List<ModelInstance> _models = [];

    private StaticObject(StaticObjectTemplate template)
    {
        Template = template;
    }

    /// <summary>
    /// The id is hashed with KeyHash.Make and compared against the template hashes used as keys;
    /// null, empty or unknown ids give null.
    /// </summary>
    public static StaticObject? Find(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        var hash = KeyHash.Make(id.AsSpan());
        return Objects.GetValueOrDefault(hash);
    }

    /// <summary>
    /// Templates already in the registry are skipped, so a repeated call only resolves templates
    /// added since the last one. Locations are linked after the whole registry is filled, so
    /// linking sees every object.
    /// </summary>
    public static void ResolveAll()
    {
        foreach (var template in ModLibrary.AllStaticObjects.GetList())
        {
            if (Objects.ContainsKey(template.Hash))
            {
                continue;
            }

            var instance = new StaticObject(template);
            instance.Resolve();
            Objects.Add(template.Hash, instance);
        }

        // Link static-object instances embedded in astronomical templates (bodies and nebulae) to their
        // resolved, shared StaticObject.
        foreach (var astroTemplate in ModLibrary.TemplateLookup.GetList())
        {
            ResolveLocations(astroTemplate);

            foreach (var body in astroTemplate.Bodies)
            {
                ResolveLocations(body);
            }
        }
    }

    /// <summary>
    /// Only celestial templates carry locations; any other astronomical template is left alone.
    /// </summary>
    private static void ResolveLocations(AstronomicalTemplate astronomical)
    {
        if (astronomical is not CelestialTemplate celestialTemplate)
        {
            return;
        }

        foreach (var location in celestialTemplate.Locations)
        {
            location.ResolveStaticObject();
        }
    }

    /// <summary>
    /// Shapes are removed inside the unlock scope, and each handle is reset to default before the
    /// registry is cleared.
    /// </summary>
    public static void Dispose()
    {
        using (var unlock = ConstraintSim.UnlockShapes())
        {
            foreach (var instance in Objects.Values)
            {
                if (instance._collisionShape.Exists)
                {
                    unlock.Shapes.RecursivelyRemoveAndDispose(instance._collisionShape, unlock.BufferPool);
                }
                instance._collisionShape = default;
            }
        }
        Objects.Clear();
    }

    /// <summary>
    /// The double-precision product is formed before packing to floats. Mesh-to-assembly is applied
    /// first, then assembly-to-ego. Entries pile up in each model's per-viewport list until that
    /// model writes them to the GPU.
    /// </summary>
    public void UpdateRenderData(Viewport viewport, int frameIndex, in double4x4 matrixAsmb2Ego)
    {
        var modelSpan = _models.AsSpan();
        for (int i = 0; i < modelSpan.Length; i++)
        {
            ref readonly var modelInstance = ref modelSpan[i];
            var perInstanceData = new StaticObjectModel.PerInstanceData
            {
                ModelMatrix = float4x4.Pack(modelInstance.Model2Asmb * matrixAsmb2Ego),
            };
            modelInstance.Model.AddInstance(perInstanceData, viewport);
        }
    }

    private void Resolve()
    {
        // Model ordering is preserved so meshes render in the order they are listed.
        // This is important for terrain, where full opacity roads must overpaint the base terrain.

        // Start with this static object's own models (equivalent to a sub-object with no transform)

        AddModels(Template.Models, double4x4.Identity);
        // The running total sizes the compound builder, so it must count the same colliders that
        // BuildCollisionShape later adds.
        var colliderCount = CountColliders(Template.Colliders);

        // Add any sub-objects: these are bundles of additional models/colliders that can be reused across many static objects.
        foreach (var subObject in Template.SubObjectInstances)
        {
            StaticSubObjectTemplate subObjectTemplate;

            // A missing sub-object is logged here and skipped silently when colliders are built,
            // so both passes skip the same entries.
            try
            {
                subObjectTemplate = subObject.GetTemplate();
            }
            catch
            {
                Log.Error($"Static object '{Template.Id}' references missing sub-object '{subObject.InstanceOf}'");
                continue;
            }

            // Models get the full scale, rotation and translation, but colliders later use only
            // position and rotation.
            AddModels(subObjectTemplate.Models, GetMatrix(subObject.Transform));
            colliderCount += CountColliders(subObjectTemplate.Colliders);
        }

        BuildCollisionShape(colliderCount);
    }

    private void AddModels(List<PartModelModule.Template> models, in double4x4 model2Asmb)
    {
        foreach (var model in models)
        {
            if (model.Mesh == null)
            {
                Log.Error($"Static object '{Template.Id}' has a PartModel '{model.Id}' with no mesh");
                continue;
            }

            _models.Add(new ModelInstance
            {
                Model = StaticObjectModel.Get(model),
                Model2Asmb = model2Asmb,
            });
        }
    }

    /// <summary>
    /// With zero colliders no shape is built, and CollisionShape keeps its default handle.
    /// </summary>
    private void BuildCollisionShape(int colliderCount)
    {
        if (colliderCount == 0)
        {
            return;
        }

        using var unlock = ConstraintSim.UnlockShapes();
        var builder = new CompoundBuilder(unlock.BufferPool, unlock.Shapes, colliderCount);

        AddColliders(ref builder, Template.Colliders, double3.Zero, doubleQuat.Identity);

        foreach (var subObject in Template.SubObjectInstances)
        {
            StaticSubObjectTemplate subObjectTemplate;

            try
            {
                subObjectTemplate = subObject.GetTemplate();
            }
            catch
            {
                continue;
            }

            var subTransform = subObject.Transform;

            AddColliders(
                ref builder,
                subObjectTemplate.Colliders,
                subTransform?.PositionValue ?? double3.Zero,
                subTransform?.RotationValue ?? doubleQuat.Identity);
        }

        // The builder is disposed once its children are built; only the resulting compound's
        // handle is stored.
        builder.BuildKinematicCompound(out Buffer<CompoundChild> compoundChildren);
        builder.Dispose();
        _collisionShape = unlock.Shapes.Add(new BigCompound(compoundChildren, unlock.Shapes, unlock.BufferPool));
    }

    /// <summary>
    /// For a sub-object at (10,0,0) with identity rotation, a collider at LocationAsmb (0,2,0) with
    /// zero shape offset ends up at pose position (10,2,0).
    /// </summary>
    private static void AddColliders(
        ref CompoundBuilder compoundBuilder, List<ColliderModule.Template> colliders, double3 positionAsmb,
        doubleQuat subObject2Asmb)
    {
        foreach (var collider in colliders)
        {
            foreach (var colliderTemplate in collider.Colliders)
            {
                colliderTemplate.Resolve();

                // Collider2Asmb is read as XYZ rotation in radians. The shape offset is rotated by
                // it and then added to the collider location.
                var collider2Asmb = QuaternionEx.CreateFromXyzRadians((double3)colliderTemplate.Collider2Asmb);
                var solverShapeLocation = colliderTemplate.LocationAsmb.ToDouble3()
                                          + Double3Ex.Transform(colliderTemplate.ShapeOffsetCollider, collider2Asmb);

                var pose = new BepuPhysics.RigidPose(
                    (positionAsmb + Double3Ex.Transform(solverShapeLocation, subObject2Asmb)).ToBepu(),
                    QuaternionEx.Concatenate(collider2Asmb, subObject2Asmb).ToBepu());

                compoundBuilder.AddForKinematic(colliderTemplate.GetShape(), ref pose, 0f);
            }
        }
    }

    /// <summary>
    /// A null transform gives identity; otherwise the matrix applies scale, then rotation, then
    /// translation.
    /// </summary>
    private static double4x4 GetMatrix(TransformReference? transform)
    {
        if (transform == null)
        {
            return double4x4.Identity;
        }

        return
            double4x4.CreateScale(transform.ScaleValue) *
            double4x4.CreateFromQuaternion(transform.RotationValue) *
            double4x4.CreateTranslation(transform.PositionValue);
    }

    private static int CountColliders(List<ColliderModule.Template> colliders)
    {
        int count = 0;
        foreach (var collider in colliders)
        {
            count += collider.Colliders.Count;
        }

        return count;
    }

    /// <summary>
    /// Pairs a shared model with this object's placement for it.
    /// </summary>
    private readonly struct ModelInstance
    {
        public required StaticObjectModel Model { get; init; }
        public required double4x4 Model2Asmb { get; init; }
    }
}
