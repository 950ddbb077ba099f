using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ellatix.VulkanApi;

/// <summary>
/// Opens the Vulkan loader and fills function tables through vkGetInstanceProcAddr and
/// vkGetDeviceProcAddr. Every table field is one pointer-sized slot named after its command.
/// </summary>
internal static unsafe class VulkanLoader
{
    private static readonly string[] LibraryNames = OperatingSystem.IsWindows() ? ["vulkan-1.dll"]
        : OperatingSystem.IsMacOS() ? ["libvulkan.1.dylib", "libvulkan.dylib"]
        : ["libvulkan.so.1", "libvulkan.so"];

    private static nint _library;

    private static nint Library
    {
        get
        {
            if (_library != 0)
            {
                return _library;
            }

            foreach (var name in LibraryNames)
            {
                if (NativeLibrary.TryLoad(name, out _library))
                {
                    return _library;
                }
            }

            throw new DllNotFoundException($"The Vulkan loader was not found (tried {string.Join(", ", LibraryNames)}).");
        }
    }

    public static readonly delegate* unmanaged<VkInstance, byte*, nint> GetInstanceProcAddr =
        (delegate* unmanaged<VkInstance, byte*, nint>)NativeLibrary.GetExport(Library, "vkGetInstanceProcAddr");

    public static nint GetInstanceProc(VkInstance instance, string name)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(name + "\0");
        fixed (byte* pName = bytes)
        {
            return GetInstanceProcAddr(instance, pName);
        }
    }

    public static nint GetDeviceProc(VkDevice device, delegate* unmanaged<VkDevice, byte*, nint> getDeviceProcAddr, string name)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(name + "\0");
        fixed (byte* pName = bytes)
        {
            return getDeviceProcAddr(device, pName);
        }
    }

    /// <summary>
    /// Writes each field of the table, in declaration order, with the address the lookup gives
    /// for the field's name; commands the driver lacks stay zero.
    /// </summary>
    public static void Load<TTable>(ref TTable table, Func<string, nint> lookup) where TTable : struct
    {
        var fields = typeof(TTable).GetFields(BindingFlags.Public | BindingFlags.Instance);
        Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
        ref var slots = ref Unsafe.As<TTable, nint>(ref table);
        for (var i = 0; i < fields.Length; i++)
        {
            Unsafe.Add(ref slots, i) = lookup(fields[i].Name);
        }
    }
}
