/*
 * Pooled object that tries to reset itself, returning a success flag.
 */
namespace DORDEREN;

public interface IPooled
{
    bool TryResetForPool();
}
