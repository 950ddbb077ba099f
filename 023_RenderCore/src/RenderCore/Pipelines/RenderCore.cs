/*
 * Builds Vulkan graphics pipelines from settings gathered up front: shader stages, specialization
 * constants, descriptor bindings, push constants and fixed-function state. SimpleShaderStages
 * keeps one create info per stage and owns the shader modules unless ExternalShaders is set.
 * SimplePipeline turns recorded bindings into a descriptor set layout, a pipeline layout and a
 * descriptor set. SimpleGraphicsPipeline builds the VkPipeline through SimplePipelineCreator. Set*
 * calls only update the creators, so bindings take effect after CreateLayoutsAndSets or
 * CreateDescriptorSet, and RecreatePipeline needs shaders and vertex input in place first.
 */
using System.Diagnostics;
using Ellatix;
using Ellatix.Collections;
using Ellatix.Pointers.Extensions;
using Ellatix.ShaderCApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using static Ellatix.VulkanApi.Abstractions.Presets;
using VertexInput = Ellatix.VulkanApi.Abstractions.VertexInput;
using CommunityToolkit.HighPerformance;
using RenderCore.Systems;

namespace RenderCore.Pipelines;

public class SimpleGraphicsPipeline(Device inDevice) : SimplePipeline(inDevice)
{

    /// <summary>
    /// Fixed-function state reused by every CreatePipeline call, so edits here show up only on the
    /// next RecreatePipeline.
    /// </summary>
    public readonly SimplePipelineCreator CreationSettings = new();

    public VertexInput CreateVertexInput(int bindingCapacity, int attributeCapacity)
    {
        return CreationSettings.CreateVertexInput(bindingCapacity, attributeCapacity);
    }

    protected override VkPipeline CreatePipeline(IRenderPassInfo renderPass)
    {
        // Constants are attached just before creation, and a stage's position in ShaderStages is
        // the index key used by SetSpecializationConstant. Reordering stages would move constants
        // to other stages.
        if (SpecConstSetup is not null)
        {
            var stages = ShaderStages.AsSpan();
            for (int index = 0; index < stages.Length; index++)
            {
                SpecConstSetup.ApplyConstants(ref stages[index], index);
            }
        }
        return CreationSettings.CreatePipeline(Device, PipelineLayout, ShaderStages, renderPass);
    }

    public override void BindToCommandBuffer(CommandBuffer commandBuffer, ByteSize? descriptorOffset = null)
    {
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

        // The own set is always bound as set 0. A dynamic offset is passed only when
        // descriptorOffset is given, and Vulkan expects one offset per dynamic descriptor, so this
        // form fits a set with a single dynamic binding.
        commandBuffer.BindDescriptorSet(VkPipelineBindPoint.Graphics, PipelineLayout, 0, DescriptorSet, descriptorOffset is not null ? [(ByteSize32)descriptorOffset] : Span<ByteSize32>.Empty);
    }
}

/// <summary>
/// Records descriptor bindings through the two creators and owns the pipeline, pipeline layout and
/// descriptor set layout it creates. Subclasses decide only how the VkPipeline is built and bound.
/// </summary>
public abstract class SimplePipeline : SimpleShaderStages
{

    public VkPushConstantRange[]? PushConstants;

    /// <summary>
    /// These are placed after the own layout, so they occupy set numbers 1 and up.
    /// </summary>
    public VkDescriptorSetLayout[]? ExternalSets;

    public VkPipelineLayout PipelineLayout { get; protected set; }

    public VkDescriptorSet DescriptorSet { get; protected set; }
    public DescriptorSetLayoutEx DescriptorLayout { get; protected set; }

    public VkPipeline Pipeline { get; protected set; }

    public readonly SimpleDescriptorLayoutCreator DescriptorLayoutCreator = new();
    public readonly SimpleDescriptorSetCreator DescriptorSetCreator = new();

    protected SimplePipeline(Device inDevice) : base(inDevice)
    {
    }

    protected abstract VkPipeline CreatePipeline(IRenderPassInfo renderPass);

