/*
 * A tree of nodes used to lay out a part for a thumbnail. Each node holds the model and
 * dynamic-model handles found among its template's components, a local transform, and either a
 * parent node or, at the root, a camera. A node's world matrix composes its local scale, rotation
 * and translation with its parent's matrix, or the camera's, recursively. The bounding helpers
 * transform the eight corners of each mesh's stored min/max box. From these they build an
 * axis-aligned box and a sphere radius over a node and its direct children. UpdateRenderData walks
 * the whole subtree and adds one instance per model.
 */
using System;
using System.Collections.Generic;
using Ellatix.Collections;
using Ellatix.Logging;
using Ellatix.Numerics;

using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;

namespace DORDEREN.Rendering.Thumbnails;

public sealed class ThumbnailPart : IDisposable
{
    public PartTemplate Template;
    public PartModel Model;
    public PartModelDynamic ModelDynamic;
    public Camera Camera;
    public ThumbnailPart? Parent;
    public List<ThumbnailPart> Children;
    public Transform Transform;
    /// <summary>
    /// These return references into Transform, so callers can assign a position, rotation or scale
    /// directly.
    /// </summary>
    public ref double3 LocalPosition => ref Transform.Position;
    public ref doubleQuat LocalRotation => ref Transform.Rotation;
    public ref double3 LocalScale => ref Transform.Scale;

    /// <summary>
    /// Without an instance the node has no template or models, only an identity transform. With
    /// one, if several components of the same kind exist, the last one wins.
    /// </summary>
    public ThumbnailPart(PartInstance inInstance = null)
    {
        if (inInstance != null)
        {
            Template = inInstance.GetTemplate();
            foreach (var component in Template.Components)
            {
                if (component is PartModelModule.Template modelTemplate)
                {
                    Model = PartModel.Get(modelTemplate);
                    // A component that matched the model template skips the dynamic-model check.
                    continue;
                }

                if (component is PartModelDynamicModule.Template dynamicTemplate)
                {
                    ModelDynamic = PartModelDynamic.Get(dynamicTemplate);
                }
            }

            // Falls back to an identity transform when the instance has no transform.
            Transform = inInstance.Transform?.Create() ?? new Transform
            {
                Position = double3.Zero,
                Rotation = doubleQuat.Identity,
                Scale = double3.One
            };
            return;
        }

        Transform = new Transform
        {
            Position = double3.Zero,
            Rotation = doubleQuat.Identity,
            Scale = double3.One
        };
    }

    /// <summary>
    /// The chained constructor sets up the instance first; the new node is not added to the
    /// parent's Children, which AddChild does.
    /// </summary>
    public ThumbnailPart(ThumbnailPart inParent, PartInstance inInstance = null) : this(inInstance)
    {
        Parent = inParent;
    }

    /// <summary>
    /// The camera is used as the root's base matrix only when Parent is null.
    /// </summary>
    public ThumbnailPart(Camera inParent, PartInstance inInstance = null) : this(inInstance)
    {
        Camera = inParent;
    }

    public void Dispose()
    {
        Parent = null;
        Camera = null;
        Model = null;
        Template = null;
        ClearAndDisposeChildren();
    }

    public void AddChild(ThumbnailPart inChild)
    {
        // The list is created on first use, and Parent is overwritten so this node's matrix
        // composes into the child's.
        Children ??= [];
        Children.Add(inChild);
        inChild.Parent = this;
    }

    public void ClearAndDisposeChildren()
    {
        if (Children is null)
            return;

        Children.AsSpan().Dispose();
        // Clear keeps the list object, so Children stays non-null afterwards.
        Children.Clear();
    }

    /// <summary>
    /// Starting from positive and negative infinity, the first point sets both min and max.
    /// </summary>
    public static void ExpandBounds(float3 inPosition, ref float3 inMin, ref float3 inMax)
    {
        inMin = float3.Min(inMin, inPosition);
        inMax = float3.Max(inMax, inPosition);
    }

