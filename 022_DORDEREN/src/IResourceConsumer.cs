/*
 * Resource consumer: role, desired reactant mix, maximum consumption rate, feed tanks and
 * connectors as read-only spans, and plumbing capability.
 */
namespace DORDEREN;

public interface IResourceConsumer
{
    ConsumerRole Role { get; }
    ReactantMix DesiredMix { get; }
    float MaxConsumptionRate { get; }
    ReadOnlySpan<Tank> FeedTanks { get; }
    ReadOnlySpan<Part.Connector> FeedConnectors { get; }
    ConnectorCapability PlumbingCapability { get; }
}
