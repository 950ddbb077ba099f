/*
 * Gathers helpers for Vulkan setup: detecting the Khronos validation layer, adding the extension
 * and layer names a platform or debug build needs, and building debug messenger settings. The Add
 * methods only insert names into a caller's HashSet, so repeats merge and the caller creates the
 * instance or device from the result. The debug create-info hands Vulkan a shared bool as user
 * data, which the Default callback reads to decide whether info and verbose messages are logged.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Memory;
using Ellatix.Strings;

namespace Ellatix.VulkanApi.Abstractions;

public static class VulkanHelpers
{
    public static class Validation
    {
        /// <summary>
        /// Computed once by the static constructor, the first time Validation is used.
        /// </summary>
        public static readonly bool IsSupported;

        static Validation()
        {
            IsSupported = CheckSupport();
        }

        private static unsafe bool CheckSupport()
        {
            // Sizes the stack buffer from the layer count, then fills it; the first name match
            // returns true, and an empty layer list gives false.
            Span<VkLayerProperties> layers = stackalloc VkLayerProperties[Vulkan.EnumerateInstanceLayerProperties_Count()];
            Vulkan.EnumerateInstanceLayerProperties_Write(layers);

            foreach (VkLayerProperties layer in layers)
            {
                string name = Utf8.GetString(layer.LayerName);

                if (name == "VK_LAYER_KHRONOS_validation")
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary> Add extensions that may be required depending on the OS. </summary>
    public static void AddPlatformRequiredExtensions(HashSet<string> extensions)
    {
        // On macOS, the portability extensions are required.
        if (OperatingSystem.IsMacOS())
        {
            AddMetalRequiredExtensions(extensions);
        }
    }

    public static void AddMetalRequiredExtensions(HashSet<string> extensions)
    {
        // Adding to a HashSet ignores names already present, so repeated calls add nothing new.
        string[] requiredExt =
        [
            "VK_KHR_portability_enumeration",
            "VK_KHR_get_physical_device_properties2"
        ];

        foreach (string name in requiredExt)
        {
            extensions.Add(name);
        }
    }

    /// <summary>
    /// Debug utils is the instance extension the messenger create-info built below belongs to.
    /// </summary>
    public static void AddDebugExtensions(HashSet<string> extensions)
    {
        string[] requiredExt =
        [
            "VK_EXT_debug_utils",
            "VK_EXT_debug_report",
        ];

        foreach (string name in requiredExt)
        {
            extensions.Add(name);
        }
    }

    public static void AddSurfaceExtensions(HashSet<string> extensions)
    {
        extensions.Add("VK_KHR_surface");
    }

    public static void AddSwapchainExtensions(HashSet<string> extensions)
    {
        extensions.Add("VK_KHR_swapchain");
    }

    /// <summary>
    /// Pair with Validation.IsSupported, since requesting a layer that is not installed makes
    /// instance creation fail.
    /// </summary>
    public static void AddValidationLayers(HashSet<string> layers)
    {
        layers.Add("VK_LAYER_KHRONOS_validation");
    }

    public static VkInstanceCreateFlags GetPlatformRequiredInstanceCreateFlags()
    {
        // Starts from no flags, so on other platforms the result is zero and can be OR-ed into any
        // other creation flags.
        var flags = (VkInstanceCreateFlags)0;

        // On macOS, the instance must be created with 'VK_INSTANCE_CREATE_ENUMERATE_PORTABILITY_BIT_KHR' flag.
        if (OperatingSystem.IsMacOS())
        {
            // The portability extensions from AddPlatformRequiredExtensions and this flag go
            // together when the instance is created on macOS.
            flags |= VkInstanceCreateFlags.EnumeratePortabilityKHR;
        }

        return flags;
    }

    private static readonly string[] MandatoryIfSupportedDeviceExtensions =
    [
        // https://docs.vulkan.org/refpages/latest/refpages/source/VK_KHR_portability_subset.html
        // This extension must be enabled if it is supported by the physical device.
        "VK_KHR_portability_subset",
    ];

    public static string[] GetMandatoryIfSupportedDeviceExtensions() => MandatoryIfSupportedDeviceExtensions;

    /// <summary>
    /// Adds only the entries the physical device reports as supported; a device without
    /// VK_KHR_portability_subset leaves the set unchanged.
    /// </summary>
    public static void AddMandatoryIfSupportedDeviceExtensions(HashSet<string> extensions, PhysicalDevice physicalDevice)
    {
        extensions.UnionWith(MandatoryIfSupportedDeviceExtensions.Where(physicalDevice.SupportsExtension));
    }

    /// <summary>
    /// Starts false; its address is given to Vulkan as messenger user data, so it must stay in
    /// place while a messenger uses it.
    /// </summary>
    private static readonly PtrOwner<bool> DefaultCallbackUserData = new(false);

    /// <summary>
    /// UnmanagedCallersOnly with cdecl lets each callback be passed to Vulkan as a C function
    /// pointer. All return false, which tells Vulkan not to abort the call that raised the message.
    /// Severity is checked from Error down and the first match logs and returns; an empty message
    /// logs nothing. Quiet logs errors and warnings, Default adds info and verbose when the
    /// user-data bool is true, and Verbose logs every level.
    /// </summary>
    public static class DebugUtilsMessengerCallbacks
    {
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe Bool32 Quiet(VkDebugUtilsMessageSeverityFlagsEXT messageSeverity, VkDebugUtilsMessageTypeFlagsEXT messageTypes, VkDebugUtilsMessengerCallbackDataEXT* pCallbackData, void* pUserData)
        {
            var message = Utf8.GetString(pCallbackData->Message);
            if (string.IsNullOrEmpty(message))
            {
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Error))
            {
                Vulkan.Log.Error(message);
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Warning))
            {
                Vulkan.Log.Warning(message);
                return Bool32.False;
            }

            return Bool32.False;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe Bool32 Default(VkDebugUtilsMessageSeverityFlagsEXT messageSeverity, VkDebugUtilsMessageTypeFlagsEXT messageTypes, VkDebugUtilsMessengerCallbackDataEXT* pCallbackData, void* pUserData)
        {
            var message = Utf8.GetString(pCallbackData->Message);
            if (string.IsNullOrEmpty(message))
            {
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Error))
            {
                Vulkan.Log.Error(message);
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Warning))
            {
                Vulkan.Log.Warning(message);
                return Bool32.False;
            }

            // A null pUserData counts as verbose logging off.
            if (pUserData != null && *(bool*)pUserData) // Check if verbose logging is enabled
            {
                if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Info))
                {
                    Vulkan.Log.Info(message);
                    return Bool32.False;
                }

                if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Verbose))
                {
                    Vulkan.Log.Debug(message);
                    return Bool32.False;
                }
            }

            return Bool32.False;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        public static unsafe Bool32 Verbose(VkDebugUtilsMessageSeverityFlagsEXT messageSeverity, VkDebugUtilsMessageTypeFlagsEXT messageTypes, VkDebugUtilsMessengerCallbackDataEXT* pCallbackData, void* pUserData)
        {
            var message = Utf8.GetString(pCallbackData->Message);
            if (string.IsNullOrEmpty(message))
            {
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Error))
            {
                Vulkan.Log.Error(message);
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Warning))
            {
                Vulkan.Log.Warning(message);
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Info))
            {
                Vulkan.Log.Info(message);
                return Bool32.False;
            }

            if (messageSeverity.HasFlag(VkDebugUtilsMessageSeverityFlagsEXT.Verbose))
            {
                Vulkan.Log.Debug(message);
                return Bool32.False;
            }

            return Bool32.False;
        }
    }

    /// <summary> Build a default config for a debug messenger. </summary>
    public static unsafe VkDebugUtilsMessengerCreateInfoEXT BuildDefaultDebugMessengerCreateInfo(PfnVkDebugUtilsMessengerCallbackEXT callback)
    {
        // Every severity and type is subscribed, leaving the filtering to the chosen callback;
        // UserData always points at DefaultCallbackUserData, which Quiet and Verbose ignore.
        return new VkDebugUtilsMessengerCreateInfoEXT
        {
            MessageSeverity = VkDebugUtilsMessageSeverityFlagsEXT.Verbose |
                              VkDebugUtilsMessageSeverityFlagsEXT.Info |
                              VkDebugUtilsMessageSeverityFlagsEXT.Warning |
                              VkDebugUtilsMessageSeverityFlagsEXT.Error,

            MessageType = VkDebugUtilsMessageTypeFlagsEXT.General |
                          VkDebugUtilsMessageTypeFlagsEXT.Validation |
                          VkDebugUtilsMessageTypeFlagsEXT.Performance,

            PfnUserCallback = callback,
            UserData = (bool*)DefaultCallbackUserData,
        };
    }

    /// <summary>
    /// Reads the same bool the Default callback checks, so it tells whether Default logs info and
    /// verbose messages.
    /// </summary>
    public static bool VerboseLoggingEnabled => DefaultCallbackUserData.Value;

    /// <summary>
    /// Values are packed Vulkan API versions: major shifted left 22 bits plus minor shifted left
    /// 12, with patch 0. Example: V1_1 = 4194304 + 4096 = 4198400, and each later minor adds 4096.
    /// </summary>
    public enum Api : int
    {
        V1_0 = 4194304,
        V1_1 = 4198400,
        V1_2 = 4202496,
        V1_3 = 4206592,
        V1_4 = 4210688,
    }
}
