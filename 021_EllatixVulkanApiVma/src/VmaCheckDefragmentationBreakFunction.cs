namespace Ellatix.VulkanApi.Vma;

/// <summary>
/// <para>function pointer type</para>
/// <para>Callback function called during vmaBeginDefragmentation to check custom criterion about ending current defragmentation pass.</para>
/// </summary>
/// <remarks>
/// <para>The method signature is equivalent to:</para>
/// <code lang="c">bool32_t (* PFN_vmaCheckDefragmentationBreakFunction)(void* VMA_NULLABLE pUserData)</code>
/// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_check_defragmentation_break_function.html">Online documentation</a></para>
/// </remarks>
public readonly unsafe struct VmaCheckDefragmentationBreakFunction
{
    /// <summary>
    /// <para>function pointer type</para>
    /// <para>Callback function called during vmaBeginDefragmentation to check custom criterion about ending current defragmentation pass.</para>
    /// </summary>
    /// <remarks>
    /// <para>The method signature is equivalent to:</para>
    /// <code lang="c">bool32_t (* PFN_vmaCheckDefragmentationBreakFunction)(void* VMA_NULLABLE pUserData)</code>
    /// <para><a href="https://gpuopen-librariesandsdks.github.io/VulkanMemoryAllocator/html/_vma_check_defragmentation_break_function.html">Online documentation</a></para>
    /// </remarks>
    public readonly delegate* unmanaged[Cdecl]<Ptr, Bool32> Invoke;

    /// <summary>
    /// The callback returns Bool32 rather than bool so the result matches the native 32-bit
    /// bool32_t; a null pointer is stored unchanged.
    /// </summary>
    public VmaCheckDefragmentationBreakFunction(delegate* unmanaged[Cdecl]<Ptr, Bool32> handle)
    {
        Invoke = handle;
    }

    /// <summary>
    /// The native function must take one user-data pointer and return a 32-bit value with Cdecl,
    /// because the cast trusts the signature blindly.
    /// </summary>
    public static explicit operator VmaCheckDefragmentationBreakFunction(PfnVkVoidFunction func)
        => new((delegate* unmanaged[Cdecl]<Ptr, Bool32>) func.Invoke);
}
