using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Ellatix.GltfApi;
using Ellatix.Numerics;

namespace DORDEREN.GlbImport;

/**
 * Builds an AssetBundle from a set of imported Blender files.
 */
public static partial class PartAssetBundler
{
	/// <summary>
	/// Set by ReadFlags from a mesh node's marker children. RayTrace and RayTraceProxy can both be
	/// true, and the proxy mode then wins.
	/// </summary>
	readonly record struct MeshFlags(bool Glass, bool RayTrace, bool RayTraceProxy);

	/// Two axes of a mesh node's uniform scale may differ by at most this fraction of the
	/// largest axis. Anything beyond this means the scale is not uniform at all.
	const double UniformScaleTolerance = 0.001;

	/// A connector lying this close to its part's X axis is still an axial connector, so its
	/// transform should point along X.
	const double AxialConnectorOffsetTolerance = 0.001;

	/// The cosine of the angle beyond which two directions count as the same direction
	/// (about 2.5 degrees).
	const double AxialConnectorAlignmentDot = 0.999;

	/**
	 * Builds an AssetBundle for one of the Blender files. setPrefix is used in warning
	 * messages so the user knows which file the problem is in.
	 */
	public static AssetBundle Build(
		string setPrefix,
		PartInputSet set)
	{
		// Every subpart refers to this one id, so the material added below must use the same
		// string. For example, stem "Vulcan" gives "Vulcan_Material".
		var materialId = set.Stem + "_Material";

		var result = new AssetBundle
		{
			// Don't bother assigning ids to asset bundles.
			Id = null
		};

		// Without an atlas, no atlas asset and no subparts are added, but the prefab parts below
		// are still built.
		if (set.MeshAtlasGlb is { } meshAtlas)
			result.Assets.Add(MeshAtlas(meshAtlas));
		result.Assets.Add(Material(set, materialId));

		// If the user didn't supply a mesh atlas, we will instead rely upon referencing the
		// Blender file directly for model subparts. No need to load it in that case.
		if (set.MeshAtlasGlb is { } meshAtlas2)
		{
			// The loader is disposed at the end of this block, so nodes and meshes are only read
			// inside it.
			using var loader = new GltfLoader(meshAtlas2.FullName);
			var nodes = loader.GltfJson.Nodes;
			var meshes = loader.GltfJson.Meshes;
			// Null names are stored as "" for the "_VM" lookup in SubPart.
			var nodeNames = NodeNames(nodes);

			// Warn once if the file was exported without applying its transforms. Reported and then
			// ignored, so the file still builds.
			var reportedUnappliedTransform = false;

			// A node whose name starts with '_' is not a subpart, and '_VM' meshes are attached to
			// a visible subpart as its MeshViewModule rather than becoming subparts of their own.
			foreach (var node in nodes)
			{
				var name = node.Name ?? "";
				// Marker nodes are left out of the check, but "_VM" nodes are still checked,
				// because the skip below comes after it.
				if (!name.StartsWith('_'))
					reportedUnappliedTransform |= WarnIfUnappliedTransform(setPrefix, node, loader);
				if (name.StartsWith('_') || name.EndsWith("_VM"))
				{
					continue;
				}

				result.Assets.Add(SubPart(setPrefix, node, nodes, meshes, nodeNames, materialId, set.HeatMap));
			}

			// Each node has already printed its own values. This one summary per atlas explains
			// what they cause.
			if (reportedUnappliedTransform)
			{
				var unappliedWarning = $"{setPrefix}[WARNING] Mesh atlas '{meshAtlas2.Name}' has " +
					$"unapplied mesh transforms. These mean that the subpart origins will be offset " +
					$"from the visual mesh locations, which will make positioning game data like " +
					$"rocket nozzles, tanks, and masses very challenging. This should be fixed in " +
					$"the source art assets by applying transforms to vertices.";
				Console.WriteLine(unappliedWarning);
			}
		}

		// Each prefab becomes a gameplay part.
		foreach (var prefab in set.PrefabGlbs)
			result.Assets.Add(Part(setPrefix, prefab));

		return result;
	}

