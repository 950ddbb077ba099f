/*
 * Global rocket core state: whether any is firing.
 */
namespace DORDEREN;

public struct RocketCoreGlobalState
{
    public bool IsAnyFiring;
}
