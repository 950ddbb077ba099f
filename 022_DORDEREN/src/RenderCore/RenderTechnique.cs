/*
 * Serves as the base class for a render technique that owns one Vulkan graphics pipeline. The
 * constructor copies the shader references and specialization infos and builds an initial set of
 * shader stages. Each CreatePipeline call rebuilds the stages from those copies, applies fixed
 * input-assembly and rasterization settings, takes vertex input from the subclass, and lets the
 * pass info adjust the create info before the pipeline is made. The base never assigns
 * PipelineLayout, DescriptorPool or Pipeline itself, yet Dispose destroys them.
 * RebuildFrameResources destroys the pipeline and then calls the subclass hook.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Memory;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using DORDEREN;
using Core;

namespace RenderCore;

public abstract class RenderTechnique : IDisposable
{
    /// <summary>
    /// Hidden from the debugger; the protected Renderer field holds the same reference as this one.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string name;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Renderer renderer;

    protected readonly Renderer Renderer;

    private readonly ShaderReference[] _shaderPaths;
    private readonly VkSpecializationInfo[] _specializationInfos;

    protected ShaderStages Shaders;
    protected readonly IRenderPassInfo RenderPassInfo;
    protected DescriptorPoolEx DescriptorPool;
    protected VkPipelineLayout PipelineLayout;
    protected VkPipeline Pipeline;
    protected int _subpassIndex;

    protected RenderTechnique(string inName, Renderer inRenderer, IRenderPassInfo inRenderPassInfo,
        Span<ShaderReference> inShaderPaths, Span<VkSpecializationInfo> inSpecializationInfos = default)
    {
        name = inName;
        renderer = inRenderer;
        Renderer = renderer;

        // ToArray copies the spans so CreatePipeline can recompile from them after the caller's
        // memory is gone.
        _shaderPaths = inShaderPaths.ToArray();
        _specializationInfos = inSpecializationInfos.ToArray();

        Shaders = CreateShaderStages(renderer.Device, inShaderPaths, inSpecializationInfos);
        RenderPassInfo = inRenderPassInfo;
        _subpassIndex = 0;
    }

    protected string Name => name;

    public static unsafe ShaderStages CreateShaderStages(Device device,
        Span<ShaderReference> inShaderReferences, Span<VkSpecializationInfo> inSpecializationInfos = default)
    {
        // One create info is allocated per reference; a reference whose Shader is null is skipped
        // and its slot is not filled here.
        Span<VkPipelineShaderStageCreateInfo> infos = stackalloc VkPipelineShaderStageCreateInfo[inShaderReferences.Length];

        for (int i = 0; i < inShaderReferences.Length; i++)
        {
            if (inShaderReferences[i].Shader is not { } module)
                continue;

            // On an empty span the pointer is never indexed. Otherwise entry i is paired with
            // shader reference i, so the span needs at least as many entries as there are
            // references.
            fixed (VkSpecializationInfo* specializationInfo = &inSpecializationInfos.GetPinnableReference())
            {
                infos[i] = new VkPipelineShaderStageCreateInfo
                {
                    Name = Presets.Entrypoint.Main,
                    Stage = inShaderReferences[i].Stage,
                    Module = module,
                };

                if (!inSpecializationInfos.IsEmpty)
                    infos[i].SpecializationInfo = &specializationInfo[i];
            }
        }

        // ShaderStages is built while the stack-allocated infos are still alive.
        return new ShaderStages(device, infos);
    }

    protected void CreatePipeline(VkPrimitiveTopology inTopology, VkCullModeFlags inCullMode,
        VkFrontFace inFrontFace, VkPolygonMode inPolygonMode, PtrOwner<VkPipelineDepthStencilStateCreateInfo> inDepthStencilState,
        PtrOwner<VkPipelineColorBlendStateCreateInfo> inColorBlendState, out VkPipeline outPipeline)
    {
        CreatePipeline(RenderPassInfo, inTopology, inCullMode, inFrontFace, inPolygonMode, inDepthStencilState, inColorBlendState, out outPipeline);
    }

    /// <summary>
    /// A raw render pass is wrapped in LegacyRenderPassInfo so both public overloads share one
    /// implementation.
    /// </summary>
    protected void CreatePipeline(VkRenderPass renderPass, VkPrimitiveTopology inTopology, VkCullModeFlags inCullMode,
        VkFrontFace inFrontFace, VkPolygonMode inPolygonMode, PtrOwner<VkPipelineDepthStencilStateCreateInfo> inDepthStencilState,
        PtrOwner<VkPipelineColorBlendStateCreateInfo> inColorBlendState, out VkPipeline outPipeline)
    {
        CreatePipeline(new LegacyRenderPassInfo(renderPass), inTopology, inCullMode, inFrontFace, inPolygonMode, inDepthStencilState, inColorBlendState, out outPipeline);
    }

    private unsafe void CreatePipeline(IRenderPassInfo inPassInfo, VkPrimitiveTopology inTopology, VkCullModeFlags inCullMode,
        VkFrontFace inFrontFace, VkPolygonMode inPolygonMode, PtrOwner<VkPipelineDepthStencilStateCreateInfo> inDepthStencilState,
        PtrOwner<VkPipelineColorBlendStateCreateInfo> inColorBlendState, out VkPipeline outPipeline)
    {
        VkPipelineInputAssemblyStateCreateInfo inputAssemblyState = new VkPipelineInputAssemblyStateCreateInfo
        {
            Topology = inTopology,
        };
                
        var rasterizationState = new VkPipelineRasterizationStateCreateInfo
        {
            CullMode = inCullMode,
            FrontFace = inFrontFace,
            PolygonMode = inPolygonMode,
            LineWidth = 1.0f,
        };

        // The preset with no vertex input is used unless the subclass returns a VertexInput.
        VkPipelineVertexInputStateCreateInfo* pVertexInputState = (VkPipelineVertexInputStateCreateInfo*)Presets.VertexInput.None.Ptr;
        VertexInput? vertexInput = MakeVertexInput();
        
        if (vertexInput is not null)
            pVertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput;

        try
        {
            // On a ShaderCompilationException the error is logged and Shaders keeps its previous
            // stages, so the pipeline is built from the last stages that compiled.
            Shaders = CreateShaderStages(Renderer.Device, _shaderPaths, _specializationInfos);
        }
        catch (ShaderCompilationException e)
        {
            DefaultCategory.Log.Error($"ShaderReloader: {e.Message}");
        }

        // The create info points at local structs, which stay valid only until this method
        // returns; the pipeline is created before then.
        var createInfo = new VkGraphicsPipelineCreateInfo
        {
            Layout = PipelineLayout,
            StageCount = Shaders.Count,
            Stages = Shaders,
            DynamicState = Renderer.DynamicStateInfo,
            ViewportState = Renderer.ViewportState,
            VertexInputState = pVertexInputState,
            InputAssemblyState = &inputAssemblyState,
            RasterizationState = &rasterizationState,
            DepthStencilState = inDepthStencilState,
            ColorBlendState = inColorBlendState,
            Subpass = _subpassIndex,
        };

        // The pass info runs after every field is set, so anything it changes takes precedence.
        inPassInfo.SetupGraphicsPipeline(ref createInfo);
        
        outPipeline = Renderer.Device.CreateGraphicsPipeline(default, createInfo);
    }

    protected abstract VertexInput MakeVertexInput();

    public virtual void Dispose()
    {
        // The descriptor pool is destroyed only if it is set; the layout and pipeline are passed
        // to destroy unconditionally.
        if (DescriptorPool is not null)
            Renderer.Device.DestroyDescriptorPool(DescriptorPool);

        Renderer.Device.DestroyPipelineLayout(PipelineLayout);
        Renderer.Device.DestroyPipeline(Pipeline);
    }

    public void RebuildFrameResources()
    {
        // The current pipeline is destroyed before OnRebuildFrameResources, where a subclass can
        // build its replacement.
        Renderer.Device.DestroyPipeline(Pipeline);
        OnRebuildFrameResources();
    }

    protected abstract void OnRebuildFrameResources();
}
