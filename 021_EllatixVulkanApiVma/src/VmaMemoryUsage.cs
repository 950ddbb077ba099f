/*
 * Usage codes 0 to 9 stored as a 32-bit unsigned value; they are sequential, not bit flags, so
 * OR-ing them yields another code, such as 1 | 2 = 3, CpuToGpu.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaMemoryUsage"/>
public enum VmaMemoryUsage : uint
{
    Unknown = 0,
    GpuOnly = 1,
    CpuOnly = 2,
    CpuToGpu = 3,
    GpuToCpu = 4,
    CpuCopy = 5,
    GpuLazilyAllocated = 6,
    Auto = 7,
    AutoPreferDevice = 8,
    AutoPreferHost = 9,
    MaxEnum = 0x7FFFFFFF
}