	/// The one combined mesh atlas of the whole bundle.
	static MeshAtlasFileReference MeshAtlas(FileInfo glb)
	{
		return new MeshAtlasFileReference
		{
			Id = null,
			LocalPath = $"Meshes/{glb.Name}"
		};
	}

	/// A material for every subpart of this bundle to share.
	static PbrMaterialReference Material(PartInputSet set, string materialId)
	{
		var material = new PbrMaterialReference { Id = materialId };

		// Each map is only attached when the set supplied it. Anything omitted falls back to the
		// material's own default, rather than failing the import for want of an asset.
		if (set.Diffuse is { } diffuse)
			material.DiffuseReference = Texture<TextureReference>(diffuse);
		if (set.Normal is { } normal)
			material.NormalReference = Texture<TexturePowerReference>(normal);
		if (set.AoRoughMetal is { } pbr)
			material.PBRMap = Texture<TextureReference>(pbr);
		if (set.ThinFilm is { } thinFilm)
			material.ThinFilmMap = Texture<TextureReference>(thinFilm);
		if (set.Emissive is { } emissive)
			material.EmissiveMap = Texture<TextureReference>(emissive);
		return material;
	}

	/// A texture map, looked up in the bundle's Textures folder by its PNG name.
	static T Texture<T>(FileInfo png) where T : TextureReference, new()
	{
		// Only the file name's stem is kept, so "Vulcan_Diffuse.png" becomes
		// "Textures/Vulcan_Diffuse.ktx2". The reference points at a KTX2 file, not at the PNG.
		return new T
		{
			Id = null,
			Category = TextureCategory.Vessel,
			LocalPath = $"Textures/{Path.GetFileNameWithoutExtension(png.Name)}.ktx2"
		};
	}

	/// One visible mesh of a part: the part itself, or one of its pieces.
	static SubPartTemplate SubPart(
		string setPrefix,
		Node node,
		Node[] nodes,
		Mesh[] meshes,
		HashSet<string> names,
		string materialId,
		bool heatMap)
	{
		var name = node.Name;
		// Only direct children are read, so a subpart's collider markers must be its direct
		// children. Their own local transforms are then relative to this node.
		var flags = ReadFlags(node, nodes, out var colliderNodeIndices);

		var subPart = new SubPartTemplate { Id = name };
		// For example, node "Tank" gets model id "Tank_Model", and its mesh is referenced by the
		// node name "Tank".
		var model = name + "_Model";

		var part = new MeshReference { Id = name };
		// A single material is applied to all pieces, so assets can be batched as
		// much as possible.
		var material = new PbrMaterialReference { Id = materialId };

		// The node's flag children decide which model module the subpart gets.
		if (flags.Glass)
		{
			subPart.Components.Add(
				new PartModelGlassModule.Template
				{
					Id = model,
					Mesh = part,
					Material = material,
					RayTracing = flags.RayTrace
				});
		}
		else if (heatMap)
		{
			subPart.Components.Add(
				new PartModelDynamicModule.Template
				{
					Id = model,
					Mesh = part,
					Material = material
				});
		}
		else
		{
			subPart.Components.Add(
				new PartModelModule.Template
				{
					Id = model,
					Mesh = part,
					Material = material,
					RayTracing = flags.RayTraceProxy ? PartModelModule.RaytracingMode.ShadowProxy
						: flags.RayTrace ? PartModelModule.RaytracingMode.Enabled : PartModelModule.RaytracingMode.None
				});
		}

		// A view model is its own node (named with a _VM suffix). Attach it to the mesh it
		// belongs to instead of turning it into a subpart of its own.
		if (names.Contains(name + "_VM"))
			subPart.Components.Add(new MeshViewModule.Template
			{
				Id = null,
				MeshView = new MeshReference { Id = name + "_VM" }
			});

		// Only meshes with collider marker children get a collider module.
		var collider = GlbColliders.Build(setPrefix, nodes, meshes, colliderNodeIndices);
		// Null when the subpart has no collider markers, or when every marker was skipped.
		if (collider != null)
			subPart.Components.Add(collider);

		return subPart;
	}

