/*
 * Hands out aligned slices of one host-visible, host-coherent buffer that stays mapped for its
 * whole lifetime, by bumping an offset. Allocate returns a CPU pointer into the mapping together
 * with the byte offset for GPU use. Reset rewinds to zero, and ResetForSwapchain rewinds to the
 * start of one image's share. The extension methods build typed allocations and writes on top of
 * Allocate.
 */
using System;
using Ellatix;
using Ellatix.Memory;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.Pointers.Extensions;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using Ellatix.VulkanApi.Vma;
using RenderCore.Pipelines;

namespace RenderCore.Systems;

/// <summary>
/// A helper class for managing transient memory allocations. To be used per frame / command buffer.
/// <br/> Higher defined classes should reserve larger blocks of memory and then split them out among frame.
/// </summary>
public class TransientVkBuffer : IDisposable, ITransientBuffer, IFixedAllocator
{
    /// <inheritdoc/>
    public ByteSize Alignment { get; private set; }

    public BufferEx AllocatedBuffer;

    public MappedMemory MappedMemory;
    /// <summary>
    /// The next free byte: only Allocate moves it forward, and only the reset methods move it back.
    /// </summary>
    public ByteSize CurrentOffset = ByteSize.Zero;

    public VkBuffer Buffer => AllocatedBuffer.VkBuffer;
    public ByteSize TotalSize => AllocatedBuffer.BufferSize;

    public TransientVkBuffer(IVulkanContext vk, ByteSize size, ByteSize alignment, IBufferAllocator customAllocator, VkBufferUsageFlags usage = VkBufferUsageFlags.UniformBuffer)
    {
        AllocatedBuffer = customAllocator.CreateBuffer(new()
        {
            BufferSize = size,
            BufferUsage = usage,
            AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            Name = "TransientBuffer"
        });
        MappedMemory = AllocatedBuffer.Map();
        Alignment = alignment;
    }

    /// <inheritdoc/>
    public Ptr Allocate(ByteSize size, out ByteSize offset)
    {
        // Each allocation is padded up to Alignment, so the next one also starts aligned. With
        // alignment 256, a 100-byte request gets offset 0 and moves the offset to 256.
        ByteSize alignedSize = size.AlignTo(Alignment);
        offset = CurrentOffset;
        CurrentOffset += alignedSize;
        if (CurrentOffset > AllocatedBuffer.BufferSize)
        {
            throw new Exception("Transient UBO buffer overflow");
        }
        return MappedMemory.MapPtr.Offset(offset);
    }

    /// <summary>
    /// Reset an entire transient buffer, for use when there's no concurrency from this buffer.
    /// </summary>
    public void Reset()
    {
        CurrentOffset = ByteSize.Zero;
    }

    public void ResetForSwapchain(int currentImage, int imageCount)
    {
        // Rounds each image's share down to a multiple of Alignment. With a share of 333 bytes and
        // alignment 256, AlignTo gives 512, which is larger, so 256 is used and image 2 starts at
        // 512. A share smaller than one alignment step drops to zero, which puts every image at
        // offset 0.
        var sizePerSwapchain = (TotalSize / imageCount).AlignTo(Alignment);
        if (sizePerSwapchain > TotalSize / imageCount)
            sizePerSwapchain -= Alignment;
        CurrentOffset = sizePerSwapchain * currentImage;
    }

    public void Dispose()
    {
        MappedMemory.Dispose();
        AllocatedBuffer.Dispose();
    }
}

public static class TransientBufferEx
{
    public static ByteSize GetAlignedSize(this IFixedAllocator buffer, ByteSize size)
    {
        return size.AlignTo(buffer.Alignment);
    }

    public static ByteSize GetAlignedSize<T>(this IFixedAllocator buffer) where T : unmanaged
    {
        return buffer.GetAlignedSize(ByteSize.Of<T>());
    }

    /// <summary>
    /// Allocate space for an object
    /// </summary>
    public static unsafe T* Allocate<T>(this IFixedAllocator buffer, out ByteSize offset) where T : unmanaged
    {
        return (T*)(void*)buffer.Allocate(ByteSize.Of<T>(), out offset);
    }

    /// <summary>
    /// Allocate a span of physically adjacent memory for <paramref name="count"/> objects
    /// </summary>
    public static unsafe Span<T> AllocateSpan<T>(this IFixedAllocator buffer, ElementCount count, out ByteSize offset) where T : unmanaged
    {
        // The count-based size covers the whole run, so the elements are contiguous and only the
        // run as a whole is padded.
        return new Span<T>((void*)buffer.Allocate(ByteSize.Of<T>(count), out offset), (int)count);
    }

    public static unsafe void Write<T>(this IFixedAllocator buffer, in T data, out ByteSize offset) where T : unmanaged
    {
        var ptr = buffer.Allocate<T>(out offset);
        *ptr = data;
    }

    public static unsafe void Write<T>(this IFixedAllocator buffer, in ReadOnlySpan<T> data, out ByteSize offset) where T : unmanaged
    {
        var dest = buffer.AllocateSpan<T>((ElementCount)data.Length, out offset);
        Mem.Copy(data.AsPointer(), dest.AsPointer(), ByteSize.Of<T>((ElementCount)data.Length));
    }

    public static VkDescriptorBufferInfo GetDescriptorBufferInfo<T>(this ITransientBuffer buffer) where T : unmanaged
    {
        // The cast requires the buffer to also implement IFixedAllocator. The result describes one
        // aligned slot of T at the start of the buffer.
        var aligned = ((IFixedAllocator)buffer).GetAlignedSize<T>();
        return new VkDescriptorBufferInfo
        {
            Buffer = buffer.Buffer,
            Offset = ByteSize.Zero,
            Range = aligned
        };
    }
}
