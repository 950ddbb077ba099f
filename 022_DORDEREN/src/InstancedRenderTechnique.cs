/*
 * Keeps a CPU array of instances of T per viewport, filled by AddInstance and emptied by
 * ResetInstances, plus one texture descriptor set bound as set 1 after the global set 0. The
 * constructor builds the pool, layout, set and pipeline layout, then asks the subclass for its GPU
 * instance buffer before the frame resources are rebuilt. Subclasses upload the arrays through
 * UpdateInstanceBuffer and record draws in Render. BucketType is a separate width and height pair
 * compared by value.
 */
using RenderCore;

using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

using static Ellatix.VulkanApi.Abstractions.Presets.BlendState;

namespace DORDEREN;

/// <summary>
/// Equality and hashing use both Width and Height, and ToString gives e.g. "Bucket4096x2048".
/// </summary>
public readonly struct BucketType(int width, int height) : IEquatable<BucketType>
{
    public static BucketType _4096_4096 = new BucketType(4096, 4096);
    public static BucketType _4096_2048 = new BucketType(4096, 2048);
    public static BucketType _2048_1024 = new BucketType(2048, 1024);
    public static BucketType _1024_512 = new BucketType(1024, 512);
    public static BucketType _1_1 = new BucketType(1, 1);

    public readonly int Width = width;
    public readonly int Height = height;

    public bool Equals(BucketType other) => Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is BucketType other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Width, Height);

    public static bool operator ==(BucketType left, BucketType right) => left.Equals(right);
    public static bool operator !=(BucketType left, BucketType right) => !left.Equals(right);
    public override string ToString() => $"Bucket{Width}x{Height}";
}

public abstract class InstancedRenderTechnique<T> : RenderTechnique
{
    protected readonly VkDescriptorSet TextureSet;
    protected readonly DescriptorSetLayoutEx TextureSetLayout;
    /// <summary>
    /// Outer index is viewport.Index, and each inner array holds _maxInstances slots. InstanceCount
    /// gives how many leading slots of each are live.
    /// </summary>
    protected readonly T[][] Instances;
    public int[] InstanceCount { get; private set; }
    protected readonly int _maxInstances;
    protected readonly int _frameCount;

    public unsafe InstancedRenderTechnique(string name, Renderer renderer, IRenderPassInfo inRenderPassInfo,
        Span<ShaderReference> inShaderRefs, VkImageView inTextureView, VkSampler inSampler, int inMaxInstances,
        int inFrameCount) : base(name, renderer, inRenderPassInfo, inShaderRefs, default)
    {
        _maxInstances = inMaxInstances;
        _frameCount = inFrameCount;

        // Both arrays are sized by Program.ViewportCount, so every viewport's Index must be below
        // it or the assignment in the loop throws.
        Instances = new T[Program.ViewportCount][];
        InstanceCount = new int[Program.ViewportCount];

        foreach (var viewport in Program.Viewports)
        {
            Instances[viewport.Index] = new T[_maxInstances];
        }

        // The pool has room for exactly one set with one combined image sampler, which TextureSet
        // uses.
        var poolSize = new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1 };
        DescriptorPool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
        {
            MaxSets = 1,
            PoolSizes = new Span<VkDescriptorPoolSize>(ref poolSize)
        });

        var binding = new VkDescriptorSetLayoutBinding()
        {
            Binding = 0,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            DescriptorCount = 1,
            StageFlags = VkShaderStageFlags.Fragment,
        };
        // Binding 0 is a combined image sampler seen only by the fragment stage.
        TextureSetLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
        {
            Bindings = new Span<VkDescriptorSetLayoutBinding>(ref binding)
        });
        TextureSet = renderer.Device.AllocateDescriptorSet(DescriptorPool, TextureSetLayout);
        var imageInfo = new VkDescriptorImageInfo()
        {
            ImageView = inTextureView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
            Sampler = inSampler,
        };
        // ImageInfo points at a stack local. That is valid because UpdateDescriptorSets runs
        // before this method returns.
        var write = new VkWriteDescriptorSet()
        {
            DescriptorType = VkDescriptorType.CombinedImageSampler, DstBinding = 0, DescriptorCount = 1,
            DstSet = TextureSet, ImageInfo = &imageInfo
        };
        renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), default);

        // Set 0 is the global shader bindings and set 1 the texture. No push constant ranges are
        // declared.
        PipelineLayout = renderer.Device.CreatePipelineLayout(
            setLayouts: stackalloc VkDescriptorSetLayout[2]
            {
                GlobalShaderBindings.DescriptorSetLayout, TextureSetLayout,
            },
            pushConstantRanges: default,
            allocator: null
        );

        // CreateInstanceBuffer is an overridable call made from this constructor, so it runs
        // before the derived constructor body. It can rely only on fields assigned above, such as
        // _maxInstances.
        CreateInstanceBuffer();
        RebuildFrameResources();
    }

    public void AddInstance(Viewport viewport, T inInstance)
    {
        // Capacity is fixed at _maxInstances per viewport and never grows. With a maximum of 4,
        // the fifth add before a reset throws.
        if (InstanceCount[viewport.Index] >= _maxInstances)
            throw new Exception("Instance buffer full");

        var instanceIndex = InstanceCount[viewport.Index];
        Instances[viewport.Index][instanceIndex] = inInstance;
        InstanceCount[viewport.Index]++;
    }

    /// <summary>
    /// Only the count is cleared. Old entries stay in the array but fall outside the live range.
    /// </summary>
    public void ResetInstances(Viewport viewport) => InstanceCount[viewport.Index] = 0;

    protected abstract void CreateInstanceBuffer();

    /// <summary>
    /// Default pipeline is a triangle list with back-face culling, counter-clockwise front faces,
    /// reverse-Z depth test with write and colour-alpha blending. Subclasses may override it.
    /// </summary>
    protected override void OnRebuildFrameResources()
    {
        CreatePipeline(
            VkPrimitiveTopology.TriangleList,
            VkCullModeFlags.Back,
            VkFrontFace.CounterClockwise,
            VkPolygonMode.Fill,
            RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            BlendColorAlpha,
            out Pipeline
        );
    }

    public abstract void UpdateInstanceBuffer(Viewport viewport, int inFrameIndex);
    public abstract void Render(CommandBuffer inCommandBuffer, Viewport inViewport, int inFrameIndex);

    /// <summary>
    /// Destroys the texture layout created in the constructor before the base cleanup runs.
    /// </summary>
    public override void Dispose()
    {
        Renderer.Device.DestroyDescriptorSetLayout(TextureSetLayout);
        base.Dispose();
    }
}