	/// A gameplay part: its placeable shape, and where other parts can attach.
	static PartTemplate Part(string setPrefix, FileInfo prefab)
	{
		using var loader = new GltfLoader(prefab.FullName);
		var nodes = loader.GltfJson.Nodes;
		var meshes = loader.GltfJson.Meshes;

		// The part id is the prefab's file name without its extension. For example,
		// "Vulcan_Prefab.glb" gives "Vulcan_Prefab".
		var part = new PartTemplate { Id = Path.GetFileNameWithoutExtension(prefab.Name) };

		// Every collider marker in the prefab belongs to the part.
		var colliderNodeIndices = new List<int>();
		// Markers are gathered from the whole file at any depth. Each is composed with all its
		// parents, so it lands where the file shows it.
		for (var i = 0; i < nodes.Length; i++)
			if ((nodes[i].Name ?? "").StartsWith(GlbColliders.MarkerPrefix))
				colliderNodeIndices.Add(i);

		for (var i = 0; i < nodes.Length; i++)
		{
			var node = nodes[i];
			var name = node.Name ?? "";

			// Connectors mark where other parts can attach.
			if (name.StartsWith("_connector"))
			{
				// This may be null, and WarnIfRolledAxialConnector then returns without checking.
				var transform = GlbTransforms.BuildTransform(node);
				WarnIfRolledAxialConnector(setPrefix, part.Id, name, transform);
				WarnIfNonUniformScale(setPrefix, part.Id, name, node.Scale);
				part.Connectors.Add(new Part.Connector.TemplateBase
				{
					Id = name,
					Transform = transform
				});
				// A connector never becomes an instance, even if it carries a mesh.
				continue;
			}

			// Other marker nodes and nodes without a mesh are no instances.
			if (name.StartsWith('_') || node.Mesh is not { } meshIndex)
				continue;
			// The instance name is the mesh's name, so two nodes sharing one mesh point at the
			// same asset. The id is the node's name.
			var instanceName = meshes[meshIndex].Name ?? "";
			WarnIfNonUniformScale(setPrefix, part.Id, instanceName, node.Scale);

			var instance = new PartInstance
			{
				// The id identifies one placement in the tree. The instance name is the shared
				// asset every placement of the same part points at.
				Id = name,
				InstanceOf = StripTrailingNumber(instanceName),
				Transform = GlbTransforms.BuildTransform(node),
			};

			// A pivot child becomes the instance's gimbal.
			if (node.Children is { } children)
			{
				foreach (var child in children)
				{
					if ((nodes[child].Name ?? "").StartsWith("_pivot"))
					{
						instance.Gimbal = new GimbalReference
						{
							Id = null,
							Transform = GlbTransforms.BuildTransform(nodes[child]) ?? new()
						};
						break;
					}
				}
			}

			part.SubPartInstances.Add(instance);
		}

		// Collider markers are composed up to a stand-in root, appended after the file's nodes, whose
		// children are the nodes no other node lists as a child: the file's top-level nodes.
		var childNodes = nodes.SelectMany(n => n.Children ?? []).ToHashSet();
		var root = new Node { Children = [.. Enumerable.Range(0, nodes.Length).Where(i => !childNodes.Contains(i))] };
		var collider = GlbColliders.Build(setPrefix, [.. nodes, root], meshes, colliderNodeIndices, nodes.Length);
		if (collider != null)
			part.Components.Add(collider);
		return part;
	}