    /// <summary>
    /// Replaces any earlier range, so only one push constant range is ever kept. For example, a
    /// 16-byte struct at offset 0 gives the range [0, 16).
    /// </summary>
    public void SetPushConstant<T>(VkShaderStageFlags stage, ByteSize offset = default) where T : unmanaged
    {
        PushConstants =
        [
            new VkPushConstantRange
            {
                StageFlags = stage,
                Offset = (ByteSize32)offset,
                Size = (ByteSize32)ByteSize.Of<T>(),
            },
        ];
    }

    public void SetBuffer(int bindingIndex, VkBuffer buffer, ByteSize range, ByteSize offset = default, VkDescriptorType type = VkDescriptorType.UniformBuffer)
    {
        // Every Set* method overwrites the layout binding and removes the old write for the index
        // before adding the new one. Calling it twice for one index therefore leaves a single
        // entry.
        DescriptorLayoutCreator.SetBinding(bindingIndex, type, VkShaderStageFlags.All);
        DescriptorSetCreator.RemoveBinding(bindingIndex);
        DescriptorSetCreator.AddUniformBuffer(bindingIndex, buffer, range, offset, type);
    }

    public void SetBuffer<T>(int bindingIndex, VkBuffer buffer, ByteSize offset = default, VkDescriptorType type = VkDescriptorType.UniformBuffer) where T : unmanaged
    {
        SetBuffer(bindingIndex, buffer, ByteSize.Of<T>(), offset, type);
    }

    public void SetBuffer<T>(int bindingIndex, BufferEx buffer, ByteSize offset = default, VkDescriptorType type = VkDescriptorType.UniformBuffer) where T : unmanaged
    {
        // The descriptor range is the buffer's full BufferSize, whatever T is.
        SetBuffer(bindingIndex, buffer.VkBuffer, buffer.BufferSize, offset, type);
    }

    public void SetTransientBuffer(int bindingIndex, ITransientBuffer transientBuffer, ByteSize size, VkDescriptorType type = VkDescriptorType.UniformBufferDynamic)
    {
        DescriptorLayoutCreator.SetBinding(bindingIndex, type, VkShaderStageFlags.All);
        DescriptorSetCreator.RemoveBinding(bindingIndex);
        // The range is one aligned block starting at offset zero. The block actually read is
        // chosen by the dynamic offset given at bind time.
        DescriptorSetCreator.AddUniformBuffer(
            bindingIndex,
            transientBuffer.Buffer,
            transientBuffer.GetAlignedSize(size),
            ByteSize.Zero,
            type);
    }

    public void SetTransientBuffer<T>(int bindingIndex, ITransientBuffer transientBuffer, VkDescriptorType type = VkDescriptorType.UniformBufferDynamic, int count = 1) where T : unmanaged
    {
        // count multiplies the element size. For example, 4 of a 16-byte struct gives 64 bytes
        // before GetAlignedSize rounds it.
        SetTransientBuffer(bindingIndex, transientBuffer, ByteSize.Of<T>((ElementCount)count), type);
    }


    public void SetTexture(int bindingIndex, VkImageView texture, VkSampler sampler, VkDescriptorType type = VkDescriptorType.CombinedImageSampler, VkImageLayout layout = VkImageLayout.ShaderReadOnlyOptimal, VkShaderStageFlags stages = VkShaderStageFlags.All)
    {
        DescriptorLayoutCreator.SetBinding(bindingIndex, type, stages);
        DescriptorSetCreator.RemoveBinding(bindingIndex);
        DescriptorSetCreator.AddTexture(bindingIndex, texture, sampler, type, layout);
    }
    public void SetTextureSrc(int bindingIndex, IImageView textureSrc, VkSampler sampler, VkDescriptorType type = VkDescriptorType.CombinedImageSampler, VkImageLayout layout = VkImageLayout.ShaderReadOnlyOptimal, VkShaderStageFlags stages = VkShaderStageFlags.All)
    {
        DescriptorLayoutCreator.SetBinding(bindingIndex, type, stages);
        DescriptorSetCreator.RemoveBinding(bindingIndex);
        DescriptorSetCreator.AddTexture(bindingIndex, textureSrc, sampler, type, layout);
    }

