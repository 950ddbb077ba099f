/*
 * Power consumer state: active flag and power consumed in Watts.
 */
namespace DORDEREN;

public struct PowerConsumerState
{
    public bool Active;
    public Watts Consumed;
}