	/// Reads a mesh node's flag children, and reports the indices of its collider marker
	/// children for the colliders pass.
	static MeshFlags ReadFlags(
		Node node,
		Node[] nodes,
		out List<int> colliderNodeIndices)
	{
		var glass = false;
		var rayTrace = false;
		var rayTraceProxy = false;
		colliderNodeIndices = new List<int>();

		if (node.Children is { } children)
		{
			foreach (var child in children)
			{
				var name = nodes[child].Name ?? "";
				// "_raytraceShadowProxy" also starts with "_raytrace", so it has to be tested
				// first. Each child sets at most one flag.
				if (name.StartsWith("_raytraceShadowProxy"))
					rayTraceProxy = true;
				else if (name.StartsWith("_raytrace"))
					rayTrace = true;
				else if (name.StartsWith("_glass"))
					glass = true;
				else if (name.StartsWith(GlbColliders.MarkerPrefix))
					colliderNodeIndices.Add(child);
			}
		}

		return new MeshFlags(glass, rayTrace, rayTraceProxy);
	}

	/// The mesh atlas vertices are expected to be exported with every transform already
	/// applied. If that didn't happen, the node carries a transform that we'd rather not
	/// silently handle for the user, so we warn instead of acting. Returns whether a warning
	/// was printed.
	static bool WarnIfUnappliedTransform(
		string setPrefix,
		Node node,
		GltfLoader loader)
	{
		// Only meshes are supposed to be applied; there's nothing to bake for anything else.
		if (node.Mesh is not { } meshIndex)
			return false;

		var translation = node.Translation;
		var scale = node.Scale;
		// Rotation is compared as Euler angles so that the warning can print readable values.
		var euler = GlbTransforms.QuatToEuler(node.Rotation);

		var hasTranslation = !GlbTransforms.IsZero(translation.X)
			|| !GlbTransforms.IsZero(translation.Y)
			|| !GlbTransforms.IsZero(translation.Z);
		var hasRotation = !GlbTransforms.IsZero(euler.X)
			|| !GlbTransforms.IsZero(euler.Y)
			|| !GlbTransforms.IsZero(euler.Z);
		var hasScale = !GlbTransforms.IsUnitScale(scale);

		// An identity transform prints nothing and counts as not reported.
		if (!hasTranslation && !hasRotation && !hasScale)
			return false;

		var missing = new List<string>();
		if (hasTranslation)
			missing.Add(
				$"translation ({GlbTransforms.Round(translation.X)}, " +
				$"{GlbTransforms.Round(translation.Y)}, {GlbTransforms.Round(translation.Z)})");
		if (hasRotation)
			missing.Add(
				$"rotation ({GlbTransforms.Round(euler.X)}, " +
				$"{GlbTransforms.Round(euler.Y)}, {GlbTransforms.Round(euler.Z)})");
		if (hasScale)
			missing.Add(
				$"scale ({GlbTransforms.Round(scale.X)}, " +
				$"{GlbTransforms.Round(scale.Y)}, {GlbTransforms.Round(scale.Z)})");

		var warning = $"{setPrefix}[WARNING] Mesh atlas node '{node.Name}' has a non-identity " +
			$"{string.Join(", ", missing)}.";
		Console.WriteLine(warning);
		return true;
	}

	/// Warns when a node's scale differs between its axes, since the simulation scales
	/// uniformly and sizes the node from its largest axis.
	static void WarnIfNonUniformScale(
		string setPrefix,
		string partId,
		string nodeName,
		float3 scale)
	{
		double sx = Math.Abs(scale.X);
		double sy = Math.Abs(scale.Y);
		double sz = Math.Abs(scale.Z);
		var largest = Math.Max(sx, Math.Max(sy, sz));
		var smallest = Math.Min(sx, Math.Min(sy, sz));

		// Tolerance is relative to the largest axis, since the values can be any magnitude.
		if (largest <= 0 || largest - smallest <= UniformScaleTolerance * largest)
			return;

		var warning = $"{setPrefix}[WARNING] '{nodeName}' on '{partId}' has a non-uniform scale" +
			$" ({GlbTransforms.Round(scale.X)}, {GlbTransforms.Round(scale.Y)}, {GlbTransforms.Round(scale.Z)})." +
			$" The simulation scales uniformly and will size this from the largest axis" +
			$" ({GlbTransforms.Round(largest)}).";
		Console.WriteLine(warning);
	}