    public void SetSampler(int bindingIndex, VkSampler sampler)
    {
        DescriptorLayoutCreator.SetBinding(bindingIndex, VkDescriptorType.Sampler, VkShaderStageFlags.All);
        DescriptorSetCreator.RemoveBinding(bindingIndex);
        DescriptorSetCreator.AddSampler(bindingIndex, sampler);
    }

    /// <summary>
    /// Disposes the old layout before replacing it. A pipeline layout or set built from the old
    /// layout must be rebuilt afterwards, as CreateLayoutsAndSets does.
    /// </summary>
    public void CreateDescriptorLayout()
    {
        DescriptorLayout?.Dispose();
        DescriptorLayout = DescriptorLayoutCreator.CreateLayout(Device);
    }

    public void CreateLayout()
    {
        // The descriptor layout is built only when missing, so an existing one is reused as is. An
        // existing pipeline layout is destroyed before it is replaced.
        if (DescriptorLayout?.IsNull() ?? true) CreateDescriptorLayout();
        if (PipelineLayout.IsNotNull()) Device.DestroyPipelineLayout(PipelineLayout);
        var pushConstants = PushConstants ?? [];

        if (ExternalSets is not null)
        {
            // Set 0 is the own layout and the external layouts follow. With two external sets this
            // makes three layouts, for sets 0, 1 and 2.
            Span<VkDescriptorSetLayout> layouts = stackalloc VkDescriptorSetLayout[ExternalSets.Length + 1];

            layouts[0] = DescriptorLayout;
            for (int i = 0; i < ExternalSets.Length; i++)
            {
                layouts[i + 1] = ExternalSets[i];
            }

            PipelineLayout = Device.CreatePipelineLayout(layouts, pushConstants);
        }
        else
        {
            PipelineLayout = Device.CreatePipelineLayout([DescriptorLayout], pushConstants);
        }
    }

    public void CreateDescriptorSet(DescriptorPoolEx pool)
    {
        if (DescriptorLayout?.IsNull() ?? true) CreateDescriptorLayout();
        // The old set is returned to the pool only if the pool allows freeing single sets.
        // Otherwise the handle is simply overwritten and the set stays allocated in the pool.
        FreeDescriptorSet(pool);
        DescriptorSet = DescriptorSetCreator.CreateDescriptorSet(Device, pool, DescriptorLayout);
    }

    public void FreeDescriptorSet(DescriptorPoolEx pool)
    {
        if (DescriptorSet.IsNotNull() && pool.Flags.HasFlag(VkDescriptorPoolCreateFlags.FreeDescriptorSet))
        {
            Device.FreeDescriptorSets(pool, [DescriptorSet]);
        }
    }

    /// <summary>
    /// Rebuilds in dependency order: the descriptor layout, then the pipeline layout that
    /// references it, then a set allocated from that layout.
    /// </summary>
    public void CreateLayoutsAndSets(DescriptorPoolEx pool)
    {
        CreateDescriptorLayout();
        CreateLayout();
        CreateDescriptorSet(pool);
    }

    public void RecreateDescriptorSet(DescriptorPoolEx pool)
    {
        CreateDescriptorSet(pool);
    }

    public void RecreatePipeline(IRenderPassInfo renderPass, DescriptorPoolEx? pool = null)
    {
        // The pipeline layout is created only when missing, so changes to PushConstants or
        // ExternalSets need an explicit CreateLayout first.
        if (pool is not null) CreateDescriptorSet(pool);
        if (!PipelineLayout.IsNotNull()) CreateLayout();

        if (Pipeline.IsNotNull()) Device.DestroyPipeline(Pipeline);

        Pipeline = CreatePipeline(renderPass);
    }
    public void RecreatePipeline(IRenderContext renderContext)
    {
        // The null pool selects the overload above, so the context is used as the render pass info
        // and no descriptor set is made.
        RecreatePipeline(renderContext, null);
    }
    public void RecreatePipelineAndSets(IRenderContext renderContext, DescriptorPoolEx pool)
    {
        CreateDescriptorSet(pool);
        RecreatePipeline(renderContext);
    }


