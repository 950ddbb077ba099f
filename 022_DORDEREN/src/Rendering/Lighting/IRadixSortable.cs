/*
 * Implementers expose a 64-bit unsigned key, RadixKey, for radix sorting.
 */
namespace DORDEREN.Rendering.Lighting;

public interface IRadixSortable
{
    ulong RadixKey { get; }
}
