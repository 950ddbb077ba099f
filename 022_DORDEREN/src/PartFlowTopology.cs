/*
 * Caches, for each part, the decoupler joints on its path up to the tree root, each stored as the
 * junction (the parent) and the branch taken (the child). After MarkDirty, EnsureBuilt clears the
 * cache and refills it for every part; OwnBranchesFor reads or lazily fills the same cache.
 * AllowsBranch then checks one such chain against a proposed step.
 */
using System;
using System.Collections.Generic;

namespace DORDEREN;

public sealed class PartFlowTopology
{
    public readonly record struct OwnBranch(ulong Junction, ulong Branch);

    private readonly Dictionary<ulong, OwnBranch[]> _ownBranchesOfPart = new();
    private bool _dirty = true;

    public void MarkDirty()
    {
        _dirty = true;
    }

    public void EnsureBuilt(PartTree tree)
    {
        if (!_dirty)
        {
            return;
        }

        _dirty = false;
        _ownBranchesOfPart.Clear();
        foreach (Part part in tree.Parts)
        {
            ChainFor(part.FullPart);
        }
    }

    public OwnBranch[] OwnBranchesFor(Part part)
    {
        return ChainFor(part.FullPart);
    }

    /// <summary>
    /// A chain with no link at this junction allows every step; otherwise only its recorded branch
    /// passes. Example: chain [(7,9)], junction 7, to 12 gives false.
    /// </summary>
    public static bool AllowsBranch(ReadOnlySpan<OwnBranch> chain, Part junction, Part to)
    {
        uint junctionId = junction.InstanceId;
        foreach (var link in chain)
        {
            if (link.Junction == junctionId)
            {
                return link.Branch == to.InstanceId;
            }
        }

        return true;
    }

    /// <summary>
    /// Recurses up TreeParent, caching each ancestor. A child across a decoupler joint gets a copy
    /// of the parent's chain plus one link; any other child shares the parent's array.
    /// </summary>
    private OwnBranch[] ChainFor(Part part)
    {
        if (_ownBranchesOfPart.TryGetValue(part.InstanceId, out OwnBranch[]? cached))
        {
            return cached;
        }

        OwnBranch[] result;
        if (part.TreeParent is not { } parent)
        {
            result = NoBranches;
        }
        else
        {
            OwnBranch[] above = ChainFor(parent);
            result = IsDecouplerJoint(part, parent)
                ? [..above, new OwnBranch(parent.InstanceId, part.InstanceId)]
                : above;
        }

        _ownBranchesOfPart[part.InstanceId] = result;
        return result;
    }

    /// <summary>
    /// Only the first connection that reaches the parent decides the result.
    /// </summary>
    private static bool IsDecouplerJoint(Part part, Part parent)
    {
        foreach (Part.Connection connection in part.Connections)
        {
            if ((object)connection.OtherPart(part) == (object)parent)
            {
                return connection.HasEitherCapability(ConnectorCapability.DecouplerJoint);
            }
        }

        return false;
    }

    private static readonly OwnBranch[] NoBranches = Array.Empty<OwnBranch>();
}