    public abstract void BindToCommandBuffer(CommandBuffer commandBuffer, ByteSize? descriptorOffset = null);

    /// <summary>
    /// Destroys the pipeline, then its layout, then the descriptor set layout. The descriptor set
    /// is not freed here and stays with its pool, and the base class releases the shader modules
    /// and constants.
    /// </summary>
    public override void Dispose()
    {
        Device.DestroyPipeline(Pipeline);
        Device.DestroyPipelineLayout(PipelineLayout);

        if (DescriptorLayout is not null) Device.DestroyDescriptorSetLayout(DescriptorLayout);
        base.Dispose();
    }
}
public static class SimpleVulkanUtils
{

    /// <summary>
    /// Extension form of BindToCommandBuffer, so any pipeline binds with cmd.Bind(pipeline).
    /// </summary>
    public static void Bind(this CommandBuffer cmd, SimplePipeline bindable, ByteSize? descriptorOffset = null)
    {
        bindable.BindToCommandBuffer(cmd, descriptorOffset);
    }
}

/// <summary>
/// Keeps fixed-function state in PtrOwner storage so the create info can point at it. The defaults
/// are a triangle list, fill mode, counterclockwise front faces, back-face culling, and the
/// BlendNone and DepthTestWrite presets.
/// </summary>
public class SimplePipelineCreator
{
    public readonly Ellatix.Memory.PtrOwner<VkPipelineInputAssemblyStateCreateInfo> InputAssemblyState = new(Presets.InputAssembly.TriangleList.Value);
    // if you want to use these functions just modify the creator yourself lol
    public VkPolygonMode PolygonMode { get => RasterizationState.Value.PolygonMode; }
    public VkCullModeFlags CullMode { get => RasterizationState.Value.CullMode; }
    public VkFrontFace FrontFace { get => RasterizationState.Value.FrontFace; }
    public VkPrimitiveTopology Topology { get => InputAssemblyState.Value.Topology; }

    public readonly Ellatix.Memory.PtrOwner<VkPipelineRasterizationStateCreateInfo> RasterizationState = new(new()
    {
        PolygonMode = VkPolygonMode.Fill,
        FrontFace = VkFrontFace.CounterClockwise,
        CullMode = VkCullModeFlags.Back,
        LineWidth = 1f
    });
    public readonly Ellatix.Memory.PtrOwner<VkPipelineColorBlendStateCreateInfo> ColorBlendState = new(BlendState.BlendNone.Value);
    public readonly Ellatix.Memory.PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthStencilState = new(DepthStencil.DepthTestWrite.Value);

    public VertexInput? VertexInput;
    public VertexInput CreateVertexInput(int bindingCapacity, int attributeCapacity)
    {
        // Each call replaces the stored vertex input, and the caller fills the returned object
        // with bindings and attributes.
        VertexInput = new VertexInput(bindingCapacity, attributeCapacity);
        return VertexInput;
    }
    public bool AlphaToCoverageEnable;
    public VkPipelineCache PipelineCache = new();
    public VkDynamicState[]? DynamicStates;
    public unsafe VkPipeline CreatePipeline(Device device, VkPipelineLayout layout, NativeList<VkPipelineShaderStageCreateInfo> shaderStages, IRenderPassInfo renderPassInfo)
    {
        // Vertex input has no default, so it must be set before a pipeline can be built.
        if (VertexInput is null) throw new Exception("Vertex input not set");
        VkGraphicsPipelineCreateInfo pipelineCreateInfo = new();
        // The render pass info fills its part first. The fields assigned after this call replace
        // whatever it set for them.
        renderPassInfo.SetupGraphicsPipeline(ref pipelineCreateInfo);
        pipelineCreateInfo.VertexInputState = VertexInput;
        pipelineCreateInfo.InputAssemblyState = InputAssemblyState;
        pipelineCreateInfo.RasterizationState = RasterizationState;
        pipelineCreateInfo.ColorBlendState = ColorBlendState;
        pipelineCreateInfo.DepthStencilState = DepthStencilState;
        pipelineCreateInfo.Stages = shaderStages.Ptr;
        pipelineCreateInfo.StageCount = (int)shaderStages.Count;

        pipelineCreateInfo.Layout = layout;

        // Copies the render pass's multisample state into a local so alpha-to-coverage can be
        // changed without writing through the shared pointer. The render pass info must therefore
        // set MultisampleState. The local stays valid because the pipeline is created before the
        // method returns.
        var multisampleState = *pipelineCreateInfo.MultisampleState;
        multisampleState.AlphaToCoverageEnable = AlphaToCoverageEnable;
        pipelineCreateInfo.MultisampleState = &multisampleState;

        // fixed pins the array so its pointer stays valid through CreateGraphicsPipeline. A null
        // array gives a null pointer.
        fixed (VkDynamicState* dynamicStates = DynamicStates)
        {
            // Dynamic state may come from the render pass or from this creator, but not from both.
            if (pipelineCreateInfo.DynamicState != null && DynamicStates != null) throw new Exception("Dynamic states conflict between pipeline creator and render pass context");
            VkPipelineDynamicStateCreateInfo dynState = default;
            if (DynamicStates != null)
            {
                dynState = new()
                {
                    Flags = default,
                    DynamicStates = dynamicStates,
                    DynamicStateCount = DynamicStates?.Length ?? 0,
                };
                pipelineCreateInfo.DynamicState = &dynState;
            }
            return device.CreateGraphicsPipeline(PipelineCache, pipelineCreateInfo);
        }
    }
}