    /// <summary>
    /// All eight corners are transformed because rotation moves the box's extremes; the result
    /// bounds the transformed box, packed to float precision.
    /// </summary>
    public static void ExpandBoundsForMesh(MeshReference inMesh, float4x4 inMatrix, ref float3 ioMin, ref float3 ioMax)
    {
        var hm = inMesh.Get().HostMesh;
        var min = hm.PositionMinimum;
        var max = hm.PositionMaximum;

        ExpandBounds(float3.Pack(new double3(min.X, min.Y, min.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(max.X, min.Y, min.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(min.X, max.Y, min.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(max.X, max.Y, min.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(min.X, min.Y, max.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(max.X, min.Y, max.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(min.X, max.Y, max.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
        ExpandBounds(float3.Pack(new double3(max.X, max.Y, max.Z).Transform(inMatrix)), ref ioMin, ref ioMax);
    }

    /// <summary>
    /// Squared lengths are compared, so no square root is taken per corner.
    /// </summary>
    public static void AccumulateDistanceSq(float3 inPosition, float3 inCenter, ref float refDistanceSq)
    {
        var delta = inPosition - inCenter;
        refDistanceSq = MathF.Max(refDistanceSq, delta.LengthSquared());
    }

    public static float ComputeMaxDistanceSqToMeshCorners(MeshReference inMesh, float4x4 inMatrix, float3 inCenter)
    {
        var hm = inMesh.Get().HostMesh;
        var min = hm.PositionMinimum;
        var max = hm.PositionMaximum;
        var maxDistSq = 0.0f;

        AccumulateDistanceSq(float3.Pack(new double3(min.X, min.Y, min.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(max.X, min.Y, min.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(min.X, max.Y, min.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(max.X, max.Y, min.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(min.X, min.Y, max.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(max.X, min.Y, max.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(min.X, max.Y, max.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        AccumulateDistanceSq(float3.Pack(new double3(max.X, max.Y, max.Z).Transform(inMatrix)), inCenter, ref maxDistSq);
        return maxDistSq;
    }

    /// <summary>
    /// Computes a bounding sphere radius around the model bounds of this part and its direct children.
    /// </summary>
    public float ComputeBoundingSphereRadius(out float3 outCenter)
    {
        // Two passes are made: the box over all corners gives the centre, then the farthest corner
        // gives the radius. For a unit cube from 0 to 1 with an identity matrix, the centre is
        // (0.5, 0.5, 0.5) and the radius is √0.75 ≈ 0.866.
        var min = new float3(float.PositiveInfinity);
        var max = new float3(float.NegativeInfinity);
        var modelCount = 0;

        static void ExpandModelBounds(MeshReference mesh, in float4x4 matrix, ref float3 ioMin, ref float3 ioMax, ref int ioModelCount)
        {
            // A null mesh is skipped and not counted, so it changes neither the bounds nor the
            // empty check.
            if (mesh is null)
                return;
            ExpandBoundsForMesh(mesh, matrix, ref ioMin, ref ioMax);
            ioModelCount++;
        }

        static void EvaluatePart(ThumbnailPart inPart, ref float3 ioMin, ref float3 ioMax, ref int ioModelCount)
        {
            // The matrix is computed once per part, and a part with both a model and a dynamic
            // model contributes both meshes.
            var matrix = inPart.GetMatrix();
            if (inPart.Model is not null)
                ExpandModelBounds(inPart.Model.Template.Mesh, matrix, ref ioMin, ref ioMax, ref ioModelCount);
            if (inPart.ModelDynamic is not null)
                ExpandModelBounds(inPart.ModelDynamic.Template.Mesh, matrix, ref ioMin, ref ioMax, ref ioModelCount);
        }

        EvaluatePart(this, ref min, ref max, ref modelCount);
        if (Children is not null)
        {
            foreach (var child in Children)
                EvaluatePart(child, ref min, ref max, ref modelCount);
        }

        // With no meshes the bounds are still infinite, so a zero centre and radius are returned
        // instead.
        if (modelCount == 0)
        {
            outCenter = float3.Zero;
            return 0.0f;
        }

        outCenter = (min + max) * 0.5f;
        var maxRadiusSq = 0.0f;

        static void ExpandModelRadius(MeshReference mesh, in float4x4 matrix, in float3 center, ref float ioMaxRadiusSq)
        {
            if (mesh is null)
                return;
            ioMaxRadiusSq = MathF.Max(ioMaxRadiusSq, ComputeMaxDistanceSqToMeshCorners(mesh, matrix, center));
        }

        static void EvaluatePartRadius(ThumbnailPart inPart, in float3 center, ref float ioMaxRadiusSq)
        {
            var matrix = inPart.GetMatrix();
            if (inPart.Model is not null)
                ExpandModelRadius(inPart.Model.Template.Mesh, matrix, center, ref ioMaxRadiusSq);
            if (inPart.ModelDynamic is not null)
                ExpandModelRadius(inPart.ModelDynamic.Template.Mesh, matrix, center, ref ioMaxRadiusSq);
        }

        EvaluatePartRadius(this, outCenter, ref maxRadiusSq);
        if (Children is not null)
        {
            foreach (var child in Children)
                EvaluatePartRadius(child, outCenter, ref maxRadiusSq);
        }

        return MathF.Sqrt(maxRadiusSq);
    }

    /// <summary>
    /// Nodes without a template, such as a root built without an instance, add nothing but still
    /// recurse into their children. Every instance gets zero flags, and dynamic models also get
    /// zero temperature and thickness.
    /// </summary>
    public void UpdateRenderData(Viewport viewport, int frameIndex)
    {
        if (Template is not null)
        {
            var matrix = GetMatrixD();
            Model?.AddInstance(new PartModel.PerInstanceData
            {
                ModelMatrix = float4x4.Pack(in matrix),
                StateBitFlag = 0
            }, viewport, frameIndex);
            ModelDynamic?.AddInstance(new PartModelDynamic.PerInstanceData
            {
                ModelMatrix = float4x4.Pack(in matrix),
                StateBitFlag = 0,
                Temperature = 0.0f,
                TfiThickness = 0.0f
            }, viewport, frameIndex);
        }

        if (Children is null)
            return;

        foreach (var child in Children)
            child.UpdateRenderData(viewport, frameIndex);
    }

    public double4x4 GetMatrixD()
    {
        // Factors apply in this order: scale, then rotation, then translation, then the parent's
        // or camera's world matrix. The recursion costs one matrix product per ancestor.
        var result = double4x4.CreateScale(LocalScale) * double4x4.CreateFromQuaternion(LocalRotation) * double4x4.CreateTranslation(LocalPosition);
        if (Parent != null)
        {
            // A parent takes precedence, so the camera matters only at the root.
            result *= Parent.GetMatrixD();
        }
        else if (Camera != null)
        {
            result *= Camera.GetMatrixD();
        }

        return result;
    }

    /// <summary>
    /// Narrows the double-precision world matrix to float for the GPU.
    /// </summary>
    public float4x4 GetMatrix()
    {
        var mat = GetMatrixD();
        return float4x4.Pack(in mat);
    }
}
