/*
 * Pools and batches gizmo instances for rendering. Each gizmo registers under a GizmoParent keyed
 * by render data type and mesh id, and the shared Static lists drive build, per-frame update,
 * descriptor, render and post-render calls across all parents. Per-viewport segment arrays carry
 * each segment's position, rotation, scale and colour, and ray picking reads them. Single-use
 * gizmos are recycled through a stack on Dispose instead of being unregistered.
 */
namespace DORDEREN;

using Ellatix.Numerics;
using Ellatix.VulkanApi;
using System.Collections.Concurrent;
using System.Collections.Generic;

public class GenericGizmo: IDisposable
{
	/// <summary>
	/// Holds process-wide state shared by every gizmo. Build must run before rendering, and Dispose
	/// clears the parents so that a later Build starts fresh.
	/// </summary>
	public static class Static
	{
		public static bool Initialized = false;
		public static GenericGizmoRenderData GenericGizmoRenderData = new() { Canon = true };
		public static GlassBallGizmoRenderData GlassBallGizmoRenderData = new() { Canon = true };

		/// <summary>
		/// These are the shared Canon render data objects, one per type, that Register substitutes
		/// for a non-canon render data of the same type.
		/// </summary>
		public static IGizmoRenderData[] RenderDatas = [GenericGizmoRenderData, GlassBallGizmoRenderData];
		/// <summary>
		/// This is a concurrent stack, so single-use gizmos can be returned and reused without a
		/// lock.
		/// </summary>
		public static ConcurrentStack<GenericGizmo> Pool = new();
		public static List< GizmoParent> GizmoParents = [];

		public static void Build()
		{
			// Build runs once; later calls return early until Dispose resets Initialized.
			if (Initialized) { return; }
			for (int i = RenderDatas.Length; i-->0;) { RenderDatas[i].Build(); }
			Initialized = true;
		}

		/// <summary>
		/// Render data rebuilds its pipelines first, then the parents rebuild whatever depends on
		/// them.
		/// </summary>
		public static void Rebuild()
		{
			for (int i = RenderDatas.Length; i-->0;) { RenderDatas[i].Rebuild(); }

			for (int i = GizmoParents.Count; i-->0;) { GizmoParents[i].Rebuild(); }
		}

		public static void Dispose()
		{
			if (!Initialized) { return; }
			Initialized = false;
			for (int i = RenderDatas.Length; i-->0;) { RenderDatas[i].Dispose(); }

			for (int i = GizmoParents.Count; i-->0;) { GizmoParents[i].Dispose(); }
			GizmoParents.Clear();
		}

		public static void Register(GenericGizmo inGizmo)
		{
			// This is the fast path for a gizmo that is already parented. It is taken only if
			// neither the render data type nor the mesh id has changed since then, and it re-adds
			// the gizmo to the parent's instance list.
			if(inGizmo.Parent != null && inGizmo.Parent.RenderData.GetType() == inGizmo.RenderData.GetType() && inGizmo.Parent.Mesh.Id == inGizmo.Mesh.Id)
			{ // If the parent was already set by a previus frame, add as an isntance and exit.
				inGizmo.Parent.Instances.Add(inGizmo);
				return;
			}
			// Try to find parent matching renderdata and mesh
			for (int i = GizmoParents.Count; i-->0;) 
			{
				if (GizmoParents[i].RenderData.GetType() != inGizmo.RenderData.GetType()) { continue; }
				if (GizmoParents[i].Mesh.Id != inGizmo.Mesh.Id) { continue; }
				GizmoParents[i].Instances.Add(inGizmo);
				inGizmo.Parent = GizmoParents[i];
				inGizmo.RenderData = GizmoParents[i].RenderData;
				return;
			}
			// Overwrite render data with canon render data when possible
			if (!inGizmo.RenderData.Canon)
			{
				// Swapping to the canon instance makes all gizmos of one type share a single
				// pipeline, so a parent compares types and not instances.
				for (int i = RenderDatas.Length; i-->0;)
				{
					if (RenderDatas[i].GetType() != inGizmo.RenderData.GetType()) { continue; }
					inGizmo.RenderData = RenderDatas[i];
					break;
				}
			}
			// Create and register a new parent
			GizmoParent gp = new GizmoParent(inGizmo.Mesh, inGizmo.RenderData);
			// A new parent is created only when no existing parent matched both the render data
			// type and the mesh id.
			gp.Instances.Add(inGizmo);
			GizmoParents.Add(gp);
			inGizmo.Parent = gp;
		}

