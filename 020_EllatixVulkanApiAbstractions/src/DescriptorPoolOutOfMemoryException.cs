/*
 * Exception for a descriptor pool that lacks room for a request, with messages built to read
 * correctly for singular, plural and zero counts.
 */
using System.Text;

namespace Ellatix.VulkanApi.Abstractions;

public class DescriptorPoolOutOfMemoryException : OutOfMemoryException
{
    public DescriptorPoolEx Pool;

    public DescriptorPoolOutOfMemoryException(DescriptorPoolEx pool, string message) : base(message)
    {
        Pool = pool;
    }

    public static DescriptorPoolOutOfMemoryException OutOfSets(DescriptorPoolEx pool, int required)
    {
        // Read at throw time, before any deduction, so it shows what the pool had. Example:
        // required 3 and remaining 1 gives "Tried to allocate 3 new sets, but there is only 1 set
        // remaining".
        var remaining = pool.RemainingSets;
        return new DescriptorPoolOutOfMemoryException(pool, new StringBuilder()
            .Append("Tried to allocate ")
            .Append(required == 1 ? "a new set" : $"{required} new sets")
            .Append(", but there ")
            .Append(remaining switch
            {
                0 => "are no sets remaining",
                1 => "is only 1 set remaining",
                _ => $"are only {remaining} sets remaining",
            })
            .ToString()
        );
    }

    public static DescriptorPoolOutOfMemoryException OutOfDescriptors(DescriptorPoolEx pool, VkDescriptorType type, int required)
    {
        // Taken from the pool's committed counts, not the working copy being checked, so when
        // earlier layouts in the same call used some of this type the shown number can exceed what
        // was actually left.
        var remaining = pool.PoolSizes.FirstOrDefault(p => p.Type == type).RemainingCount;
        return new DescriptorPoolOutOfMemoryException(pool, new StringBuilder()
            .Append("Tried to allocate ")
            .Append(required == 1 ? "a new descriptor" : $"{required} new descriptors")
            .Append(" of type '").Append(type).Append("', but there ")
            .Append(remaining switch
            {
                0 => "are no descriptors of this type remaining",
                1 => "is only 1 descriptor of this type remaining",
                _ => $"are only {remaining} descriptors of this type remaining",
            })
            .ToString()
        );
    }
}