	/// A connector lying on the part's X centerline and facing along X should carry a transform
	/// whose Z axis matches the part's Z axis. A connector rolled about X still lies on the
	/// centerline, yet every part attached through it then inherits the roll.
	///
	/// This is reported rather than corrected, since the intended orientation is not recoverable
	/// from the exported artwork. Off-centerline connectors are lateral by intent and never warn.
	static void WarnIfRolledAxialConnector(
		string setPrefix,
		string partId,
		string connectorId,
		TransformReference? transform)
	{
		if (transform == null)
			return;

		// NaN components read as 0, so an absent position counts as lying on the centerline.
		var raw = RawAxes(transform._positionRaw);
		var axisZ = RawAxes(transform._rotationRaw);

		// A connector exported off-centerline is lateral by intent, so its frame may roll freely.
		if (Math.Sqrt(raw.Y * raw.Y + raw.Z * raw.Z) > AxialConnectorOffsetTolerance)
			return;

		// Must face along the X axis, in either direction.
		var frame = QuaternionEx.CreateFromXyzRadians(axisZ);
		// The rotated unit X must have |x| ≥ 0.999, which is within about 2.5 degrees of +X or -X.
		if (Math.Abs(Double3Ex.Transform(double3.UnitX, frame).X) < AxialConnectorAlignmentDot)
			return;
		
		// This is 1 when the connector's Z axis matches the part's Z axis, and it falls as the
		// roll grows. For example, 0 means a 90 degree roll.
		var toward = Double3Ex.Transform(double3.UnitZ, frame).Z;
		if (toward >= AxialConnectorAlignmentDot)
			return;

		var degrees = Math.Round(
			double.RadiansToDegrees(Math.Acos(Math.Clamp(toward, -1.0, 1.0))), 1);
		var warning = $"{setPrefix}[WARNING] Connector '{connectorId}' on '{partId}' lies on the X" +
			$" centerline and faces along X, but its Z axis is {degrees} degrees from the part's Z" +
			$" axis. Every part attached through this connector will be rolled by that angle.";
		Console.WriteLine(warning);
	}

	/// Raw transform values, with NaN - which means 'absent' in the reference types - read as 0.
	/// Zero when the vector as a whole is absent.
	static double3 RawAxes(Vector3Reference? vector)
	{
		if (vector == null) return double3.Zero;
		return new double3(
			double.IsNaN(vector.X) ? 0 : vector.X,
			double.IsNaN(vector.Y) ? 0 : vector.Y,
			double.IsNaN(vector.Z) ? 0 : vector.Z);
	}

	static HashSet<string> NodeNames(Node[] nodes)
	{
		var names = new HashSet<string>(nodes.Length);
		foreach (var node in nodes)
			names.Add(node.Name ?? "");
		return names;
	}

	/// <summary>
	/// Every trailing dot and digit is stripped, so "praesidium.01" becomes "praesidium" and
	/// "die12" becomes "die". A name made only of digits and dots becomes empty.
	/// </summary>
	static string StripTrailingNumber(string name) => TrailingNumber().Replace(name, "");

	/// We automatically assign incrementing numbers for different parts of the same type.
	/// If the part is identified as a generic "die", "washer" or "praesidium.01", we want to
	/// group them all together as instances of the same asset. This does that by stripping
	/// off the trailing incrementing number.
	[GeneratedRegex(@"[\.\d]+$")]
	private static partial Regex TrailingNumber();
}
