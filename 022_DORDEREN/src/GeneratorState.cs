/*
 * Generator state: whether it is active, and the power it produced in Watts.
 */
namespace DORDEREN;

public struct GeneratorState
{
    public bool Active;
    public Watts Produced;
}
