using System;
using System.Collections.Generic;
using Ellatix.GltfApi;
using Ellatix.Numerics;

namespace DORDEREN.GlbImport;

/**
 * Turns a .glb's collider marker nodes into colliders.
 * 
 * A collider is declared by a node in the glb, named with a _ColPrim prefix followed by its
 * shape. A convex hull marker carries its collision geometry as its own mesh data and shares
 * a name with it.
 * 
 * The node supplies the collider's transform, and its scale is the collider's size.
 */
public static class GlbColliders
{
	/// Collider nodes must start with exactly this, otherwise deciding whether a node is a
	/// part instance or extra gets harder than it should be.
	public const string MarkerPrefix = "_ColPrim";

	/// Cross sections can't follow a non-uniform scale, so a Cylinder or Capsule marker whose
	/// X and Z scales differ by more than this fraction of the larger one is skipped with a
	/// warning rather than imported wrong.
	const double RadialSymmetryTolerance = 0.01;

	/// The ColliderModule for a list of collider markers, or null when there are none. relativeTo
	/// is passed on to BuildList.
	public static ColliderModule.Template? Build(
		string setPrefix,
		Node[] nodes,
		Mesh[] meshes,
		List<int> colliderNodeIndices,
		int relativeTo = -1)
	{
		var colliders = BuildList(setPrefix, nodes, meshes, colliderNodeIndices, relativeTo);
		if (colliders.Count == 0)
			return null;

		// The id is fixed, so one template carries at most one collider module.
		var module = new ColliderModule.Template { Id = "Collider1" };
		module.Colliders.AddRange(colliders);
		return module;
	}

	/// The colliders declared by a list of collider nodes. When relativeTo is a node index, each
	/// transform is composed up to that node; otherwise the marker's own transform is used.
	public static List<ColliderTemplate> BuildList(
		string setPrefix,
		Node[] nodes,
		Mesh[] meshes,
		List<int> colliderNodeIndices,
		int relativeTo = -1)
	{
		var colliders = new List<ColliderTemplate>();
		if (colliderNodeIndices.Count == 0)
			return colliders;

		// Parents are only needed when composing up to relativeTo.
		var parents = relativeTo < 0 ? null : ParentMap(nodes);

		// Markers of the different types get their own 1-based numbering each, so a part can
		// carry any mix of boxes, spheres, cylinders, capsules and convex hulls.
		var orderCounters = new Dictionary<string, int>();

		foreach (var index in colliderNodeIndices)
		{
			var node = nodes[index];
			var name = node.Name ?? "";

			// None of these prefixes is a prefix of another, so the order of the tests does not
			// change the result.
			var type =
				name.StartsWith("_ColPrim_Box") ? "Box" :
				name.StartsWith("_ColPrim_Sphere") ? "Sphere" :
				name.StartsWith("_ColPrim_Capsule") ? "Capsule" :
				name.StartsWith("_ColPrim_Cylinder") ? "Cylinder" :
				name.StartsWith("_ColPrim_Hull") ? "ConvexHull" :
				// Unknown name - skip it rather than failing the whole part.
				"";

			if (type.Length == 0)
			{
				Console.WriteLine($"{setPrefix}[WARNING] Unknown collider primitive '{name}' was skipped.");
				continue;
			}

			// The node's transform places the collider, and its scale sizes it outward from that
			// point.
			var location = node.Translation;
			var rotation = node.Rotation;
			var size = node.Scale;

			if (parents != null)
			{
				(location, rotation, size) = Compose(nodes, parents, index, relativeTo);
			}

			// Symmetric shapes store a radius or cross section, so a non-uniform scale has nothing
			// to become. Refuse these rather than silently using one axis.
			var symmetricShape = type == "Cylinder" || type == "Capsule";
			if (symmetricShape)
			{
				var absX = Math.Abs(size.X);
				var absZ = Math.Abs(size.Z);
				var larger = Math.Max(absX, absZ);
				// For example, X 1.0 and Z 1.02 differ by 0.02, which is more than 0.01 × 1.02, so
				// the marker is skipped. Y is free, since it is the length.
				if (larger > 0 && Math.Abs(absX - absZ) > RadialSymmetryTolerance * larger)
				{
					Console.WriteLine(
						$"{setPrefix}[WARNING] Collider '{name}' has a non-circular (stretched) " +
						$"cross-section and was skipped.");
					continue;
				}
			}

			// A hull marker carries its own collision mesh, addressed by the marker's name.
			var meshReferenceName = type == "ConvexHull" ? CollisionMeshName(node, meshes) : null;

			// A missing type reads as 0, so the first of each type is 1: "BoxCollider1",
			// "BoxCollider2", "SphereCollider1". Skipped markers take no number.
			orderCounters.TryGetValue(type, out var order);
			orderCounters[type] = ++order;

			var euler = GlbTransforms.QuatToEuler(rotation);

			ColliderTemplate collider = type switch
			{
				// These shapes are defined by their bounds, all centred on the node.
				"Box" => new BoxColliderTemplate
				{
					LengthX = GlbTransforms.Distance(size.X),
					LengthY = GlbTransforms.Distance(size.Y),
					LengthZ = GlbTransforms.Distance(size.Z)
				},
				"Sphere" => new SphereColliderTemplate
				{
					Radius = GlbTransforms.Distance(0.5 * size.X)
				},
				"Cylinder" => new CylinderColliderTemplate
				{
					LengthY = GlbTransforms.Distance(size.Y),
					Radius = GlbTransforms.Distance(0.5 * size.X)
				},
				"Capsule" => new CapsuleColliderTemplate
				{
					LengthY = GlbTransforms.Distance(size.Y),
					Radius = GlbTransforms.Distance(0.5 * size.X)
				},
				// The hull is real mesh data, so the collider scales it in place rather than
				// deriving any dimensions of its own. An identity scale is left out.
				"ConvexHull" => new ConvexHullColliderTemplate
				{
					Mesh = new MeshReference { Id = meshReferenceName },
					Scale = GlbTransforms.IsUnitScale(size)
						? null
						: GlbTransforms.FullVector(size.X, size.Y, size.Z)
				},
				// Can't happen, since only the handled names above reach here.
				_ => throw new InvalidOperationException()
			};

			collider.Id = type + "Collider" + order;
			collider.LocationAsmb = GlbTransforms.FullVector(location.X, location.Y, location.Z);
			collider.Collider2Asmb = GlbTransforms.FullVector(euler.X, euler.Y, euler.Z);
			colliders.Add(collider);
		}

		return colliders;
	}

