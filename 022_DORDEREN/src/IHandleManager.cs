/*
 * Frees handles of type T; contravariant, so a manager of a base handle type can stand in for a
 * derived one.
 */
namespace DORDEREN;

public interface IHandleManager<in T>
{
    void Free(T handle);
}