/// <summary>
/// Holds one create info per shader stage, with room for two to start. It also keeps the options
/// and ownership flag used when loading modules.
/// </summary>
public class SimpleShaderStages : IDisposable
{
    public readonly NativeList<VkPipelineShaderStageCreateInfo> ShaderStages;

    protected SimpleSpecConstants? SpecConstSetup;

    public Device Device;

    public CompileOptions? CompileOptions;
    public bool ExternalShaders;

    public string? DebugName;

    public SimpleShaderStages(Device inDevice)
    {
        ShaderStages = new NativeList<VkPipelineShaderStageCreateInfo>((ElementCount)2);
        Device = inDevice;
        CompileOptions = null;
    }

    [Conditional("DEBUG")]
    public void SetDebugName(string name)
    {
        DebugName = name;
    }

    /// <summary>
    /// A stage with the same flag is replaced in place, and its old module is destroyed unless
    /// ExternalShaders is set. A new flag is appended, which sets its index for specialization
    /// constants. The entry point is always "main".
    /// </summary>
    public unsafe void SetShader(Device device, VkShaderModule shaderModule, VkShaderStageFlags flag)
    {
        for (int i = 0; i < (int)ShaderStages.Count; i++)
        {
            if (ShaderStages[i].Stage == flag)
            {
                if (!ExternalShaders)
                    device.DestroyShaderModule(ShaderStages[i].Module);
                ShaderStages[i] = new VkPipelineShaderStageCreateInfo
                {
                    Stage = flag,
                    Module = shaderModule,
                    Name = "main"u8.AsPointer(),
                };
                return;
            }
        }
        ShaderStages.Add(new VkPipelineShaderStageCreateInfo
        {
            Stage = flag,
            Module = shaderModule,
            Name = "main"u8.AsPointer(),
        });
    }

    public void SetShaderFromFile(Device device, string path, VkShaderStageFlags flag = 0)
    {
        // The stage comes from the file itself. A flag of 0 accepts any stage, and any other flag
        // must match it exactly.
        var shaderModule = ShaderModuleUtils.FromFile(device, path, out var actualFlag, CompileOptions);

        if (flag != 0 && (actualFlag != flag))
        {
            throw new Exception("Shader stage mismatch");
        }
        SetShader(device, shaderModule, actualFlag);
    }

    public void SetSpecializationConstant<T>(int index, int constantId, in T data) where T : unmanaged
    {
        // Created lazily. index is the stage's position in ShaderStages, not a stage flag.
        SpecConstSetup ??= new();
        SpecConstSetup.AddSpecConstant(index, constantId, new ReadOnlySpan<T>(in data).AsBytes());
    }


