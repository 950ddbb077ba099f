/*
 * Holds an array of pipeline shader-stage create infos and owns the shader modules they point to.
 * Dispose destroys each module through the device with the stored allocator. The pointer
 * conversion and the + operator expose the array as one contiguous block for pipeline creation.
 */
using Ellatix.Collections;
using Ellatix.Vulkan;

namespace Ellatix.VulkanApi.Abstractions;

public class ShaderStages : IDisposable
{
    public ShaderStages(Device inDevice, Span<VkPipelineShaderStageCreateInfo> inStages, VkAllocator allocator = null)
    {
        _device = inDevice;
        _allocator = allocator;
        _stages = new NativeList<VkPipelineShaderStageCreateInfo>(inStages);
    }

    public int Count => (int)_stages.Count;

    public VkPipelineShaderStageCreateInfo this[int index] => _stages[index];

    public void Dispose()
    {
        if (_stages.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _stages.Count; i++)
        {
            _device.DestroyShaderModule(_stages[i].Module, _allocator);
        }

        // Zeroing Count makes a second Dispose return at the early check, so the same modules are
        // not destroyed twice.
        _stages.Count = 0;
    }

    public static unsafe implicit operator VkPipelineShaderStageCreateInfo*(ShaderStages inValue)
    {
        return inValue._stages.Ptr;
    }

    public static unsafe VkPipelineShaderStageCreateInfo* operator +(ShaderStages inStages, int inValue)
    {
        // With 2 stages, + 1 points at the second entry, while + 2 throws.
        if (inStages.Count <= inValue)
        {
            throw new ArgumentOutOfRangeException(nameof(inValue));
        }
        return (VkPipelineShaderStageCreateInfo*)inStages + inValue;
    }

    public Span<VkPipelineShaderStageCreateInfo> Slice(int start)
    {
        return _stages.Slice(start);
    }

    public Span<VkPipelineShaderStageCreateInfo> Slice(int start, int length)
    {
        return _stages.Slice(start, length);
    }

    private Device _device;
    private VkAllocator _allocator;
    private readonly NativeList<VkPipelineShaderStageCreateInfo> _stages;
}
