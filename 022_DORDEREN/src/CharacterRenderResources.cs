/*
 * Builds and owns the GPU state shared by character rendering. This covers a fur noise texture, a
 * fur sampler registered in the bindless table, and the fur, fur pre-pass, glass and eye mesh
 * techniques, plus the raytraced fur technique when it is set. The constructor creates the
 * techniques and then calls Rebuild. Rebuild assigns shaders, compile options and the
 * shadow-filter specialization constant before it rebuilds each pipeline, and calling it again
 * reapplies the current settings. CreateFurMaterial combines a head material's textures with the
 * fur resources into a named material.
 */
using System;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN.Rendering;
using RenderCore;
using RenderCore.Pipelines;

namespace DORDEREN;

/// <summary>
/// Pairs a Vulkan sampler with the slot it was given in the texture system's bindless sampler
/// table, so shaders can refer to it by BindlessIndex.
/// </summary>
public struct SamplerWrapper : IDisposable
{
    public readonly VkSampler Sampler;
    public readonly int BindlessIndex;
    private GpuTextureSystem _system;

    public SamplerWrapper(GpuTextureSystem system, VkSamplerCreateInfo createInfo, string name)
    {
		var device = system.Allocator.GetDevice();
		Sampler = device.CreateSampler(ref createInfo);
        BindlessIndex = system.AddSampler(Sampler);
		_system = system;
    }
    public void Dispose()
    {
		var device = _system.Allocator.GetDevice();
		// Destroys the sampler through the device of the same texture system that created it.
		device.DestroySampler(Sampler);
    }
}

public partial class CharacterRenderResources : IDisposable
{
    public MeshRenderTechnique FurRenderer;
    public MeshRenderTechnique FurPrePassRenderer;
    public MeshRenderTechnique GlassRenderer;
    public MeshRenderTechnique EyeRenderer;
    public GpuTextureAssetRef FurTexture;
    public GpuTextureAssetRef CatFurMaskTexture;
    public SamplerWrapper FurSampler;
    public MeshRenderTechnique FurRendererRaytraced;

    protected SuperMeshRenderSystem MeshRenderSystem;

    public CharacterRenderResources(IGlobalRenderSystem context, SuperMeshRenderSystem meshRenderSystem)
    {
        MeshRenderSystem = meshRenderSystem;

        FurTexture = meshRenderSystem.TextureSystem.GetOrLoad((AssetName)"FurNoise");

        var samplerCreateInfo = Ellatix.VulkanApi.Abstractions.Presets.Sampler.SamplerLinearRepeat;
        // Min and max LOD of -1000 and 1000 leave the mip range effectively unclamped, and the -2
        // bias makes sampling pick mips two levels finer than it otherwise would, so the fur noise
        // stays sharp.
        samplerCreateInfo.MaxLod = 1000.0f;
        samplerCreateInfo.MinLod = -1000.0f;
        samplerCreateInfo.MipLodBias = -2.0f;

        FurSampler = new SamplerWrapper(
			meshRenderSystem.TextureSystem,
			samplerCreateInfo,
			"FurSampler");

        // Shaders and specialization constants for these techniques are set afterwards in Rebuild,
        // called at the end of this constructor.
        FurRenderer = CreateFurRenderer(context, meshRenderSystem.PassContext.MainOpaquePass, meshRenderSystem);
        FurPrePassRenderer = CreateFurPrePassRenderer(context, meshRenderSystem.PassContext.PrePass, meshRenderSystem);
        GlassRenderer = CreateGlassRenderer(context, meshRenderSystem.PassContext.TransparentPass, meshRenderSystem);
        EyeRenderer = CreateEyeRenderer(context, meshRenderSystem.PassContext.MainOpaquePass, meshRenderSystem);

        Rebuild(context);
    }

    /// <summary>
    /// Fur is lit like the skinned PBR meshes: textures, materials, shadows, lights and the global
    /// bindings.
    /// </summary>
    private static MeshRenderTechnique CreateFurRenderer(IGlobalRenderSystem context, IRenderPassInfo pass, SuperMeshRenderSystem meshRenderSystem) =>
        meshRenderSystem.CreatePbrTechnique(pass, true);

