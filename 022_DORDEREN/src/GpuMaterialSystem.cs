/*
 * Keeps per-material records in a GPU buffer owned by the base class and exposes that buffer to
 * shaders through one storage-buffer descriptor. The constructor builds the layout and set once
 * and points binding 0 at the buffer as it exists when the constructor runs. CreateAsset resolves
 * a material by name and fills each texture slot with a bindless handle or a default. It writes
 * the record and returns a reference that carries its buffer index.
 */
using System;
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using RenderCore;

namespace DORDEREN
{
	using Core;

	public partial class GpuMaterialSystem : GpuObjectSystem<MaterialData>, IDescriptorSetWrapper, IDescriptorSetLayoutWrapper
	{

		/// <summary>
		/// The base constructor runs before this body, so BigBuffer is already available when the
		/// descriptor write below reads its handle and size.
		/// </summary>
		public unsafe GpuMaterialSystem(RenderCore.IGlobalRenderSystem rs, GpuTextureSystem texSys, int capacity, VkShaderStageFlags forceStageFlags) : base(rs, capacity)
		{
			RenderSystem = rs;

			TextureSystem = texSys;

			var device = rs.DeviceContext.Device;

			// Create layout
			Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[] {
				new VkDescriptorSetLayoutBinding {
					Binding = 0,
					DescriptorType = VkDescriptorType.StorageBuffer,
					DescriptorCount = 1,
					// Note that fragment shader also needs access
					StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment | forceStageFlags
				}
			};

			var createInfo = new DescriptorSetLayoutEx.CreateInfo
			{
				Bindings = bindings,
				Flags = 0,
			};

			DescriptorSetLayout = device.CreateDescriptorSetLayout(createInfo);
			// The set is allocated from the shared global descriptor pool rather than a pool owned
			// by this class.
			DescriptorSet = device.AllocateDescriptorSet(rs.Globals.DescriptorPool, DescriptorSetLayout);

			// Write to set
			var bufferInfo = new VkDescriptorBufferInfo
			{
				Buffer = BigBuffer.VkBuffer,
				Offset = ByteSize.Zero,
				Range = BigBuffer.BufferSize
			};

			var write = new VkWriteDescriptorSet
			{
				DstSet = DescriptorSet,
				DstBinding = 0,
				DstArrayElement = 0,
				DescriptorCount = 1,
				DescriptorType = VkDescriptorType.StorageBuffer,
				BufferInfo = &bufferInfo
			};

			// One write points binding 0 at BigBuffer from offset zero over its full BufferSize;
			// the empty second argument means no descriptor copies.
			device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), default);

		}

		protected override GpuObjectAssetRef CreateAsset(AssetName id)
		{
			// The name must resolve in ModLibrary to a non-null PbrMaterialReference, otherwise an
			// ArgumentException is thrown before anything reaches the GPU buffer.
			if (!ModLibrary.TryGet<PbrMaterialReference>(id.ToString(), out var materialRef) || materialRef == null)
				throw new ArgumentException($"ID {id} is not a valid {nameof(PbrMaterialReference)}");

			// Each missing map gets a default: white for albedo and the roughness/metallic/AO map,
			// black for emissive, and the empty normal texture for normals. Albedo colour and the
			// roughness/metal scale are set to one rather than read from the reference.
			MaterialData materialData = default;
			// We have a bindless texture library that should index most/all textures
			materialData.AlbedoTexture = (materialRef.DiffuseReference != null) ? materialRef.DiffuseReference.Get().BindlessHandle : TextureSystem.DefaultWhiteTexture.BindlessHandle;
			materialData.Sampler = TextureSystem.SamplerRepeatHandle;
			materialData.AlbedoColor = float4.One;
			materialData.NormalTexture = (materialRef.NormalReference != null)? materialRef.NormalReference.Get().BindlessHandle : TextureReference.EmptyNormal.BindlessHandle;
			materialData.RoughMetallicAOTexture = (materialRef.PBRMap != null) ? materialRef.PBRMap.Get().BindlessHandle : TextureSystem.DefaultWhiteTexture.BindlessHandle;
			materialData.RoughnessMetalScale = float4.One;
			materialData.EmissiveTexture = (materialRef.EmissiveMap != null)? materialRef.EmissiveMap.Get().BindlessHandle : TextureSystem.DefaultBlackTexture.BindlessHandle;

			// SendToBuffer returns the slot index that the asset reference uses to locate this
			// record.
			var bufferIndex = SendToBuffer(materialData);

			return new GpuObjectAssetRef(id, this, bufferIndex);
		}
		/// <summary>
		/// The base class is disposed first, then the layout this class created.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			DescriptorSetLayout.Dispose();
		}

		VkDescriptorSet IDescriptorSetWrapper.DescriptorSet => DescriptorSet;

		VkDescriptorSetLayout IDescriptorSetLayoutWrapper.DescriptorSetLayout => DescriptorSetLayout;
	}
}
