/*
 * Wraps a Vulkan descriptor pool and keeps its own count of remaining sets and of remaining
 * descriptors per type, so an allocation that would not fit throws a managed exception before
 * Vulkan is called. Every allocation first goes through TryAllocateFromLayouts, which checks and
 * deducts the counts for all requested layouts at once. It then asks the device for the sets and
 * records each set's layout in MappedDescriptorSets. Freeing looks each set's layout up in that
 * map and runs the same check with a multiplier of -1, which gives the counts back.
 */
using System.Runtime.CompilerServices;
using Ellatix.Pointers.Extensions;

namespace Ellatix.VulkanApi.Abstractions;

public class DescriptorPoolEx : VulkanHandleWrapper<VkDescriptorPool, VkEmptyTable>, IVulkanHandle, INullable, IDisposable
{
    public Device Device { get; }

    public int MaxSets { get; }
    /// <summary>
    /// Starts at MaxSets and changes only when TryAllocateFromLayouts succeeds.
    /// </summary>
    public int RemainingSets { get; private set; }
    public readonly PoolSize[] PoolSizes;

    /// <summary>
    /// Maps each live set to the layout it came from; freeing needs the layout to know which
    /// descriptor counts to return.
    /// </summary>
    public readonly Dictionary<VkDescriptorSet, DescriptorSetLayoutEx> MappedDescriptorSets;

    public VkDescriptorPoolCreateFlags Flags { get; }

    private readonly VkAllocator _allocator;

    internal unsafe DescriptorPoolEx(Device device, CreateInfo createInfo, VkAllocator allocator)
    {
        Device = device;
        MaxSets = createInfo.MaxSets;
        RemainingSets = MaxSets;
        Flags = createInfo.Flags;
        _allocator = allocator;

        // The pool sizes are copied, with remaining equal to initial, so they outlive the caller's
        // span.
        PoolSizes = new PoolSize[createInfo.PoolSizes.Length];
        for (var i = 0; i < createInfo.PoolSizes.Length; i++)
        {
            PoolSizes[i] = new PoolSize(createInfo.PoolSizes[i].Type, createInfo.PoolSizes[i].DescriptorCount,
                createInfo.PoolSizes[i].DescriptorCount);
        }

        Handle = device.CreateDescriptorPool(createInfo.DescriptorPoolCreateInfo, allocator);
        MappedDescriptorSets = new Dictionary<VkDescriptorSet, DescriptorSetLayoutEx>(MaxSets);
    }

    internal unsafe VkDescriptorSet AllocateDescriptorSet(DescriptorSetLayoutEx layout)
    {
        // Span's ref constructor needs a local to point at, so the layout is copied into one to
        // form a one-element span.
        var layoutRef = layout;
        TryAllocateFromLayouts(new Span<DescriptorSetLayoutEx>(ref layoutRef));

        // Despite its name, set holds the layout handle, whose address becomes SetLayouts.
        var set = layout.Handle;
        var allocateInfo = new VkDescriptorSetAllocateInfo
        {
            DescriptorPool = Handle,
            DescriptorSetCount = 1,
            SetLayouts = &set
        };

        VkDescriptorSet outDescriptorSet;
        Device.AllocateDescriptorSets(allocateInfo, new Span<VkDescriptorSet>(&outDescriptorSet, 1));
        // Add throws if Vulkan hands back a handle that is already in the map.
        MappedDescriptorSets.Add(outDescriptorSet, layout);
        return outDescriptorSet;
    }

    /// <summary>
    /// Allocates one set for each layout, in order, after the pool's counts are checked and
    /// deducted for all of them.
    /// </summary>
    internal unsafe void AllocateDescriptorSets(Span<DescriptorSetLayoutEx> layouts, Span<VkDescriptorSet> outDescriptorSets)
    {
        TryAllocateFromLayouts(layouts);

        var setLayouts = stackalloc VkDescriptorSetLayout[layouts.Length];
        for (var i = 0; i < layouts.Length; i++)
        {
            setLayouts[i] = layouts[i].Handle;
        }

        var allocateInfo = new VkDescriptorSetAllocateInfo
        {
            DescriptorPool = Handle,
            DescriptorSetCount = layouts.Length,
            SetLayouts = setLayouts
        };

        Device.AllocateDescriptorSets(allocateInfo, outDescriptorSets);
        for (var i = 0; i < layouts.Length; i++)
        {
            MappedDescriptorSets.Add(outDescriptorSets[i], layouts[i]);
        }
    }

    /// <summary>
    /// Allocates as many sets of the one layout as the span holds.
    /// </summary>
    internal void AllocateDescriptorSets(DescriptorSetLayoutEx layout, Span<VkDescriptorSet> outDescriptorSets)
    {
        // A heap array holding the one layout once per output slot, so the span overload does the
        // checks and the mapping.
        var layouts = new DescriptorSetLayoutEx[outDescriptorSets.Length];
        Array.Fill(layouts, layout);
        AllocateDescriptorSets(layouts, outDescriptorSets);
    }