		public static void Unregister(GenericGizmo inGizmo)
		{
			// The gizmo is removed from its parent's instance list, but the parent stays in
			// GizmoParents even when it ends up empty.
			inGizmo.Parent?.Instances.Remove(inGizmo);
		}

		public static GenericGizmo GetSingleUse(MeshReference inMesh, IGizmoRenderData inRenderData, int inSegmentsCount = 1)
		{
			GenericGizmo gg;
			if(!Pool.TryPop(out gg))
			{
				// When the pool is empty a new gizmo is made. Its constructor has already
				// registered it before IsSingleUse is set.
				return new GenericGizmo(inMesh,inRenderData,inSegmentsCount) { IsSingleUse = true };
			}
			// Reused gizmos go through Build again, which resets PassIndex and SegmentCount and
			// registers them again under a matching parent.
			gg.Build(inMesh,inRenderData,inSegmentsCount);
			gg.IsSingleUse = true;
			return gg;
		}
		
		public static void UpdateRenderData(Viewport viewport, int frameIndex, int passIndex)
		{
			for (int i = GizmoParents.Count; i-- > 0;)
			{
				GizmoParents[i].UpdateRenderData(viewport, frameIndex, passIndex);
			}
		}

		public static void UpdateDescriptorSets(Viewport viewport, int frameIndex, int passIndex)
		{
			for (int i = GizmoParents.Count; i-- > 0;)
			{
				GizmoParents[i].UpdateDescriptorSets(viewport, frameIndex, passIndex);
			}
		}

		public static void Render(CommandBuffer inCommandBuffer,Viewport inViewport,int inFrameIndex,int inPassIndex)
		{
			for (int i = GizmoParents.Count; i-- > 0;)
			{
				GizmoParents[i].Render(inCommandBuffer,inViewport, inFrameIndex, inPassIndex);
			}
		}

		public static void PostRender()
		{
			for (int i = GizmoParents.Count; i-- > 0;)
			{
				GizmoParents[i].PostRender();
			}
		}
	}

	public struct PerSegmentData
	{
		public bool Active;
		public double3 PositionEgo;
		public doubleQuat Body2Cce;
		public double3 Scale;
		public double4 Color;

		/// <summary>
		/// The matrix is composed as scale, then rotation from Body2Cce, then translation to
		/// PositionEgo, which places the mesh in ego space.
		/// </summary>
		public double4x4 Matrix2EgoPosAndCceRot => double4x4.CreateScale(Scale) * double4x4.CreateFromQuaternion(Body2Cce) * double4x4.CreateTranslation(PositionEgo);

		/// <summary>
		/// A default segment is inactive, so raycasts skip it until it is filled in.
		/// </summary>
		public static PerSegmentData Default = new()
		{
			Active = false,
			PositionEgo = double3.Zero,
			Body2Cce = doubleQuat.Identity,
			Scale = double3.One,
			Color = double4.Zero,
		};
	}

	public MeshReference Mesh;
	public IGizmoRenderData RenderData;
	public int SegmentCount;

	// Stuff used by the GizmoParent. 
	public bool IsSingleUse = false;
	public int PassIndex = 0;
	public GizmoParent Parent = null;

	/// <summary>
	/// Segment arrays are kept per viewport, so the same gizmo can be posed differently in each
	/// view.
	/// </summary>
	public Dictionary<Viewport,PerSegmentData[]> SegmentDataLookupByViewport = [];

	public GenericGizmo(MeshReference inMesh, IGizmoRenderData inRenderData, int inSegmentsCount=1) {
		Build(inMesh, inRenderData, inSegmentsCount);
	}

    /// <summary>
    /// The finalizer goes through Dispose, so a single-use gizmo that is collected is pushed back
    /// into the pool instead of being unregistered.
    /// </summary>
    ~GenericGizmo()
    {
        Dispose();
    }

