/*
 * Holds typeof(T).Name, computed once for each closed type T.
 */
namespace DORDEREN;

public static class TypeInfo<T>
{
    public static readonly string Name = typeof(T).Name;
}