	/// The collider markers anywhere below a node, without descending into the markers
	/// themselves.
	public static List<int> MarkersUnder(
		Node[] nodes,
		int rootIndex)
	{
		var found = new List<int>();

		var pending = new Stack<int>();
		pending.Push(rootIndex);

		while (pending.Count > 0)
		{
			var index = pending.Pop();

			// The root itself is never tested, and the children of found markers are not searched.
			// Because of the stack, the result is not in file order.
			foreach (var child in nodes[index].Children ?? Array.Empty<int>())
			{
				var name = nodes[child].Name ?? "";
				if (name.StartsWith(MarkerPrefix, StringComparison.Ordinal))
					found.Add(child);
				else
					pending.Push(child);
			}
		}

		return found;
	}

	/// A node's transform, with every ancestor between it and relativeTo applied.
	/// 
	/// Transforms do not compose by adding translations: a collider below a rotated or scaled
	/// parent would land in the wrong place. Throws when the node is not below relativeTo at all.
	static (float3 location, floatQuat rotation, float3 size) Compose(
		Node[] nodes,
		Dictionary<int, int> parents,
		int index,
		int relativeTo)
	{
		var accumulated = System.Numerics.Matrix4x4.Identity;

		var current = index;
		// When index is relativeTo, the result is the identity.
		while (current != relativeTo)
		{
			// System.Numerics uses row vectors, so multiplying each ancestor's matrix on the right
			// applies the child first and the ancestors after it.
			accumulated *= Local(nodes[current]);

			// Reaching a root without meeting relativeTo means the marker lies outside it.
			if (!parents.TryGetValue(current, out current))
				throw new Exception(
					$"Collider '{nodes[index].Name}' is not below the node it should be relative to.");
		}

		// Decompose fails on shear, which a non-uniform scale under a rotated parent can produce.
		if (!System.Numerics.Matrix4x4.Decompose(accumulated, out var scale, out var rotation, out var position))
			throw new Exception(
				$"Collider '{nodes[index].Name}' has a transform that cannot be expressed as " +
				$"position, rotation and scale. Remove any shear from it.");

		return (
			new float3(position.X, position.Y, position.Z),
			new floatQuat(rotation.X, rotation.Y, rotation.Z, rotation.W),
			new float3(scale.X, scale.Y, scale.Z));
	}

	static System.Numerics.Matrix4x4 Local(Node node)
	{
		// Nodes given as a matrix are refused, since only their separate position, rotation and
		// scale are read below.
		if (!node.Matrix.Equals(float4x4.Identity))
			throw new Exception(
				$"Node '{node.Name}' uses a matrix transform. Re-export it with separate " +
				$"position, rotation and scale.");

		var scale = node.Scale;
		var rotation = node.Rotation;
		var translation = node.Translation;

		// Scale, then rotate, then move: glTF's own order for a node's transform.
		return
			System.Numerics.Matrix4x4.CreateScale(scale.X, scale.Y, scale.Z)
			* System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W))
			* System.Numerics.Matrix4x4.CreateTranslation(translation.X, translation.Y, translation.Z);
	}

	static Dictionary<int, int> ParentMap(Node[] nodes)
	{
		var parents = new Dictionary<int, int>();
		for (var i = 0; i < nodes.Length; i++)
			foreach (var child in nodes[i].Children ?? Array.Empty<int>())
				parents[child] = i;
		return parents;
	}

	/// The name of the mesh data a convex hull marker carries. Throws when the marker carries
	/// none, or when the mesh can't serve as its collision geometry.
	static string CollisionMeshName(
		Node node,
		Mesh[] meshes)
	{
		var markerName = node.Name ?? "";
		if (node.Mesh is not { } meshIndex)
			throw new Exception(
				$"Mesh collider '{markerName}' has no mesh data. Give the marker its collision " +
				$"geometry, or use a primitive collider instead.");

		var mesh = meshes[meshIndex];
		var meshName = mesh.Name ?? "";

		// The game addresses the collision mesh by its name, so the two have to agree exactly.
		if (meshName != markerName)
			throw new Exception(
				$"Mesh collider '{markerName}' has mesh data named '{meshName}'." +
				$" The mesh data and the marker must share a name,"+
				$" otherwise the game cannot address the collision mesh.");

		// Collision geometry has to be a single primitive.
		if (mesh.Primitives.Length != 1)
			throw new Exception(
				$"Mesh collider '{markerName}' is split across {mesh.Primitives.Length} primitives." +
				$" Collision geometry must be one whole mesh - join it and give it a single material.");

		return meshName;
	}
}