    public void Build(MeshReference inMesh, IGizmoRenderData inRenderData, int inSegmentsCount = 1)
	{
		PassIndex = 0;
		SegmentCount = inSegmentsCount;
		// The mesh reference is resolved through Get before registration, because Register matches
		// parents by Mesh.Id.
		Mesh = inMesh.Get();
		RenderData =  inRenderData;
		Static.Register(this);
	}

	public void Rebuild()
	{

	}

    public void Dispose()
    {
		// A single-use gizmo keeps its parent and registration; it is only made available for
		// GetSingleUse again.
		if (IsSingleUse)//No ref/GC handelling. Puts itself back into the stack.
		{
			Static.Pool.Push(this);
		}
        else
		{
			GC.SuppressFinalize(this);
			// Unregistering is skipped after Static.Dispose, because the parents have already been
			// disposed and cleared.
			if (Static.Initialized)
			{
				Static.Unregister(this);
			}
		}
    }

	// Basically: For each active segment for the viewport do a sphere ray cast and if we hit do a mesh raycast.
	// When hitting return the index of the closest segment hit (if any).
	public bool RaycastEgo(Ray inRay, Viewport inViewport, out double outT, out int outSegmentIndex)
	{
		// MaxValue works as a "no hit" sentinel, and the check after the loop reads it to return
		// false.
		outT = double.MaxValue;
		outSegmentIndex = -1;
		PerSegmentData[] data = GetSegmentDataByViewport(inViewport);
		MeshReference mesh = Mesh.Get();

		for (int i = 0; i < data.Length; i++)
		{
		    if (!data[i].Active) continue;

		    // Scaling the mesh's bounding radius by the largest absolute scale axis keeps the
		    // sphere around the mesh under non-uniform scale, so the cheap sphere test never
		    // rejects a real hit.
		    double maxScale = Double3Ex.GetAbsoluteLargestElement(data[i].Scale);

		    var bs = new BoundingSphere3D(data[i].PositionEgo, mesh.BoundingSphereRadius * maxScale);
		    if (!inRay.Raycast(bs, out _, out bool insideBs))
		        continue;

			double4x4 m2W = data[i].Matrix2EgoPosAndCceRot;
			double3[] triangles = mesh.PositionCompare;
			if (!inRay.RaycastWatertight(triangles, m2W, out double t, out _, out _, out _))
		        continue;

		    // Only the nearest triangle hit over all segments is kept, so overlapping segments
		    // resolve to the closest one.
		    if (t < outT)
		    {
		        outT = t;
		        outSegmentIndex = i;
		    }
		}
		if (outT.Equals(double.MaxValue))
		{
			return false;
		}
		return true;
	}

	public PerSegmentData[] GetSegmentDataByViewport(Viewport inViewport)
	{
		if (SegmentDataLookupByViewport.TryGetValue(inViewport,out var segmentDatas))
		{
			int length = segmentDatas.Length;
			// Arrays only grow. If SegmentCount drops, the longer array is returned as it is, so
			// raycasts still visit the extra entries whenever they are active.
			bool dataNeedsResizing = length < SegmentCount;
			if (dataNeedsResizing)
			{
				Array.Resize(ref segmentDatas, SegmentCount);
				// Array.Resize makes a new array, so the dictionary must be pointed at it. The
				// loop then defaults only the new tail: growing from 2 to 5 fills indices 2
				// through 4.
				SegmentDataLookupByViewport[inViewport] = segmentDatas;
				for (int i = length; i < SegmentCount;i++)
				{
					segmentDatas[i] = PerSegmentData.Default;
				}

			}
			return segmentDatas;
		}
		// A viewport seen for the first time gets SegmentCount default (inactive) segments.
		PerSegmentData[] newSegmentDatas = new PerSegmentData[SegmentCount];
		int kk = newSegmentDatas.Length;
		while (kk-- > 0)
		{
		    newSegmentDatas[kk] = PerSegmentData.Default;
		}
		SegmentDataLookupByViewport.Add(inViewport, newSegmentDatas);
		return newSegmentDatas;
	}
}