    private static MeshRenderTechnique CreateFurPrePassRenderer(IGlobalRenderSystem context, IRenderPassInfo pass, SuperMeshRenderSystem meshRenderSystem) =>
        meshRenderSystem.CreatePrePassTechnique(pass, true);

    /// <summary>
    /// Glass (static) and eyes (skinned) are translucent: alpha blended over what is drawn, tested
    /// against depth without writing it.
    /// </summary>
    private static MeshRenderTechnique CreateGlassRenderer(IGlobalRenderSystem context, IRenderPassInfo pass, SuperMeshRenderSystem meshRenderSystem) =>
        Translucent(meshRenderSystem.CreatePbrTechnique(pass, false));

    private static MeshRenderTechnique CreateEyeRenderer(IGlobalRenderSystem context, IRenderPassInfo pass, SuperMeshRenderSystem meshRenderSystem) =>
        Translucent(meshRenderSystem.CreatePbrTechnique(pass, true));

    /// <summary>
    /// Changes the technique's pipeline creation settings in place and returns the same object; the
    /// new blend and depth states take effect when Rebuild rebuilds the pipeline.
    /// </summary>
    private static MeshRenderTechnique Translucent(MeshRenderTechnique technique)
    {
        technique.PipelineWrapper.CreationSettings.ColorBlendState.Value = Ellatix.VulkanApi.Abstractions.Presets.BlendState.BlendColorAlpha.Value;
        technique.PipelineWrapper.CreationSettings.DepthStencilState.Value = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite.Value;
        return technique;
    }

    public GpuObjectAssetRef CreateFurMaterial(PbrMaterialReference headMaterial, GpuTextureAssetRef furMaskTexture)
    {
        // Stores the mask as the current fur mask; a later call replaces it.
        CatFurMaskTexture = furMaskTexture;

        // The name joins the diffuse, normal and mask texture ids, so the same combination always
        // maps to the same name; ids A, B and M give "A,B,M_FurMaterial".
        AssetName materialName = (AssetName)$"{headMaterial.Get().DiffuseReference.Get().Id},{headMaterial.Get().NormalReference.Get().Id},{CatFurMaskTexture.Id}_FurMaterial";

        // ExtraData carries the fur-specific bindings as floats: fur noise texture handle, fur
        // sampler bindless index, mask texture handle and 0; albedo and normal come from the head
        // material.
        var materialData = new MaterialData
        {
            ExtraData = new float4(FurTexture.BindlessHandle, FurSampler.BindlessIndex, CatFurMaskTexture.BindlessHandle, 0),
            NormalTexture = headMaterial.Get().NormalReference.Get().BindlessHandle,
            RoughnessMetalScale = float4.One,
            AlbedoTexture = headMaterial.Get().DiffuseReference.Get().BindlessHandle,
            RoughMetallicAOTexture = MeshRenderSystem.GltfSystem.BlankMaterialTexture.BindlessHandle,
            AlbedoColor = float4.One,
            Sampler = MeshRenderSystem.TextureSystem.SamplerRepeatHandle,
            EmissiveTexture = MeshRenderSystem.TextureSystem.DefaultBlackTexture.BindlessHandle,
        };

        // The material is created under that name and then fetched back by name as an asset
        // reference for the caller.
        MeshRenderSystem.MaterialSystem.CreateObject(materialName, materialData);
        return MeshRenderSystem.MaterialSystem.GetOrLoad(materialName);
    }

