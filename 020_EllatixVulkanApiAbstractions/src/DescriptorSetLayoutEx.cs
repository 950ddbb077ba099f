/*
 * Wraps a Vulkan descriptor set layout and records how many descriptors of each type it declares.
 * DescriptorPoolEx reads these counts to check and deduct its own counts when sets of this layout
 * are allocated or freed.
 */
using System.Runtime.CompilerServices;
using Ellatix.Pointers.Extensions;

namespace Ellatix.VulkanApi.Abstractions;

public class DescriptorSetLayoutEx : VulkanHandleWrapper<VkDescriptorSetLayout, VkEmptyTable>, IVulkanHandle, INullable, IDisposable
{
    public Device Device {get;}
    /// <summary>
    /// Counts are summed over bindings of the same type: two uniform-buffer bindings with counts 1
    /// and 3 give 4.
    /// </summary>
    public Dictionary<VkDescriptorType, int> Descriptors { get; } = new();
    private readonly VkAllocator _allocator;

    /// <summary>
    /// A ref struct since it holds a Span; the getter's native struct points into that span's
    /// memory.
    /// </summary>
    public ref struct CreateInfo
    {
        public unsafe void* Next;
        public VkDescriptorSetLayoutCreateFlags Flags;
        public Span<VkDescriptorSetLayoutBinding> Bindings;

        public unsafe VkDescriptorSetLayoutCreateInfo DescriptorSetLayoutCreateInfo
        {
            get => new()
            {
                Next = Next,
                Flags = Flags,
                BindingCount = Bindings.Length,
                Bindings = Bindings.AsPointer(),
            };
            set
            {
                Next = value.Next;
                Flags = value.Flags;
                Bindings = new Span<VkDescriptorSetLayoutBinding>(value.Bindings, value.BindingCount);
            }
        }
    }

    internal DescriptorSetLayoutEx(Device device, CreateInfo createInfo, VkAllocator allocator)
    {
        Device = device;
        Handle = device.CreateDescriptorSetLayout(createInfo.DescriptorSetLayoutCreateInfo, allocator);
        _allocator = allocator;

        foreach (var binding in createInfo.Bindings)
        {
            if (Descriptors.ContainsKey(binding.DescriptorType))
            {
                Descriptors[binding.DescriptorType] += binding.DescriptorCount;
            }
            else
            {
                Descriptors[binding.DescriptorType] = binding.DescriptorCount;
            }
        }
    }

    /// <summary>
    /// Uses the allocator the layout was created with, as Vulkan expects matching allocation
    /// callbacks for create and destroy.
    /// </summary>
    public void Dispose()
    {
        Device.DestroyDescriptorSetLayout(Handle, _allocator);
    }

    public VkDescriptorSetLayout Handle { get; init; }

    public bool IsNull() => Handle.IsNull();

    public VkObjectType VkObjectType => Handle.VkObjectType;

    public nint VkHandle => Handle.VkHandle;

    public static implicit operator VkDescriptorSetLayout(DescriptorSetLayoutEx descriptorSetLayout) => descriptorSetLayout.Handle;
}
