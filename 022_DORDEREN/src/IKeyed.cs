/*
 * Item with a string id, its KeyHash, and a settable lookup index.
 */
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public interface IKeyed
{
    string Id { get; }
    KeyHash Hash { get; }
    int LookupIndex { get; set; }
}
