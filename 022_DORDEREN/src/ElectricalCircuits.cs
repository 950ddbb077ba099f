using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Caches the electrical circuits of a part tree.
/// </summary>
/// <remarks>
/// Power flows only between electrically wired parts, not over the full
/// connection graph. This groups parts into circuits, finds each circuit's
/// batteries, and keeps a round-robin cursor per circuit.
/// </remarks>
public sealed class ElectricalCircuits
{
    /// <summary>
    /// This maps a part's FullPart instance id to its circuit index. The map also serves as the
    /// visited set for the traversal.
    /// </summary>
    private readonly Dictionary<ulong, int> _circuitOfPart = [];
    private readonly List<Battery[]> _circuits = [];
    private readonly List<int> _cursors = [];
    /// <summary>
    /// These two lists are scratch space reused across circuits, which avoids allocating on each
    /// rebuild.
    /// </summary>
    private readonly List<Battery> _found = [];
    private readonly List<Part> _pending = [];
    private bool _dirty = true;

    /// <summary>
    /// Increments each time the tree is rebuilt, so callers can detect
    /// topology changes by comparing against a stored value.
    /// </summary>
    public int Version { get; private set; } = 0;

    /// <summary>Number of distinct circuits in the current build.</summary>
    public int CircuitCount => _circuits.Count;

    /// <summary>Marks the cache as needing a rebuild.</summary>
    public void MarkDirty()
    {
        _dirty = true;
    }

    /// <summary>Rebuilds the cache if it has been marked dirty.</summary>
    public void EnsureBuilt(PartTree tree)
    {
        if (!_dirty) return;
        _dirty = false;
        Rebuild(tree);
    }

    private void Rebuild(PartTree tree)
    {
        _circuitOfPart.Clear();
        _circuits.Clear();
        _cursors.Clear();
        // Version increases on every rebuild, even when the topology did not change.
        Version++;

        foreach (var part in tree.Parts)
        {
            var root = part.FullPart;
            // Claiming the part with the next circuit index before its circuit is added marks it
            // visited. A part that is already claimed belongs to an earlier circuit.
            if (!_circuitOfPart.TryAdd(root.InstanceId, _circuits.Count)) continue;

            _found.Clear();
            _pending.Clear();
            _pending.Add(root);

            // This is a depth-first walk using an explicit stack. Only connections with electrical
            // capability are followed.
            while (_pending.Count > 0)
            {
                var last = _pending.Count - 1;
                var p = _pending[last];
                _pending.RemoveAt(last);

                // Batteries come from each part's subtree modules, so nested modules count toward
                // the circuit.
                foreach (var battery in p.SubtreeModules.Get<Battery>())
                    _found.Add(battery);

                foreach (var connection in p.Connections)
                {
                    if (!connection.HasCapabilities(ConnectorCapability.Electricity))
                        continue;

                    var neighbor = connection.OtherPart(p).FullPart;
                    if (!_circuitOfPart.TryAdd(neighbor.InstanceId, _circuits.Count))
                        continue;

                    _pending.Add(neighbor);
                }
            }

            // A part with no electrical links still gets its own circuit, which may have no
            // batteries. The found batteries are copied because _found is reused.
            _circuits.Add(_found.Count == 0 ? [] : [.. _found]);
            _cursors.Add(0);
        }
    }

    /// <summary>
    /// Returns the circuit index containing the given part, or -1 if the
    /// part is in no electrical circuit.
    /// </summary>
    public int IndexFor(Part part)
    {
        return _circuitOfPart.TryGetValue(part.FullPart.InstanceId, out var index) ? index : -1;
    }

    /// <summary>Returns the batteries in the given circuit.</summary>
    public ReadOnlySpan<Battery> Batteries(int index)
    {
        // The unsigned cast also sends negative indices, including -1 from IndexFor, to the empty
        // result.
        return (uint)index < (uint)_circuits.Count ? _circuits[index] : [];
    }

    /// <summary>Returns the round-robin cursor for the given circuit.</summary>
    public ref int Cursor(int index)
    {
        // The ref points into the list's storage, so it is valid only until the next rebuild
        // clears that list.
        return ref CollectionsMarshal.AsSpan(_cursors)[index];
    }
}
