/*
 * Turns a glTF model that a mod names into GPU meshes and materials for the partial GltfPbrSystem.
 * When the model is skinned, CreateAsset extracts the skeleton first, so the node-to-bone map is
 * ready before any primitive's skin indices are read. It then resolves one material per glTF
 * material slot. Each primitive is loaded, has its skin indices remapped, is interleaved and is
 * registered with the mesh system. The meshes list and the material index list grow in step, so
 * entry k of each describes the same primitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Ellatix;
using Ellatix.Collections;
using Ellatix.GltfApi;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Gltf;

namespace DORDEREN;

public partial class GltfPbrSystem<TVertex>
{
	public readonly MeshIndirectSystem<TVertex> MeshSystem;
	public readonly GpuTextureSystem TextureSystem;
	public readonly GpuMaterialSystem MaterialSystem;
	/// <summary>
	/// CreateAsset dereferences this with ! whenever IsSkinnedMesh is set, so a skinned system
	/// needs it.
	/// </summary>
	public readonly AnimSkeletonSystem? AnimSkeletonSystem;
	public readonly AnimationClipSystem? AnimationClipSystem;
	public readonly bool IsSkinnedMesh;

	/// <summary>
	/// Stand-ins for a material's missing normal map and roughness/metal/occlusion map.
	/// </summary>
	public readonly GpuTextureAssetRef BlankNormalTexture;
	public readonly GpuTextureAssetRef BlankMaterialTexture;

	/// <summary>
	/// Loads the glTF a mod names: every primitive of every mesh, interleaved as TVertex, goes into
	/// the mesh system; each glTF material is the PBR material the mod maps to it (by index or
	/// name) or, when none is mapped, a plain white one on the blank maps. A skinned model's bone
	/// indices are renumbered to its skeleton's bones.
	/// </summary>
	protected override GltfPbrAssetRef CreateAsset(AssetName name)
	{
		// A name that is not registered as a Gltf2Reference fails here rather than yielding an
		// empty model.
		if (!ModLibrary.TryGet<Gltf2Reference>(name.ToString(), out var reference) || reference == null)
			throw new ArgumentException($"ID {name} is not a valid {nameof(Gltf2Reference)}");
		var gltfReference = reference.Get();

		using var loader = new GltfLoader(gltfReference.Source.ModPath);
		var gltf = loader.GltfJson;

		AnimSkeletonAssetRef? skeleton = null;
		Dictionary<Node, int>? mappedNodes = null;
		if (IsSkinnedMesh)
		{
			mappedNodes = new Dictionary<Node, int>();
			// ExtractSkeleton fills mappedNodes, and the rig is disposed when this block ends;
			// mappedNodes stays non-null only for skinned models.
			using var rig = loader.ExtractSkeleton(mappedNodes);
			// Without a skeleton reference, the skeleton is looked up under the model's own name.
			var skeletonName = gltfReference.Skeleton is { } skeletonReference ? new AssetName(skeletonReference.Id) : name;
			skeleton = AnimSkeletonSystem!.GetOrLoad(skeletonName);
		}

		var materialNames = gltf.Materials?.Select(material => material.Name ?? string.Empty).ToList() ?? [];
		// At least one slot exists, so a model with no materials still gets the plain one and the
		// clamp below has a valid range: with 0 materials, Clamp(x, 0, 0) gives 0.
		var materials = new GpuObjectAssetRef[Math.Max(1, materialNames.Count)];
		for (int i = 0; i < materials.Length; i++)
		{
			// The first mapping whose index resolves to slot i wins; unmapped slots fall back to
			// the plain material.
			var mapped = gltfReference.MaterialReferences?.FirstOrDefault(sub => sub.GetIndex(materialNames) == i);
			materials[i] = mapped != null
				? MaterialSystem.GetOrLoad(new AssetName(mapped.AssetId))
				: PlainMaterial();
		}

		var flags = GltfUtils.VertexImportFlags.Normals | GltfUtils.VertexImportFlags.Tangents | GltfUtils.VertexImportFlags.UVs;
		if (IsSkinnedMesh) flags |= GltfUtils.VertexImportFlags.Skinning;

		var meshes = new List<IMeshAsset?>();
		var materialIndices = new List<int>();
		var meshList = gltf.Meshes ?? [];
		for (int m = 0; m < meshList.Length; m++)
		{
			for (int p = 0; p < meshList[m].Primitives.Length; p++)
			{
				var primitive = meshList[m].Primitives[p];
				// Mesh 2, primitive 0 of "ship" becomes "ship.2.0", so names are unique per
				// primitive.
				var meshName = new AssetName($"{name}.{m}.{p}");
				using var hostMesh = GltfUtils.LoadMeshAssetForPrim(loader, primitive, flags);
				if (mappedNodes != null && hostMesh.TryGetVertexList(MeshAttribute.SkinIndices, out var skinIndices))
				{
					GltfUtils.SetSkinIndicesToSkeleton(loader, skinIndices.AsSpan<int4>(), mappedNodes);
				}

				Interleave(hostMesh);
				// An already-loaded name is reused; a failed AddMesh leaves null so the lists stay
				// aligned.
				meshes.Add(MeshSystem.IsLoaded(meshName) || MeshSystem.AddMesh(meshName, hostMesh) ? MeshSystem.GetOrLoad(meshName) : null);
				// A primitive without a material uses slot 0, and out-of-range indices clamp to
				// the last slot.
				materialIndices.Add(Math.Clamp(primitive.Material ?? 0, 0, materials.Length - 1));
			}
		}

		return new GltfPbrAssetRef(name, meshes.ToArray(), materials, materialIndices.ToArray(), skeleton);
	}

	/// <summary>
	/// Packs the mesh's lists of TVertex's attributes, in TVertex's order, into its interleaved list.
	/// </summary>
	private static void Interleave(MeshAsset mesh)
	{
		var attributes = TVertex.GetAttributes();
		var stride = (int)ByteSize.Of<TVertex>().Bytes;
		var interleaved = new NativeStrideList(ByteSize.Of<TVertex>(), mesh.VertexCount);
		interleaved.Count = mesh.VertexCount;
		var target = interleaved.AsSpan();
		// Attributes sit back to back within each vertex; a 12-byte position followed by a 12-byte
		// normal puts the normal at offset 12.
		int offset = 0;
		foreach (var attribute in attributes)
		{
			var source = mesh.GetVertexList(attribute);
			int size = (int)source.Stride.Bytes;
			var bytes = source.AsSpan();
			for (int v = 0; v < mesh.VertexCount; v++)
			{
				bytes.Slice(v * size, size).CopyTo(target.Slice(v * stride + offset, size));
			}

			offset += size;
		}

		mesh.SetVertexList(MeshAttribute.Interleaved, interleaved);
	}

	private GpuObjectAssetRef PlainMaterial()
	{
		// Every unmapped material shares this name; once it exists, CreateObject returns false and
		// the same slot is returned.
		AssetName materialName = "GltfPlainMaterial";
		MaterialSystem.CreateObject(materialName, new MaterialData
		{
			AlbedoTexture = TextureSystem.DefaultWhiteTexture.BindlessHandle,
			NormalTexture = BlankNormalTexture.BindlessHandle,
			RoughMetallicAOTexture = BlankMaterialTexture.BindlessHandle,
			EmissiveTexture = TextureSystem.DefaultBlackTexture.BindlessHandle,
			Sampler = TextureSystem.SamplerRepeatHandle,
			AlbedoColor = float4.One,
			RoughnessMetalScale = float4.One,
		});
		return MaterialSystem.GetOrLoad(materialName);
	}
}
