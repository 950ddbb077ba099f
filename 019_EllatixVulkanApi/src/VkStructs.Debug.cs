/*
 * Declares the structures for Vulkan debug labels, object names, the debug messenger and layer
 * enumeration, laid out field by field like their C counterparts. Strings travel as byte pointers
 * that Vulkan reads as null-terminated UTF-8, so their memory must stay fixed for the whole call.
 */
using Ellatix.Numerics;

namespace Ellatix.VulkanApi;

// Debug labels, object names, the debug messenger and instance layers, in VkStructs.cs's form.

public unsafe struct VkDebugUtilsLabelEXT()
{
    public VkStructureType SType = VkStructureType.DebugUtilsLabelEXT;
    public void* Next;
    public byte* LabelName;
    public float4 Color;
}

public unsafe struct VkDebugUtilsObjectNameInfoEXT()
{
    public VkStructureType SType = VkStructureType.DebugUtilsObjectNameInfoEXT;
    public void* Next;
    public VkObjectType ObjectType;
    public nint ObjectHandle;
    public byte* ObjectName;
}

public unsafe struct VkDebugUtilsMessengerCreateInfoEXT()
{
    public VkStructureType SType = VkStructureType.DebugUtilsMessengerCreateInfoEXT;
    public void* Next;
    public VkDebugUtilsMessengerCreateFlagsEXT Flags;
    public VkDebugUtilsMessageSeverityFlagsEXT MessageSeverity;
    public VkDebugUtilsMessageTypeFlagsEXT MessageType;
    /// <summary>
    /// UserData is handed back unchanged as the callback's last argument; the callback must stay
    /// callable for as long as the messenger exists.
    /// </summary>
    public PfnVkDebugUtilsMessengerCallbackEXT PfnUserCallback;
    public void* UserData;
}

public unsafe struct VkDebugUtilsMessengerCallbackDataEXT()
{
    public VkStructureType SType = VkStructureType.DebugUtilsMessengerCallbackDataEXT;
    public void* Next;
    public VkDebugUtilsMessengerCallbackDataFlagsEXT Flags;
    public byte* MessageIdName;
    public int MessageIdNumber;
    public byte* Message;
    public int QueueLabelCount;
    public VkDebugUtilsLabelEXT* QueueLabels;
    public int CmdBufLabelCount;
    public VkDebugUtilsLabelEXT* CmdBufLabels;
    public int ObjectCount;
    public VkDebugUtilsObjectNameInfoEXT* Objects;
}

public unsafe struct VkLayerProperties
{
    /// <summary>
    /// A null-terminated string inside a fixed 256-byte buffer; the text ends at the first zero
    /// byte, not at the end of the buffer.
    /// </summary>
    public fixed byte LayerName[256];
    public uint SpecVersion;
    public uint ImplementationVersion;
    public fixed byte Description[256];
}