    /// <summary>
    /// Stage pointers are cleared before the constant storage is disposed, so no stage keeps a
    /// pointer to freed memory.
    /// </summary>
    public unsafe void ClearSpecializationConstants()
    {
        var stages = ShaderStages.AsSpan();
        for (int index = 0; index < stages.Length; index++)
        {
            stages[index].SpecializationInfo = default;
        }
        SpecConstSetup?.Dispose();
        SpecConstSetup = null;
    }
    /// <summary>
    /// Only stages whose flag equals the given one exactly get the constant. With no such stage,
    /// nothing is added.
    /// </summary>
    public void SetSpecializationConstant<T>(VkShaderStageFlags flag, int constantId, in T data) where T : unmanaged
    {
        for (int i = 0; i < (int)ShaderStages.Count; i++)
        {
            if (ShaderStages[i].Stage == flag)
            {
                SetSpecializationConstant(i, constantId, in data);
            }
        }
    }

    public virtual void Dispose()
    {
        SpecConstSetup?.Dispose();
        // With ExternalShaders set, the modules belong to the caller and are left alive.
        if (ExternalShaders) return;
        foreach (var module in ShaderStages)
        {
            Device.DestroyShaderModule(module.Module);
        }
    }

}

/// <summary>
/// Appends constant values for all stages into one byte buffer. Each stage index has its own map
/// entries holding offsets into that buffer.
/// </summary>
public class SimpleSpecConstants : IDisposable
{
    protected readonly NativeList SpecConstBuffer = new(default(ByteSize));
    protected class SpecConstEntry : IDisposable
    {
        public NativeList<VkSpecializationMapEntry> SpecConsts = new(default(ElementCount));
        /// <summary>
        /// Owned memory gives the specialization info a fixed address that a stage create info can
        /// point to.
        /// </summary>
        public Ellatix.Memory.PtrOwner<VkSpecializationInfo> Info = new(new VkSpecializationInfo { MapEntryCount = 0 });
        public void Dispose()
        {
            SpecConsts.Dispose();
            Info.Dispose();
        }
    }
    protected readonly Dictionary<int, SpecConstEntry> SpecInfo = new();

    public void AddSpecConstant(int shaderIndex, int constantID, ReadOnlySpan<byte> data)
    {
        // The new constant starts at the current end of the buffer. For example, a 4-byte value
        // then an 8-byte value get offsets 0 and 4, leaving a 12-byte buffer.
        ByteSize offset = SpecConstBuffer.Size;
        var size = ByteSize.Of<byte>(data);
        SpecConstBuffer.AddRange(data);
        if (!SpecInfo.TryGetValue(shaderIndex, out var shaderSpecConsts))
        {
            shaderSpecConsts = new SpecConstEntry();
            SpecInfo.Add(shaderIndex, shaderSpecConsts);
        }
        shaderSpecConsts.SpecConsts.Add(new()
        {
            Offset = (ByteSize32)offset,
            Size = (ByteSize64)size,
            ConstantID = constantID
        });
    }

    public unsafe void ApplyConstants(ref VkPipelineShaderStageCreateInfo info, int shaderIndex)
    {
        if (!SpecInfo.TryGetValue(shaderIndex, out var shaderSpecConst)) return;
        var ptr = shaderSpecConst.Info.Ptr;
        // Count and pointers are read from the current lists on each call, so constants added
        // after an earlier apply are picked up on the next pipeline creation.
        ptr.Value.MapEntryCount = (int)shaderSpecConst.SpecConsts.Count;
        ptr.Value.MapEntries = shaderSpecConst.SpecConsts.Ptr;
        // Every stage points at the whole shared buffer, and its own map entries select its bytes
        // within it.
        ptr.Value.DataSize = (ByteSize64)SpecConstBuffer.Size;
        ptr.Value.Data = SpecConstBuffer.Ptr;
        info.SpecializationInfo = ptr;
    }

    public void Dispose()
    {
        SpecConstBuffer.Dispose();
        foreach (var entry in SpecInfo)
        {
            entry.Value.Dispose();
        }
    }
}
