/*
 * Bundles the saved part instance tree with its sequence environments and fuel-link records.
 */
using System.Collections.Generic;

namespace DORDEREN;

public readonly struct PartTreeData
{
    public required PartInstance Root { get; init; }
    public required List<SequenceEnvironmentData> SequenceEnvironments { get; init; }
    public required List<FuelLinkData> FuelLinks { get; init; }
}