    /// <summary>
    /// This basically Rusts it so you can be sure that the pool is allocated correctly before allocating.
    /// </summary>
    protected void TryAllocateFromLayouts(Span<DescriptorSetLayoutEx> layouts, int multiplier = 1)
    {
        // With multiplier -1, as FreeDescriptorSets passes, totalSets is negative, so with
        // RemainingSets not negative the check below passes and the subtraction adds sets back:
        // freeing one set gives totalSets -1 and RemainingSets grows by 1.
        var totalSets = layouts.Length * multiplier;
        if (RemainingSets < totalSets)
        {
            throw DescriptorPoolOutOfMemoryException.OutOfSets(this, totalSets);
        }

        // Work happens on a stack copy, so a throw from any layout leaves PoolSizes and
        // RemainingSets as they were.
        Span<PoolSize> sizes = stackalloc PoolSize[PoolSizes.Length];
        PoolSizes.CopyTo(sizes);

        foreach (var layout in layouts)
        {
            TryAllocateFromLayout(sizes, layout, multiplier);
        }

        // Only when we can guarantee that the pool has enough sets and 
        // all the sizes are available, we can allocate the sets and deduct the sizes.
        sizes.CopyTo(PoolSizes);
        RemainingSets -= totalSets;
    }

    private void TryAllocateFromLayout(Span<PoolSize> poolSizes, DescriptorSetLayoutEx layout, int multiplier)
    {
        foreach (var (type, count) in layout.Descriptors)
        {
            TryAllocateDescriptors(poolSizes, type, count * multiplier);
        }
    }

    /// <summary>
    /// Only the first PoolSize of a matching type is used. Example: 4 storage buffers remaining and
    /// 3 required leaves 1; 5 required throws; a negative required from a free adds the count back.
    /// </summary>
    private void TryAllocateDescriptors(Span<PoolSize> poolSizes, VkDescriptorType type, int required)
    {
        for (var i = 0; i < poolSizes.Length; i++)
        {
            if (poolSizes[i].Type != type)
            {
                continue;
            }

            if (poolSizes[i].RemainingCount < required)
            {
                throw DescriptorPoolOutOfMemoryException.OutOfDescriptors(this, type, required);
            }

            poolSizes[i].RemainingCount -= required;
            return;
        }

        // Reached when the pool was created without any size entry of this type.
        throw DescriptorPoolInvalidOperationException.DescriptorTypeNotFound(this, type);
    }

    internal void FreeDescriptorSets(Span<VkDescriptorSet> descriptorSets)
    {
        // Vulkan only allows freeing single sets from pools created with this flag, so the check
        // runs before any count changes.
        if ((Flags & VkDescriptorPoolCreateFlags.FreeDescriptorSet) == 0)
        {
            throw DescriptorPoolInvalidOperationException.BadFreeOperation(this);
        }

        foreach (var set in descriptorSets)
        {
            // A set listed twice throws on its second occurrence, since the first pass removed it
            // from the map.
            if (!MappedDescriptorSets.TryGetValue(set, out var layout))
            {
                throw DescriptorPoolInvalidOperationException.FreeInvalidDescriptorSet(this, set);
            }

            TryAllocateFromLayouts(new Span<DescriptorSetLayoutEx>(ref layout), -1);
            MappedDescriptorSets.Remove(set);
        }

        // The Vulkan free happens once, after every set has been found and its counts returned.
        Device.FreeDescriptorSetsInternal(Handle, descriptorSets);
    }


    public record struct PoolSize(VkDescriptorType Type, int InitialCount, int RemainingCount);

    /// <summary>
    /// Destroying the pool frees all its sets on the Vulkan side, so the map is simply cleared.
    /// </summary>
    public void Dispose()
    {
        MappedDescriptorSets.Clear();
        Device.DestroyDescriptorPool(Handle, _allocator);
    }

    public VkDescriptorPool Handle { get; init; }

    public bool IsNull() => Handle.IsNull();

    public VkObjectType VkObjectType => Handle.VkObjectType;

    public nint VkHandle => Handle.VkHandle;

    public static implicit operator VkDescriptorPool(DescriptorPoolEx descriptorPool) => descriptorPool.Handle;

    /// <summary>
    /// A ref struct because it holds a Span; the native struct from the getter points into that
    /// span's memory, so it is only valid while that memory stays in place.
    /// </summary>
    public ref struct CreateInfo
    {
        public unsafe void* Next;
        public int MaxSets;
        public VkDescriptorPoolCreateFlags Flags;
        public Span<VkDescriptorPoolSize> PoolSizes;

        public unsafe VkDescriptorPoolCreateInfo DescriptorPoolCreateInfo
        {
            get => new VkDescriptorPoolCreateInfo
            {
                Flags = Flags,
                MaxSets = MaxSets,
                Next = Next,
                PoolSizes = PoolSizes.AsPointer(),
                PoolSizeCount = PoolSizes.Length,
            };
            set
            {
                Next = value.Next;
                Flags = value.Flags;
                MaxSets = value.MaxSets;
                PoolSizes = new Span<VkDescriptorPoolSize>(value.PoolSizes, value.PoolSizeCount);
            }
        }
    }
}
