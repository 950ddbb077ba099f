/*
 * Builds and owns the Vulkan state for drawing one particle type with indexed indirect draws. It
 * sets up a pipeline layout, one descriptor set per frame in flight pointing at that frame's
 * particle render storage buffer, an optional per-frame depth-texture set, and per-frame lists of
 * draw commands. The constructor creates the pools, layouts and sets in order and then calls
 * BuildPipeline. Each frame, ResetFrame empties that frame's command list and AddDrawCommand
 * appends to it, while RegisterMesh forwards to the shared mesh buffer. Rebuild destroys the
 * pipeline, calls BuildPipeline again and rewrites the depth sets, and Dispose releases what the
 * constructor created.
 */
using Ellatix;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using RenderCore;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering.Particles.MeshBuffers;

namespace DORDEREN.Rendering.Particles;

public unsafe partial class ParticleRenderer<TUpdate, TRender>
    : IParticleRenderer where TUpdate : unmanaged, IParticleUpdateData where TRender : unmanaged, IParticleRenderData
{
    private readonly string _vertexShader;
    private readonly string _fragmentShader;

    /// <summary>
    /// Indexed by frame index, each set points at the ParticleRenderBuffers entry of the same index
    /// and fills set slot 1 of the pipeline layout.
    /// </summary>
    private readonly VkDescriptorSet[] _renderBufferDescriptorSets;

    // Shader-supplied descriptor sets appended to the pipeline layout after the particle render buffer set.
    private readonly VkDescriptorSetLayout[] _extraDescriptorSetLayouts;
    /// <summary>
    /// These are copied from the caller's span and are never created or destroyed here, so Dispose
    /// leaves them untouched.
    /// </summary>
    private readonly VkDescriptorSet[] _extraDescriptorSets;

    private readonly DescriptorPoolEx _descriptorPool;
    private readonly DescriptorSetLayoutEx _renderBufferDescriptorSetLayout;
    private readonly VkPipelineLayout _pipelineLayout;

    private VkPipeline _pipeline;
    // If set, the offscreen depth image is bound as the last descriptor set.
    private readonly bool _useDepthTexture;
    /// <summary>
    /// The depth pool, its layout and its sets are created only when _useDepthTexture is true;
    /// otherwise they stay default and Dispose skips them.
    /// </summary>
    private DescriptorPoolEx _depthDescriptorPool;
    private DescriptorSetLayoutEx _depthDescriptorSetLayout;
    private VkDescriptorSet[]? _depthDescriptorSets;

    private readonly VertexInput _vertexInput;
    private readonly ParticleMeshBuffer _meshBuffer;
    private readonly VkPipelineDepthStencilStateCreateInfo _depthStencilState;
    private readonly VkPipelineColorBlendAttachmentState _colorBlendAttachment;
    private readonly VkCullModeFlags _cullMode;

    /// <summary>
    /// Holds one list per frame in flight, and each element is the raw bytes of one
    /// VkDrawIndexedIndirectCommand.
    /// </summary>
    private readonly DeviceVector[] _drawCommandVectors;

    public ParticleRenderer(
        IGlobalRenderSystem renderSystem,
        ParticleDataBuffer<TUpdate, TRender> pool,
        ParticleMeshBuffer meshBuffer,
        string rendererName,
        string vertexShader,
        string fragmentShader,
        ReadOnlySpan<VkDescriptorSetLayout> extraDescriptorSetLayouts = default,
        ReadOnlySpan<VkDescriptorSet> extraDescriptorSets = default,
        VkPipelineDepthStencilStateCreateInfo* depthStencilState = null,
        VkPipelineColorBlendAttachmentState* colorBlendAttachment = null,
        VkCullModeFlags cullMode = VkCullModeFlags.Back,
        bool useDepthTexture = false)
    {
        _vertexShader = vertexShader;
        _fragmentShader = fragmentShader;
        _meshBuffer = meshBuffer;
        _cullMode = cullMode;
        _useDepthTexture = useDepthTexture;

        // Stored as copies so the arguments don't have to outlive this call.
        _extraDescriptorSetLayouts = extraDescriptorSetLayouts.IsEmpty
            ? Array.Empty<VkDescriptorSetLayout>()
            : extraDescriptorSetLayouts.ToArray();
        _extraDescriptorSets = extraDescriptorSets.IsEmpty
            ? Array.Empty<VkDescriptorSet>()
            : extraDescriptorSets.ToArray();

        // When no pointer is given, the depth state defaults to the reverse-Z depth test-and-write
        // preset and blending defaults to none; in both cases the pointed-to struct is copied by
        // value.
        _depthStencilState = depthStencilState != null
            ? *depthStencilState
            : *(VkPipelineDepthStencilStateCreateInfo*)RenderingPresets.ReverseZDepthStencil.DepthTestWrite;
        _colorBlendAttachment = colorBlendAttachment != null
            ? *colorBlendAttachment
            : *(VkPipelineColorBlendAttachmentState*)RenderingPresets.BlendAttachment.BlendNone;

        var device = renderSystem.DeviceContext.Device;
        // This count sizes every per-frame array and pool. With 2 frames in flight, the
        // storage-buffer pool allows 2 sets holding 2 descriptors, which is exactly one
        // single-binding set per frame.
        var maxFramesInFlight = Program.GetRenderer().MaxFramesInFlight;

        _vertexInput = meshBuffer.VertexInput;

        _drawCommandVectors = new DeviceVector[maxFramesInFlight];
        for (var i = 0; i < maxFramesInFlight; i++)
            _drawCommandVectors[i] = new DeviceVector(ByteSize.Of<VkDrawIndexedIndirectCommand>(), 2);

        _descriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = maxFramesInFlight,
            PoolSizes = stackalloc VkDescriptorPoolSize[1]
            {
                new()
                {
                    Type = VkDescriptorType.StorageBuffer,
                    DescriptorCount = maxFramesInFlight
                }
            }
        }, null);

        // Binding 0 is visible only to the vertex stage, so particle render data is read there and
        // not in the fragment shader.
        _renderBufferDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = stackalloc VkDescriptorSetLayoutBinding[1]
            {
                new()
                {
                    Binding = 0, DescriptorType = VkDescriptorType.StorageBuffer, DescriptorCount = 1, 
                    StageFlags = VkShaderStageFlags.Vertex
                }
            }
        }, null);

        if (_useDepthTexture)
        {
            _depthDescriptorPool = device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = maxFramesInFlight,
                PoolSizes = stackalloc VkDescriptorPoolSize[1]
                {
                    new()
                    {
                        Type = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = maxFramesInFlight
                    }
                }
            }, null);

            _depthDescriptorSetLayout = device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = stackalloc VkDescriptorSetLayoutBinding[1]
                {
                    new()
                    {
                        Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler,
                        DescriptorCount = 1, StageFlags = VkShaderStageFlags.Fragment
                    }
                }
            }, null);
        }

        var extraLayoutCount = _extraDescriptorSetLayouts.Length;

        // Set numbering is fixed: 0 holds global uniforms, 1 holds the particle render buffer, 2
        // onward hold the extras, and the depth texture comes last. For example, with one extra
        // layout and depth enabled there are 4 layouts and depth is set 3, so shaders must use the
        // same numbers.
        Span<VkDescriptorSetLayout> layouts = stackalloc VkDescriptorSetLayout[2 + extraLayoutCount + (_useDepthTexture ? 1 : 0)];
        layouts[0] = GlobalShaderBindings.DescriptorSetLayout; //global uniform buffer
        layouts[1] = _renderBufferDescriptorSetLayout;
        // The slice starting at 2 has room for every extra layout plus the depth slot, so the copy
        // always fits and the depth entry is written after it.
        _extraDescriptorSetLayouts.CopyTo(layouts.Slice(2));
        if (_useDepthTexture)
            layouts[2 + extraLayoutCount] = _depthDescriptorSetLayout;

        _pipelineLayout = device.CreatePipelineLayout(layouts, default, null);

        _renderBufferDescriptorSets = new VkDescriptorSet[maxFramesInFlight];

        for (var i = 0; i < maxFramesInFlight; i++)
        {
            // Sets are never freed one by one; destroying _descriptorPool in Dispose releases
            // them.
            _renderBufferDescriptorSets[i] = device.AllocateDescriptorSet(_descriptorPool, _renderBufferDescriptorSetLayout);

            // The descriptor covers the whole buffer, from offset zero through its full size.
            var bufferInfo = new VkDescriptorBufferInfo
            {
                Buffer = pool.ParticleRenderBuffers[i].VkBuffer,
                Offset = ByteSize.Zero,
                Range = pool.ParticleRenderBuffers[i].BufferSize
            };

            var writeDescriptorSet = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.StorageBuffer,
                DstBinding = 0,
                DescriptorCount = 1,
                DstSet = _renderBufferDescriptorSets[i],
                BufferInfo = &bufferInfo,
            };

            device.UpdateDescriptorSets(stackalloc[] { writeDescriptorSet }, default);
        }

        if (_useDepthTexture)
        {
            _depthDescriptorSets = new VkDescriptorSet[maxFramesInFlight];
            for (var i = 0; i < maxFramesInFlight; i++)
            {
                _depthDescriptorSets[i] = device.AllocateDescriptorSet(_depthDescriptorPool, _depthDescriptorSetLayout);
                // BindDepthTexture needs the set at this index to already exist, which is why it
                // is called right after allocation.
                BindDepthTexture(device, i);
            }
        }

        // The pipeline is built last because it depends on _pipelineLayout and the state fields
        // assigned above.
        BuildPipeline();
    }

    public MeshDrawInfo RegisterMesh(ParticleMeshReference meshRef) =>
        _meshBuffer.GetOrRegister(meshRef);

    /// <summary>
    /// The command is wrapped in a one-element span and added as raw bytes. frameIndex must lie in
    /// 0 to maxFramesInFlight minus 1, or the array index throws.
    /// </summary>
    public void AddDrawCommand(int frameIndex, VkDrawIndexedIndirectCommand command) => _drawCommandVectors[frameIndex].Add(stackalloc[] { command }.AsBytes());

    /// <summary>
    /// This clears only the given frame's list, so commands still queued for other frames in flight
    /// are untouched.
    /// </summary>
    public void ResetFrame(int frameIndex) => _drawCommandVectors[frameIndex].Clear();

    public void Rebuild()
    {
        var device = Program.GetRenderer().Device;
        // Destroy old pipeline, rebuild, rebind descriptor sets.
        device.DestroyPipeline(_pipeline);
        BuildPipeline();
        // BindDepthTexture reads Program.OffscreenTarget's depth view at call time, so rewriting
        // every set makes each one refer to whichever view is current.
        if (_useDepthTexture)
        {
            for (var i = 0; i < _depthDescriptorSets!.Length; i++)
                BindDepthTexture(device, i);
        }
    }

    /// <summary>
    /// The pipeline is destroyed before its layout, and destroying each pool also frees the sets
    /// allocated from it.
    /// </summary>
    public void Dispose()
    {
        var device = Program.GetRenderer().Device;
        device.DestroyPipeline(_pipeline);
        device.DestroyPipelineLayout(_pipelineLayout);
        device.DestroyDescriptorSetLayout(_renderBufferDescriptorSetLayout);
        device.DestroyDescriptorPool(_descriptorPool);
        if (_useDepthTexture)
        {
            device.DestroyDescriptorSetLayout(_depthDescriptorSetLayout);
            device.DestroyDescriptorPool(_depthDescriptorPool);
        }
        foreach (var v in _drawCommandVectors)
            v.Dispose();
    }

    /// <summary>
    /// The depth image is sampled through the point-clamped sampler and declared in
    /// DepthReadOnlyOptimal layout, so it must be in that layout whenever this set is used in a
    /// draw.
    /// </summary>
    private void BindDepthTexture(Ellatix.VulkanApi.Device device, int frameIndex)
    {
        var imageInfo = new VkDescriptorImageInfo
        {
            Sampler = Program.PointClampedSampler,
            ImageView = Program.OffscreenTarget.DepthImage.ImageView,
            ImageLayout = VkImageLayout.DepthReadOnlyOptimal
        };
        var write = new VkWriteDescriptorSet
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DstBinding = 0,
            DescriptorCount = 1,
            DstSet = _depthDescriptorSets![frameIndex],
            ImageInfo = &imageInfo
        };

        device.UpdateDescriptorSets(stackalloc[] { write }, default);
    }
}
