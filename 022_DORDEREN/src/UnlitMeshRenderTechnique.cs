/*
 * Draws one textured mesh with its own sampler, descriptor set and pipeline. The constructor
 * creates the sampler, a one-set descriptor pool, a one-binding set layout and the written set,
 * then a pipeline layout with a vertex-stage matrix push constant, and builds the pipeline last.
 * Render binds all of these, pushes the world matrix and issues one indexed draw. Vertex binding
 * numbers in MakeVertexInput and Render have to agree.
 */
using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;
using RenderCore.Mesh;

namespace DORDEREN;

/// <summary>
/// Unlit single textured mesh pass. Mirrors
/// <see cref="AlphaMeshRenderTechnique"/> (attribute bindings, push constant
/// layout and descriptor scheme); drawn without depth test and with
/// colour/alpha blending.
/// </summary>
public class UnlitMeshRenderTechnique : RenderTechnique
{
    readonly Renderer _renderer;
    readonly VkDescriptorSet _textureSet;
    readonly DescriptorSetLayoutEx _textureSetLayout;
    /// <summary>
    /// Device mesh taken once in the constructor; Render draws with its index and vertex buffers.
    /// </summary>
    readonly SimpleVkMesh _mesh;

    /// <summary>
    /// Created from CreateEnhancedSampler and referenced by the descriptor set, so it must outlive
    /// every draw using that set.
    /// </summary>
    readonly VkSampler _sampler;
    /// <summary>
    /// Linear filtering across and between mip levels with repeat addressing and no anisotropy.
    /// MaxLod of float.MaxValue leaves every mip level usable. CompareOp is ignored because
    /// comparison is disabled.
    /// </summary>
    public static unsafe VkSamplerCreateInfo CreateTrilinearSampler()
    {
        return new VkSamplerCreateInfo
        {
            Next = null,
            Flags = 0,
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.Repeat,
            AddressModeV = VkSamplerAddressMode.Repeat,
            AddressModeW = VkSamplerAddressMode.Repeat,
            MipLodBias = 0f,
            AnisotropyEnable = false,
            MaxAnisotropy = 1f,
            CompareEnable = false,
            CompareOp = VkCompareOp.Never,
            MinLod = 0.0f,
            MaxLod = float.MaxValue,
            BorderColor = VkBorderColor.FloatOpaqueWhite,
            UnnormalizedCoordinates = false
        };
    }

    /// <summary>
    /// Same filtering as the trilinear sampler but with 16× anisotropic filtering. The border
    /// colour only matters for clamp-to-border addressing, so with Repeat it has no effect;
    /// CompareOp is likewise ignored while CompareEnable is false.
    /// </summary>
    public static unsafe VkSamplerCreateInfo CreateEnhancedSampler()
    {
        return new VkSamplerCreateInfo
        {
            Next = null,
            Flags = 0,
            MagFilter = VkFilter.Linear,
            MinFilter = VkFilter.Linear,
            MipmapMode = VkSamplerMipmapMode.Linear,
            AddressModeU = VkSamplerAddressMode.Repeat,
            AddressModeV = VkSamplerAddressMode.Repeat,
            AddressModeW = VkSamplerAddressMode.Repeat,
            MipLodBias = 0f,
            AnisotropyEnable = true,
            MaxAnisotropy = 16f,
            CompareEnable = false,
            CompareOp = VkCompareOp.Always,
            MinLod = 0.0f,
            MaxLod = float.MaxValue,
            BorderColor = VkBorderColor.FloatTransparentBlack,
            UnnormalizedCoordinates = false
        };
    }

    public unsafe UnlitMeshRenderTechnique(
        RendererContext context,
        MeshReference meshRef,
        TextureReference textureRef,
        Span<ShaderReference> inShaderPaths)
        : base(
            nameof(UnlitMeshRenderTechnique),
            context.Renderer,
            context.RenderPassInfo,
            inShaderPaths)
    {
        _renderer = context.Renderer;
        _mesh = meshRef.DeviceMesh;

        var device = _renderer.Device;
        // Anisotropy requires the device's samplerAnisotropy feature to be enabled in Vulkan.
        var _samplerCreateInfo = CreateEnhancedSampler();
        _sampler = device.CreateSampler(_samplerCreateInfo);

        // Descriptor pool: one combined image sampler slot for this material
        DescriptorPool = context.Renderer.Device.CreateDescriptorPool(
            new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes =
                [
                    new VkDescriptorPoolSize
                    {
                        // Pool is sized for exactly the one combined image sampler set allocated
                        // below.
                        Type = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1
                    }
                ]
            });

