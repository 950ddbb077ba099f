/*
 * A reaction whose gas state comes from a table indexed by temperature and pressure, delegating
 * straight to ThermalReactionTable.
 */
namespace DORDEREN;

public sealed class ThermalReaction : Reaction, IReactantMix
{
    public required ThermalReactionTable Lut;
    public required ReactantMix ReactantMix { get; init; }

    public void Lookup(float temperature, float pressure, out GasProperties properties, out GasConditions conditions) =>
        Lut.Lookup(temperature, pressure, out properties, out conditions);
}
