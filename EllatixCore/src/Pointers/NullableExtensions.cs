/*
 * Extension form of the negated IsNull check for any INullable.
 */
namespace Ellatix.Pointers;

public static class NullableExtensions
{
    public static bool IsNotNull<T>(this T value) where T : INullable => !value.IsNull();
}
