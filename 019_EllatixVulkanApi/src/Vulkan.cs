/*
 * Creates a Vulkan instance and lists instance layers through commands looked up with a null
 * instance handle, since no instance exists yet. CreateInstance turns the managed layer and
 * extension name lists into native UTF-8 string arrays with Utf8Strings and points the create info
 * at them. It frees those arrays in a finally block, whether creation succeeds or throws. Layer
 * enumeration is split into a count call and a write call, so a caller sizes a span from the first
 * and fills it with the second.
 */
using System.Runtime.InteropServices;
using Ellatix.Logging;

namespace Ellatix.VulkanApi;

/// <summary>
/// The global commands: the ones called before an instance exists.
/// </summary>
public static unsafe class Vulkan
{
    public static readonly LogCategory Log = LogCategory.Make(nameof(Vulkan));

    /// <summary>
    /// Expression-bodied, so every use calls GetInstanceProc again and nothing is cached between
    /// calls.
    /// </summary>
    private static delegate* unmanaged<VkInstanceCreateInfo*, VkAllocationCallbacks*, VkInstance*, VkResult> CreateInstanceCommand =>
        (delegate* unmanaged<VkInstanceCreateInfo*, VkAllocationCallbacks*, VkInstance*, VkResult>)VulkanLoader.GetInstanceProc(default, "vkCreateInstance");

    private static delegate* unmanaged<byte*, int*, VkLayerProperties*, VkResult> EnumerateLayersCommand =>
        (delegate* unmanaged<byte*, int*, VkLayerProperties*, VkResult>)VulkanLoader.GetInstanceProc(default, "vkEnumerateInstanceLayerProperties");

    /// <summary>
    /// Creates the instance with the given layers and extensions and loads its function table.
    /// </summary>
    public static Instance CreateInstance(Instance.CreateInfo createInfo, VkAllocator? allocator = null)
    {
        var layers = Utf8Strings.Alloc(createInfo.EnabledLayers);
        var extensions = Utf8Strings.Alloc(createInfo.EnabledExtensions);
        try
        {
            // Copied into a local so its address can go into the create info; that pointer is
            // valid only inside this method, which is as long as vkCreateInstance needs it.
            var appInfo = createInfo.AppInfo;
            var info = new VkInstanceCreateInfo
            {
                Next = createInfo.Next,
                Flags = createInfo.Flags,
                ApplicationInfo = &appInfo,
                EnabledLayerCount = createInfo.EnabledLayers?.Count ?? 0,
                EnabledLayerNames = layers,
                EnabledExtensionCount = createInfo.EnabledExtensions?.Count ?? 0,
                EnabledExtensionNames = extensions
            };
            VkInstance handle;
            var result = CreateInstanceCommand(&info, allocator.AsPointer(), &handle);
            // On failure no Instance is built and the error carries the result code; the finally
            // block still frees both name arrays.
            if (result != VkResult.Success)
            {
                throw new VkResultError(result, "vkCreateInstance");
            }

            return new Instance(handle, allocator, createInfo.EnabledExtensions);
        }
        finally
        {
            // Free must get the same count that Alloc saw, and reading the collection's Count
            // again relies on the lists not changing during the call.
            Utf8Strings.Free(layers, createInfo.EnabledLayers?.Count ?? 0);
            Utf8Strings.Free(extensions, createInfo.EnabledExtensions?.Count ?? 0);
        }
    }

    public static int EnumerateInstanceLayerProperties_Count()
    {
        int count = 0;
        // A null properties pointer makes the command only write the number of available layers
        // into count.
        EnumerateLayersCommand(null, &count, null);
        return count;
    }

    public static VkResult EnumerateInstanceLayerProperties_Write(Span<VkLayerProperties> properties)
    {
        // count goes in as the span's capacity; under Vulkan's rules, if more layers exist than
        // fit, only that many are written and Incomplete is returned.
        int count = properties.Length;
        fixed (VkLayerProperties* pProperties = properties)
        {
            return EnumerateLayersCommand(null, &count, pProperties);
        }
    }
}

/// <summary>
/// Null-terminated UTF-8 copies of name lists, as the create infos take them.
/// </summary>
internal static unsafe class Utf8Strings
{
    public static byte** Alloc(IReadOnlyCollection<string>? names)
    {
        // Null and empty lists both give a null array, which Free then skips.
        if (names is null || names.Count == 0)
        {
            return null;
        }

        var array = (byte**)NativeMemory.Alloc((nuint)names.Count, (nuint)sizeof(byte*));
        var i = 0;
        foreach (var name in names)
        {
            array[i++] = (byte*)Marshal.StringToCoTaskMemUTF8(name);
        }

        return array;
    }

    public static void Free(byte** array, int count)
    {
        if (array == null)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            Marshal.FreeCoTaskMem((nint)array[i]);
        }

        NativeMemory.Free(array);
    }
}
