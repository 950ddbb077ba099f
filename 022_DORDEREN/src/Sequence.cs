/*
 * Builds and caches the parts of one numbered sequence of a part tree. It orders them by each
 * part's optional sequence order. Parts rebuilds lazily: ResetCache marks the cache stale, and the
 * next read runs RecacheParts. Changing Environment to a different value marks the tree's
 * performance data dirty.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public class Sequence
{
    private PartTree _partTree;
    public int Number;
    public bool Activated;
    private bool _partsCached = false;

    public PerformanceEnvironment Environment
    {
        get => this._environment;
        set
        {
            if (this._environment == value) return;
            this._environment = value;
            this._partTree.PerformanceSequences.SetDirty();
        }
    }

    private PerformanceEnvironment _environment = PerformanceEnvironment.Vacuum;
    private List<Part> _partsCache = new List<Part>();

    public Sequence(PartTree partTree, int number)
    {
        this._partTree = partTree;
        this.Number = number;
        // The cache is filled here, so the part tree must already list its parts when a sequence
        // is built.
        this.RecacheParts();
    }

    /// <summary>
    /// The parts of this sequence, in firing order. Parts with a positive <see cref="Part.SequenceOrder"/> run in
    /// that order, with ties broken by position; untouched sequences retain the prior (insertion) order.
    /// </summary>
    public ReadOnlySpan<Part> Parts
    {
        get
        {
            if (!this._partsCached) this.RecacheParts();

            // The span views the list's storage and is only valid until ResetCache or RecacheParts
            // next changes the list.
            return this._partsCache.AsSpan();
        }
    }

    public void ResetCache()
    {
        this._partsCache.Clear();
        this._partsCached = false;
    }

    public void RecacheParts()
    {
        this._partsCache.Clear();
        this._partsCached = true;

        foreach (var part in this._partTree.Parts)
        {
            if (part.HasSubtreeSequencedModule(this.Number))
            {
                this._partsCache.Add(part);
            }
        }

        // Only re-order when something opted in; untouched sequences keep the exact prior insertion order.
        var hasExplicitOrder = false;
        foreach (var part in this._partsCache)
        {
            if (part.SequenceOrder <= 0) continue;

            hasExplicitOrder = true;
            break;
        }

        if (!hasExplicitOrder) return;

        // Each part carries its original index because List.Sort is unstable; the index keeps ties
        // in insertion order.
        var keyed = new List<(Part Part, int Index)>(this._partsCache.Count);
        for (var i = 0; i < this._partsCache.Count; i++) keyed.Add((this._partsCache[i], i));

        keyed.Sort((a, b) =>
        {
            // Parts with no positive order get int.MaxValue and sort after every ordered part.
            // Example: orders [0,2,1] at indices 0,1,2 give keys [Max,2,1], so the result is index
            // 2, then 1, then 0.
            var aKey = a.Part.SequenceOrder > 0 ? a.Part.SequenceOrder : int.MaxValue;
            var bKey = b.Part.SequenceOrder > 0 ? b.Part.SequenceOrder : int.MaxValue;
            return aKey != bKey ? aKey.CompareTo(bKey) : a.Index.CompareTo(b.Index);
        });

        for (var i = 0; i < keyed.Count; i++) this._partsCache[i] = keyed[i].Part;
    }
}
