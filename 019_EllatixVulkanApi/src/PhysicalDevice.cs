/*
 * Wraps a physical device and answers extension support, memory type choice and queue family
 * choice from what the device reports.
 */
using System.Runtime.InteropServices;

namespace Ellatix.VulkanApi;

/// <summary>
/// A physical device of an instance; its commands go through the instance's function table.
/// </summary>
public sealed unsafe class PhysicalDevice : VulkanHandleWrapper<VkPhysicalDevice, VkInstance.FunctionTable>
{
    private HashSet<string>? _extensions;

    internal PhysicalDevice(Instance instance, VkPhysicalDevice handle) : base(handle, instance.FunctionsBox)
    {
        Instance = instance;
    }

    public Instance Instance { get; }

    public bool SupportsExtension(string name)
    {
        // Builds the name set on the first query only; the default layer argument asks for the
        // implementation's own extensions.
        if (_extensions is null)
        {
            var properties = new VkExtensionProperties[this.EnumerateDeviceExtensionProperties_Count(default)];
            this.EnumerateDeviceExtensionProperties_Write(default, properties);
            _extensions = new HashSet<string>(properties.Length);
            foreach (var property in properties)
            {
                _extensions.Add(Marshal.PtrToStringUTF8((nint)property.extensionName)!);
            }
        }

        return _extensions.Contains(name);
    }

    /// <summary>
    /// The index of a memory type allowed by typeBits that has every required property, choosing
    /// the one with the most preferred properties; -1 when none qualifies.
    /// </summary>
    public int FindMemoryType(uint typeBits, VkMemoryPropertyFlags required, VkMemoryPropertyFlags preferred = VkMemoryPropertyFlags.None)
    {
        var memory = this.GetMemoryProperties();
        var best = -1;
        var bestScore = -1;
        for (var i = 0; i < memory.MemoryTypeCount; i++)
        {
            var flags = memory.MemoryTypes[i].PropertyFlags;
            if ((typeBits & (1u << i)) == 0 || (flags & required) != required)
            {
                continue;
            }

            // Counts how many preferred flags the type has, and the strict comparison keeps the
            // lowest index on ties. With two preferred flags, a type having one scores 1 and a
            // type having both scores 2. With no preferred flags every candidate scores 0, so the
            // first qualifying type wins.
            var score = System.Numerics.BitOperations.PopCount((uint)(flags & preferred));
            if (score > bestScore)
            {
                best = i;
                bestScore = score;
            }
        }

        return best;
    }

    public int GetFirstQueueFamilyWithFlag(VkQueueFlags flag)
    {
        var families = new VkQueueFamilyProperties[this.GetQueueFamilyProperties_Count()];
        this.GetQueueFamilyProperties_Write(families);
        for (var i = 0; i < families.Length; i++)
        {
            // A family matches only when it has every bit of flag, so a combined flag needs all
            // its bits in one family. The lowest matching index wins.
            if ((families[i].QueueFlags & flag) == flag)
            {
                return i;
            }
        }

        return -1;
    }
}