	public void Rebuild(IGlobalRenderSystem context)
	{
		// Assign render passes
		FurPrePassRenderer.RenderPassInfo = MeshRenderSystem.PassContext.PrePass;

		// Set shaders
		SetShaders(FurRenderer.PipelineWrapper, ["FurSkinnedVert", "FurFrag"]);
		// Shares the fur vertex shader with FurRenderer but has its own fragment shader.
		SetShaders(FurPrePassRenderer.PipelineWrapper, ["FurSkinnedVert", "FurNormalFrag"]);
		SetShaders(GlassRenderer.PipelineWrapper, ["ModelVert", "ModelTranslucentFrag"]);

		// Build compile options for the eye renderer
		EyeRenderer.PipelineWrapper.CompileOptions = CreateEyeCompileOptions();
		// The eye compile options are assigned just before this call because shaders loaded with
		// usePipelineOptions use the wrapper's CompileOptions.
		SetShadersWithCustomOptions(EyeRenderer.PipelineWrapper, ["ModelSkinnedVert", "ModelTranslucentFrag"]);

		// Set CSM filter specialization constant on all pipelines that use the CSM descriptor set
		SetCsmFilterSpecConstant(FurRenderer.PipelineWrapper);
		SetCsmFilterSpecConstant(GlassRenderer.PipelineWrapper);
		SetCsmFilterSpecConstant(EyeRenderer.PipelineWrapper);

		// Rebuild technique pipelines
		FurRenderer.Rebuild();
		// Pipelines are rebuilt only after shaders, options and specialization constants are in
		// place, so the new settings take effect.
		FurPrePassRenderer.Rebuild();
		GlassRenderer.Rebuild();
		EyeRenderer.Rebuild();

		// Load raytraced fur shaders if raytracing extensions are available
		if (FurRendererRaytraced is not null)
		{
			// Configured like FurRenderer, but its shaders are loaded with the pipeline's own
			// compile options.
			FurRendererRaytraced.RenderPassInfo = MeshRenderSystem.PassContext.MainOpaquePass;
			SetShadersWithCustomOptions(FurRendererRaytraced.PipelineWrapper, ["FurSkinnedVert", "FurFrag"]);
			SetCsmFilterSpecConstant(FurRendererRaytraced.PipelineWrapper);
			FurRendererRaytraced.Rebuild();
		}
	}

    static void SetCsmFilterSpecConstant(SimpleGraphicsPipeline pipelineWrapper)
    {
        // Clearing first keeps repeated Rebuild calls from stacking constants, and the filter
        // value is read from the current game settings on each call.
        pipelineWrapper.ClearSpecializationConstants();
        pipelineWrapper.SetSpecializationConstant<int>(
            VkShaderStageFlags.Fragment, ShaderSpecConstIds.CsmFilter,
            (int)GameSettings.GetCascadedShadowMapFilter());
    }

    /// <summary>
    /// Sets shaders on a pipeline wrapper from the specified mod with default compile options
    /// </summary>
    private void SetShaders(SimpleGraphicsPipeline pipelineWrapper, ReadOnlySpan<string> shaderNames)
    {
        var device = Program.Instance.DeviceContext.Device;
        foreach (var shaderName in shaderNames)
            Rendering.Utils.SetShaderFromMod(pipelineWrapper, device, shaderName);
    }

    /// <summary>
    /// Sets shaders on a pipeline wrapper from the specified mod with custom compile options
    /// </summary>
    private void SetShadersWithCustomOptions(SimpleGraphicsPipeline pipelineWrapper, ReadOnlySpan<string> shaderNames)
    {
        var device = Program.Instance.DeviceContext.Device;
        foreach (var shaderName in shaderNames)
            Rendering.Utils.SetShaderFromMod(pipelineWrapper, device, shaderName, usePipelineOptions: true);
    }

    public void Dispose()
    {
        // Releases what this object created; the raytraced technique only if present, and
        // CatFurMaskTexture, which comes from CreateFurMaterial's caller, is not released here.
        FurTexture.Dispose();
        FurSampler.Dispose();
        FurRenderer.Dispose();
        FurRendererRaytraced?.Dispose();
        FurPrePassRenderer.Dispose();
        GlassRenderer.Dispose();
        EyeRenderer.Dispose();
    }

    private static CompileOptions CreateEyeCompileOptions()
    {
        // Adds INSTANCED=1 and a value-less EYE define on top of the default compile options.
        var options = ShaderModuleUtils.CloneDefaultCompileOptions();
        options.AddMacroDefinition("INSTANCED"u8, "1"u8);
        options.AddMacroDefinition("EYE"u8);

        return options;
    }
}
