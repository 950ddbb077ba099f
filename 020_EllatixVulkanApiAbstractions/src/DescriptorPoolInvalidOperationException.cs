/*
 * Exception for descriptor pool calls that break the pool's rules rather than run out of room,
 * built through named factory methods and carrying the pool involved.
 */
namespace Ellatix.VulkanApi.Abstractions;

public class DescriptorPoolInvalidOperationException : InvalidOperationException
{
    public DescriptorPoolEx Pool;

    public DescriptorPoolInvalidOperationException(DescriptorPoolEx pool, string message) : base(message)
    {
        Pool = pool;
    }

    /// <summary>
    /// Thrown by FreeDescriptorSets before any counts change.
    /// </summary>
    public static DescriptorPoolInvalidOperationException BadFreeOperation(DescriptorPoolEx pool)
    {
        return new DescriptorPoolInvalidOperationException(pool, "Tried to free sets from a pool that was not created with the 'FreeDescriptorSet' flag");
    }

    public static DescriptorPoolInvalidOperationException FreeInvalidDescriptorSet(DescriptorPoolEx pool, VkDescriptorSet descriptorSet)
    {
        return new DescriptorPoolInvalidOperationException(pool,
            $"Tried to free a descriptor set that was not allocated from this pool");
    }

    /// <summary>
    /// Thrown when a layout needs a descriptor type the pool has no size entry for.
    /// </summary>
    public static DescriptorPoolInvalidOperationException DescriptorTypeNotFound(DescriptorPoolEx pool, VkDescriptorType type)
    {
        return new DescriptorPoolInvalidOperationException(pool,
            $"Tried to allocate descriptor of type '{type}' that was never allocated for this pool");
    }
}
