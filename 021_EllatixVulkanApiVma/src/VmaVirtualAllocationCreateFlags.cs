/*
 * Flags for virtual allocations, where StrategyMask 0x70000 is the OR of the three strategy bits
 * 0x10000, 0x20000 and 0x40000.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaVirtualAllocationCreateFlagBits" />
[Flags]
public enum VmaVirtualAllocationCreateFlags : uint
{
    None = 0,
    UpperAddressBit = 0x40,
    StrategyMinMemoryBit = 0x10000,
    StrategyMinTimeBit = 0x20000,
    StrategyMinOffsetBit = 0x40000,
    StrategyMask = 0x70000,
    FlagBitsMaxEnum = 0x7FFFFFFF
}
