/*
 * Contracts for per-type module lists and their states: reading modules segment by segment through
 * an interface type, adding to or removing from a ModuleList, merging new and old states, and
 * preparing and updating bulk states.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IModuleTypeList
{
    /// <summary>
    /// hasMoreSegments reports whether segments remain after segmentIdx.
    /// </summary>
    ReadOnlySpan<TInterface> GetSegmentUsing<TInterface>(int segmentIdx, out bool hasMoreSegments)
        where TInterface : class;

    bool IsHot { get; }
    int Count { get; }
    void AddTo(ModuleList other);
    void RemoveFrom(ModuleList other);
    void AddStatesInto(ModuleStateList newStates, ModuleStateList oldStates);
    void Clear();
    void Dispose();
}

public interface IModuleTypeStateList
{
    void RemoveFrom(ModuleList otherModules);
    void Clear();
}

public interface IModuleTypeStateUpdater : IDisposable
{
    void Prepare();
    void UpdateBulkStates();
}
