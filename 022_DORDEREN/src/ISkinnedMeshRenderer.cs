/*
 * Mesh renderer that also allocates skinning matrices, returning them with their starting offset.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface ISkinnedMeshRenderer<TInstance> : IMeshRenderer<TInstance> where TInstance : unmanaged
{
    Span<float4x4> AllocateSkinningMatrices(int count, out int offset);
}
