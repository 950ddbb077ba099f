/*
 * Shared mole state: total fill fraction and a values-updated flag.
 */
namespace DORDEREN;

public struct MoleGlobalState
{
    public float TotalFillFraction;
    public bool ValuesUpdated;
}
