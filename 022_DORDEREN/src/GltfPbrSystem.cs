/*
 * Constructor and disposal for a generic glTF PBR asset manager. It stores the mesh, texture,
 * material and animation systems it is given. It then registers two blank fallback textures
 * through the texture system and holds references to them until Dispose releases them.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;

namespace DORDEREN
{
	using Core;

	public partial class GltfPbrSystem<TVertex> : AssetManager<GltfPbrAssetRef>, IDisposable where TVertex : unmanaged, IInterleavedVertex
	{
		public GltfPbrSystem(RenderCore.IGlobalRenderSystem rs, MeshIndirectSystem<TVertex> meshSystem, GpuTextureSystem gpuTextureSystem,  GpuMaterialSystem materialSystem,
			AnimSkeletonSystem animSkeletonSystem,
			AnimationClipSystem animationClipSystem) : base(1024)
		{
			MeshSystem = meshSystem;
			TextureSystem = gpuTextureSystem;
			MaterialSystem = materialSystem;
			AnimSkeletonSystem = animSkeletonSystem;
			AnimationClipSystem = animationClipSystem;

			// A null skeleton system marks this instance as unskinned, so no separate flag is
			// passed in.
			IsSkinnedMesh = animSkeletonSystem != null;

			// If no normal texture found, fallback to 128, 128, 255, 255
			AssetName blankNormalName = "GltfBlankNormalTexture";
			// TryAddBlankTexture returns false without creating anything when the name is already
			// registered, and GetOrLoad then looks the name up either way.
			gpuTextureSystem.TryAddBlankTexture(blankNormalName, new byte4(128, 128, 255, 255));
			BlankNormalTexture = gpuTextureSystem.GetOrLoad(blankNormalName);

			// If no PBR texture found, fallbac to 255, 255, 0, 255
			AssetName blankMaterialName = "GltfBlankMaterialTexture";
			gpuTextureSystem.TryAddBlankTexture(blankMaterialName, new byte4(255, 255, 0, 255));
			BlankMaterialTexture = gpuTextureSystem.GetOrLoad(blankMaterialName);

		}

		public void Dispose()
		{
			BlankNormalTexture.Dispose();
			BlankMaterialTexture.Dispose();
		}
	}
}
