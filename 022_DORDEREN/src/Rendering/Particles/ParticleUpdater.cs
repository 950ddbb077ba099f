/*
 * Owns the compute pipeline and per-frame GPU resources that update particles stored in a
 * ParticleDataBuffer pool. For each frame in flight, the constructor creates a persistently
 * mapped, host-visible buffer of pool.Capacity uints for active slots, plus a descriptor set whose
 * layout has four storage buffers at bindings 0–3 followed by any caller-supplied bindings. The
 * pipeline is built last, with MaxParticlesPerEmitter passed as specialization constant 0.
 * Subclasses plug in through OnRebuild, PreDispatch, WritePushConstants and PostDispatch, and
 * Rebuild swaps in a freshly built pipeline before calling OnRebuild.
 */
using System.Runtime.CompilerServices;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;

namespace DORDEREN.Rendering.Particles;

public partial class ParticleUpdater<TUpdate, TRender> : IParticleUpdater<TUpdate, TRender>, IDisposable 
    where TUpdate : unmanaged, IParticleUpdateData 
    where TRender : unmanaged, IParticleRenderData
{
    public readonly ParticleDataBuffer<TUpdate, TRender> Pool;
    public readonly string ComputeShaderName;
    
    private readonly BufferEx[] _activeSlotsBuffers;
    private readonly MappedMemory[] _activeSlotsMaps;
    
    private readonly DescriptorPoolEx _descriptorPool;
    private readonly DescriptorSetLayoutEx _descriptorSetLayout;
    protected readonly VkDescriptorSet[] DescriptorSets;
    protected readonly VkPipelineLayout PipelineLayout;
    
    private VkPipeline _pipeline;

    protected readonly List<ParticleEmitter<TUpdate, TRender>> RegisteredEmitters;
    
    protected const int THREAD_GROUP_SIZE = 64;
    
    public ParticleUpdater(
        IGlobalRenderSystem renderSystem,
        ParticleDataBuffer<TUpdate, TRender> pool,
        string pipelineName,
        string computeShader,
        ReadOnlySpan<VkDescriptorSetLayoutBinding> extraBindings = default,
        ReadOnlySpan<VkDescriptorPoolSize> extraPoolSizes = default,
        ReadOnlySpan<VkPushConstantRange> pushConstantRanges = default
    ) {
        Pool = pool;
        ComputeShaderName = computeShader;
        
        // Starts with room for pool.Capacity emitters; the list can still grow past that.
        RegisteredEmitters = new List<ParticleEmitter<TUpdate, TRender>>(pool.Capacity);
        
        var device = renderSystem.DeviceContext.Device;
        var allocator = renderSystem.DeviceContext.Allocator;
        // The frame count comes from the global renderer rather than from renderSystem, and it
        // sizes every per-frame array below.
        var framesInFlight = Program.GetRenderer().MaxFramesInFlight;

        // One buffer per frame in flight
        _activeSlotsBuffers = new BufferEx[framesInFlight];
        _activeSlotsMaps = new MappedMemory[framesInFlight];

        for (var i = 0; i < framesInFlight; ++i) {
            // Holds one uint per pool slot, so a capacity of 1024 gives a 4096-byte buffer.
            _activeSlotsBuffers[i] = allocator.CreateBuffer(new BufferEx.CreateInfo {
                Name = $"{pipelineName}ParticleActiveSlotsBuffer[{i}]",
                BufferSize = ByteSize.Of<uint>(pool.Capacity),
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                AllocPreference = MemoryPreference.PreferGpu,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            // Stays mapped for the updater's lifetime and is unmapped in Dispose before the buffer
            // is freed.
            _activeSlotsMaps[i] = _activeSlotsBuffers[i].Map();
        }
        
        Span<VkDescriptorPoolSize> poolSizes = stackalloc VkDescriptorPoolSize[1 + extraPoolSizes.Length];
        // Each set uses the four fixed storage buffers, so the pool needs four times the number of
        // sets.
        poolSizes[0] = new VkDescriptorPoolSize {
            Type = VkDescriptorType.StorageBuffer,
            DescriptorCount = 4 * framesInFlight
        };
        for (var i = 0; i < extraPoolSizes.Length; ++i) {
            poolSizes[1 + i] = extraPoolSizes[i];
            // Extra sizes are given per set and scaled by the frame count. For example, one image
            // sampler with three frames becomes three.
            poolSizes[1 + i].DescriptorCount *= framesInFlight;
        }
            
        _descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo {
            MaxSets = framesInFlight,
            PoolSizes = poolSizes,
        });
        // Bindings 0–3 are the fixed compute storage buffers. Extra bindings are copied in after
        // them with their own Binding numbers, which subclasses here expect to be 4.
        Span<VkDescriptorSetLayoutBinding> bindings = stackalloc VkDescriptorSetLayoutBinding[4 + extraBindings.Length];
        for (var i = 0; i < 4; ++i) {
            bindings[i] = new VkDescriptorSetLayoutBinding {
                Binding = i,
                DescriptorType = VkDescriptorType.StorageBuffer,
                DescriptorCount = 1,
                StageFlags = VkShaderStageFlags.Compute,
            };
        }
        extraBindings.CopyTo(bindings.Slice(4));
        _descriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo {
            Bindings = bindings,
        });
        
        // Push constant ranges pass through unchanged, so a subclass that writes push constants
        // must supply a covering range here.
        PipelineLayout = device.CreatePipelineLayout([_descriptorSetLayout], pushConstantRanges);
        
        DescriptorSets = new VkDescriptorSet[framesInFlight];
        for (var i = 0; i < framesInFlight; ++i) {
            DescriptorSets[i] = device.AllocateDescriptorSet(_descriptorPool, _descriptorSetLayout);
            WriteDescriptorSet(device, i);
        }
        
        // Built after PipelineLayout exists, because the pipeline info refers to it.
        BuildPipeline(device, computeShader);
    }
    
    public void Rebuild() {
        var device = Program.GetRenderer().Device;
        
        // Rebuild the compute pipeline
        var oldPipeline = _pipeline;
        BuildPipeline(device, ComputeShaderName);
        device.DestroyPipeline(oldPipeline);
        
        // Runs after the pipeline swap so subclasses can rewrite their descriptors.
        OnRebuild(device);
    }
    protected virtual void OnRebuild(Device device) { }

    protected virtual void PreDispatch(CommandBuffer commandBuffer, int frameIndex) { }
    
    protected virtual void WritePushConstants(CommandBuffer commandBuffer) { }
    
    protected virtual void PostDispatch(CommandBuffer commandBuffer, int frameIndex) { }

    public void RegisterEmitter(ParticleEmitter<TUpdate, TRender> emitter) => RegisteredEmitters.Add(emitter);
    /// <summary>
    /// List.Remove drops only the first matching instance.
    /// </summary>
    public void UnregisterEmitter(ParticleEmitter<TUpdate, TRender> emitter) => RegisteredEmitters.Remove(emitter);
    
    /// <summary>
    /// Frees the objects in order: the pipeline before its layout, the layout before the set layout
    /// and pool, and each mapping before its buffer.
    /// </summary>
    public void Dispose() {
        var device = Program.GetRenderer().Device;
        
        device.DestroyPipeline(_pipeline);
        device.DestroyPipelineLayout(PipelineLayout);
        device.DestroyDescriptorSetLayout(_descriptorSetLayout);
        device.DestroyDescriptorPool(_descriptorPool);
        
        for (var i = 0; i < _activeSlotsBuffers.Length; ++i) {
            _activeSlotsMaps[i].Dispose();
            _activeSlotsBuffers[i].Dispose();
        }
    }

    private unsafe void BuildPipeline(Device device, string shaderName) {
        var shaderRef = ModLibrary.Get<ShaderReference>(shaderName);
        
        var maxParticlesPerEmitter = (uint)Pool.MaxParticlesPerEmitter;
        // Specialization constant 0 is a uint at offset 0 holding MaxParticlesPerEmitter, fixed
        // into the shader at pipeline creation.
        VkSpecializationMapEntry specEntry = new() {
            ConstantID = 0,
            Offset = (ByteSize32)ByteSize.Zero,
            Size = ByteSize.Of<uint>()
        };
        // Points at stack locals, which stay valid because CreateComputePipelines is called within
        // this method.
        VkSpecializationInfo specInfo = new() {
            MapEntryCount = 1,
            MapEntries = &specEntry,
            DataSize = ByteSize.Of<uint>(),
            Data = &maxParticlesPerEmitter
        };
        
        VkPipelineShaderStageCreateInfo stage = new() {
            Name = "main"u8.AsPointer(),
            Module = shaderRef.Shader.Value,
            Stage = shaderRef.Stage,
            SpecializationInfo = &specInfo
        };

        VkComputePipelineCreateInfo pipelineInfo = new() {
            Layout = PipelineLayout,
            Stage = stage
        };

        Span<VkPipeline> pipelines = stackalloc VkPipeline[1];
        // Uses no pipeline cache and no custom allocator; any result other than Success throws
        // with the shader name.
        if (device.CreateComputePipelines(default, [pipelineInfo], null, pipelines) != VkResult.Success)
            throw new Exception($"Failed to create particle compute pipeline '{shaderName}'");

        _pipeline = pipelines[0];
    }
}
