/*
 * Bit-flag tests on ints: IsSet needs every bit of flag to be present, and IsCleared needs none of
 * them. With flag 0, both return true.
 */
using System.Runtime.CompilerServices;

namespace DORDEREN;

public static class EnumEx
{
	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool IsSet(int value, int flag) => (value & flag) == flag;

	[MethodImpl(MethodImplOptions.AggressiveInlining)] public static bool IsCleared(int value, int flag) => (value & flag) == 0;
}
