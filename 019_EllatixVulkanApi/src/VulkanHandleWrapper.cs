using System.Runtime.CompilerServices;

namespace Ellatix.VulkanApi;

/// <summary>
/// A handle together with the function table its commands are called through. Wrappers made from
/// one another (a queue or command buffer from its device) share the owner's table.
/// </summary>
public class VulkanHandleWrapper<THandle, TTable> : IVulkanHandle, INullable
    where THandle : struct, IVulkanHandle, INullable
    where TTable : struct
{
    private readonly StrongBox<TTable> _functions;

    protected VulkanHandleWrapper()
    {
        _functions = new StrongBox<TTable>();
    }

    protected VulkanHandleWrapper(THandle handle, StrongBox<TTable> functions)
    {
        Handle = handle;
        _functions = functions;
    }

    public THandle Handle { get; protected set; }

    /// <summary>
    /// The table by reference, so loading fills the one every sharing wrapper reads.
    /// </summary>
    public ref TTable Functions => ref _functions.Value;

    internal StrongBox<TTable> FunctionsBox => _functions;

    public bool IsNull() => Handle.IsNull();

    public VkObjectType VkObjectType => Handle.VkObjectType;

    public nint VkHandle => Handle.VkHandle;

    public static implicit operator THandle(VulkanHandleWrapper<THandle, TTable> wrapper) => wrapper.Handle;
}
