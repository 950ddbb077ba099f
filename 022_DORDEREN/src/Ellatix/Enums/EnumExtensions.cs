using System.Runtime.CompilerServices;

namespace Ellatix.Enums;

/// <summary>
/// Flag tests and updates for any enum, done on its underlying bits.
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// True only when every bit of flag is present, so a flag of 0 is always reported as set.
    /// </summary>
    public static bool IsSet<T>(this T value, T flag) where T : unmanaged, Enum => (Bits(value) & Bits(flag)) == Bits(flag);

    /// <summary>
    /// Sets the bits of flag when on is true and clears them otherwise.
    /// </summary>
    public static void Set<T>(ref this T value, T flag, bool on) where T : unmanaged, Enum
    {
        var bits = on ? Bits(value) | Bits(flag) : Bits(value) & ~Bits(flag);
        value = Unsafe.SizeOf<T>() switch
        {
            1 => Unsafe.BitCast<byte, T>((byte)bits),
            2 => Unsafe.BitCast<ushort, T>((ushort)bits),
            4 => Unsafe.BitCast<uint, T>((uint)bits),
            _ => Unsafe.BitCast<ulong, T>(bits),
        };
    }

    private static ulong Bits<T>(T value) where T : unmanaged, Enum => Unsafe.SizeOf<T>() switch
    {
        1 => Unsafe.BitCast<T, byte>(value),
        2 => Unsafe.BitCast<T, ushort>(value),
        4 => Unsafe.BitCast<T, uint>(value),
        _ => Unsafe.BitCast<T, ulong>(value),
    };
}
