/*
 * Bit flags, stored as a 32-bit unsigned value, that choose how an allocation is made and can be
 * combined with bitwise OR.
 */
namespace Ellatix.VulkanApi.Vma;

/// <inheritdoc cref="VmaAllocationCreateFlagBits" />
[Flags]
public enum VmaAllocationCreateFlags : uint
{
    None = 0,
    DedicatedMemoryBit = 0x00000001,
    NeverAllocateBit = 0x00000002,
    MappedBit = 0x00000004,
    UserDataCopyStringBit = 0x00000020,
    UpperAddressBit = 0x00000040,
    DontBindBit = 0x00000080,
    WithinBudgetBit = 0x00000100,
    CanAliasBit = 0x00000200,
    HostAccessSequentialWriteBit = 0x00000400,
    HostAccessRandomBit = 0x00000800,
    HostAccessAllowTransferInsteadBit = 0x00001000,
    StrategyMinMemoryBit = 0x00010000,
    StrategyMinTimeBit = 0x00020000,
    StrategyMinOffsetBit = 0x00040000,
    /// <summary>
    /// StrategyBestFitBit shares 0x10000 with StrategyMinMemoryBit, and StrategyFirstFitBit shares
    /// 0x20000 with StrategyMinTimeBit, so each pair is one flag.
    /// </summary>
    StrategyBestFitBit = 0x00010000,
    StrategyFirstFitBit = 0x00020000,
    /// <summary>
    /// 0x10000 | 0x20000 | 0x40000 = 0x70000, so flags &amp; StrategyMask isolates the strategy
    /// bits.
    /// </summary>
    StrategyMask = 0x00070000,
    FlagBitsMaxEnum = 0x7FFFFFFF
}
