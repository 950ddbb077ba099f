/*
 * Collects Vulkan memory, buffer and image barriers into spans supplied by the caller and records
 * them all with one PipelineBarrier2 call. Each Add writes to the next free slot of its own span
 * and throws ArgumentOutOfRangeException once that span is full. SubmitAndFlush records only the
 * filled prefixes and then resets the counts, so the same batch can be filled and submitted again.
 */
using Ellatix;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;

namespace DORDEREN.Rendering;

/// <summary>
/// Accumulates pipeline barrier entries and submits them in a single call.
/// </summary>
public ref struct BarrierBatch
{
    private readonly Span<VkMemoryBarrier2> _memory;
    private readonly Span<VkBufferMemoryBarrier2> _buffers;
    private readonly Span<VkImageMemoryBarrier2> _images;

    private int _memoryCount;
    private int _bufferCount;
    private int _imageCount;

    /// <summary>
    /// Overloads without memory or buffer spans pass empty spans, so adding a barrier of a missing
    /// kind throws on the very first call.
    /// </summary>
    public BarrierBatch(Span<VkImageMemoryBarrier2> inImages) : this([], [], inImages)
    {
    }

    public BarrierBatch(Span<VkBufferMemoryBarrier2> inBuffers, Span<VkImageMemoryBarrier2> inImages) : this([], inBuffers, inImages)
    {
    }

    public BarrierBatch(Span<VkMemoryBarrier2> inMemory, Span<VkBufferMemoryBarrier2> inBuffers, Span<VkImageMemoryBarrier2> inImages)
    {
        _memory = inMemory;
        _buffers = inBuffers;
        _images = inImages;

        _memoryCount = 0;
        _bufferCount = 0;
        _imageCount = 0;
    }

    public readonly int Count => _memoryCount + _bufferCount + _imageCount;

    public void Add(in VkImageMemoryBarrier2 inBarrier)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(_imageCount, _images.Length);
        _images[_imageCount++] = inBarrier;
    }

    public void Add(in VkBufferMemoryBarrier2 inBarrier)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(_bufferCount, _buffers.Length);
        _buffers[_bufferCount++] = inBarrier;
    }

    public void Add(in VkMemoryBarrier2 inBarrier)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(_memoryCount, _memory.Length);
        _memory[_memoryCount++] = inBarrier;
    }

    /// <summary>
    /// An empty batch records nothing. Otherwise the filled prefixes are recorded and all three
    /// counts return to zero.
    /// </summary>
    public void SubmitAndFlush(CommandBuffer inCmdBuffer)
    {
        // do nothing
        if (Count == 0) return;

        CommandBufferEx.PipelineBarrier2(inCmdBuffer, _memory[.._memoryCount], _buffers[.._bufferCount], _images[.._imageCount]);

        _memoryCount = 0;
        _bufferCount = 0;
        _imageCount = 0;
    }

    /// <summary>
    /// Returns false and adds nothing when the image's CreateBarrier yields no barrier.
    /// </summary>
    public bool Add(RenderImage inImage, ImageBarrierInfo inState, int inLayer = 0, bool inForceBarrier = false, bool inSyncState = true)
    {
        if (!inImage.CreateBarrier(inState, out var barrier, inLayer, inForceBarrier, inSyncState)) return false;
        this.Add(in barrier);
        return true;
    }

    public void Add(
        BufferEx inBuffer,
        VkPipelineStageFlags2 inSrcStage,
        VkAccessFlags2 inSrcAccess,
        VkPipelineStageFlags2 inDstStage,
        VkAccessFlags2 inDstAccess,
        ByteSize? inSize = null,
        ByteSize? inOffset = null,
        int inSrcQueueFamilyIndex = -1,
        int inDstQueueFamilyIndex = -1)
    {
        // A null size becomes VK.WHOLE_SIZE and a null offset becomes zero, so the barrier covers
        // the whole buffer. The default queue family index -1 has the same bits as
        // VK_QUEUE_FAMILY_IGNORED, so there is no queue ownership transfer unless both indices are
        // given.
        var barrier = new VkBufferMemoryBarrier2
        {
            Buffer = inBuffer.VkBuffer,
            Size = (ByteSize64)(inSize ?? VK.WHOLE_SIZE),
            Offset = (ByteSize64)(inOffset ?? ByteSize.Zero),
            SrcStageMask = inSrcStage,
            SrcAccessMask = inSrcAccess,
            SrcQueueFamilyIndex = inSrcQueueFamilyIndex,
            DstStageMask = inDstStage,
            DstAccessMask = inDstAccess,
            DstQueueFamilyIndex = inDstQueueFamilyIndex
        };

        Add(in barrier);
    }
}
