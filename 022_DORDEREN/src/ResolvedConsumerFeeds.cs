/*
 * Holds resolved string ids for one consumer, its sub-part, container–mix pairs and connectors.
 */
namespace DORDEREN;

public sealed class ResolvedConsumerFeeds
{
    public required string ConsumerId;
    public required string SubPartId;
    public required (string Container, string Mix)[] Containers;
    public required string[] ConnectorIds;
}