        // Set layout: binding 0 = single combined image sampler (fragment)
        _textureSetLayout = _renderer.Device.CreateDescriptorSetLayout(
            new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings =
                [
                    new VkDescriptorSetLayoutBinding
                    {
                        // Binding 0 in the fragment stage must match DstBinding in the write below
                        // and the binding the shader reads.
                        Binding = 0,
                        DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1,
                        StageFlags = VkShaderStageFlags.Fragment
                    }
                ]
            });

        // Single descriptor set with single combined image sampler
        _textureSet = context.Renderer.Device.AllocateDescriptorSet(DescriptorPool, _textureSetLayout);

        // The texture must already be in ShaderReadOnlyOptimal layout whenever this set is
        // sampled.
        VkDescriptorImageInfo imageInfo = new()
        {
            ImageView = textureRef,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = _sampler
        };

        // ImageInfo points at a stack local. This is only sound because UpdateDescriptorSets
        // consumes it before the constructor returns.
        VkWriteDescriptorSet writeSet = new()
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = _textureSet,
            ImageInfo = &imageInfo
        };

        _renderer.Device.UpdateDescriptorSets([writeSet]);

        // Push constants: one float4x4 transform
        VkPushConstantRange pushConstant = new()
        {
            StageFlags = VkShaderStageFlags.Vertex,
            Offset = ByteSize.Zero,
            Size = ByteSize.Of<float4x4>(),
        };

        // A single set layout at set 0 plus a 64-byte vertex push constant at offset 0; Render
        // must bind and push with this same layout.
        PipelineLayout = context.Renderer.Device.CreatePipelineLayout(
            [_textureSetLayout],
            [pushConstant]);

        // Runs after PipelineLayout is assigned, because Vulkan pipeline creation needs the
        // pipeline layout.
        RebuildFrameResources();
    }

    protected override VertexInput MakeVertexInput()
    {
        // Position (float3) reads from binding 0 at location 0 and UV (float2) from binding 1 at
        // location 1. The capacities are upper bounds and need not match the number of entries
        // added.
        return new VertexInput(bindingCapacity: 2, attributeCapacity: 5)
            .AddAttributeBinding<float3>(
                location: 0,
                binding: 0,
                VkVertexInputRate.Vertex)
            .AddAttributeBinding<float2>(
                location: 1,
                binding: 1,
                VkVertexInputRate.Vertex);
    }

    /// <summary>
    /// Back faces are culled. The transform's y-up projection lands upside down in Vulkan's
    /// y-down framebuffer, which turns the meshes' counter-clockwise faces clockwise on screen, so
    /// clockwise is front here. With no depth test, draw order alone decides overlap.
    /// </summary>
    protected override void OnRebuildFrameResources()
    {
        // No depth test, colour/alpha blending.
        CreatePipeline(
            VkPrimitiveTopology.TriangleList,
            VkCullModeFlags.Back,
            VkFrontFace.Clockwise,
            VkPolygonMode.Fill,
            RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            Presets.BlendState.BlendColorAlpha,
            out Pipeline);
    }

    public void Render(CommandBuffer inCommandBuffer, int inFrameIndex, float4x4 world)
    {
        // The pipeline is bound first so that the descriptor set, push constant and draw that
        // follow apply to it.
        inCommandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

        // Set viewport uniform dynamic pipeline state
        Program.SetViewport(inCommandBuffer);

        // Binds the texture set at index 0, the only set in PipelineLayout.
        inCommandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics,
            PipelineLayout,
            firstSet: 0,
            [_textureSet]);

        // Stage flags and offset must match the range declared in the constructor, or Vulkan
        // rejects the push.
        inCommandBuffer.PushConstants(
            PipelineLayout,
            VkShaderStageFlags.Vertex, ByteSize.Zero,
            world);

        // Bind combined VBO and IBO, then draw
        _mesh.BindIndices(inCommandBuffer);
        // The binding values must match the bufferBinding numbers in MakeVertexInput.
        _mesh.BindVertexStream(inCommandBuffer, MeshAttribute.Position, binding: 0);
        // UVs go on binding 1 to match location 1 in MakeVertexInput.
        _mesh.BindVertexStream(inCommandBuffer, MeshAttribute.Uv0, binding: 1);
        // One instance, using the mesh's full index count with the indices bound above.
        inCommandBuffer.DrawIndexed(_mesh.IndexCount);
    }

    public override void Dispose()
    {
        // Destroys the sampler and set layout created in the constructor before the base class
        // runs its own disposal.
        _renderer.Device.DestroySampler(_sampler);
        _renderer.Device.DestroyDescriptorSetLayout(_textureSetLayout);
        base.Dispose();
    }
}
