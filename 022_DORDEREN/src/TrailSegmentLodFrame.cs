/*
 * Turns one bucket of connected trail segments into a snapshot and a level-of-detail tree, then
 * picks the coarsest nodes the current view can tolerate. Capture flattens each chain into
 * contiguous source slots, finding chains by following every segment to the next one that shares
 * its end. BuildHierarchy then merges adjacent, nearly collinear mergeable nodes in pairs, and
 * each parent carries accumulated centerline, radius and creation-time error bounds. Select walks
 * each root downward and records acceptable nodes, and TryGetSelectedSegment converts each
 * selection. Arrays are reused across calls and only grow.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class TrailSegmentLodFrame
{
    int _chainCount;
    int _nodeCount;
    int _rootCount;
    int _selectedNodeCount;
    /// <summary>
    /// Holds the captured segments grouped by chain. _chainStarts gives each chain's first slot,
    /// and the next chain's start, or SourceCount for the last chain, ends it.
    /// </summary>
    TrailSegmentLodSource[] _sources = Array.Empty<TrailSegmentLodSource>();
    int[] _chainStarts = Array.Empty<int>();
    /// <summary>
    /// Per source slot, this holds the live segment for open segments and null otherwise, keeping
    /// those segments reachable until ReleaseLiveReferences.
    /// </summary>
    PlumeSegment?[] _liveOpenSegments = Array.Empty<PlumeSegment?>();
    TrailSegmentLodNode[] _nodes = Array.Empty<TrailSegmentLodNode>();
    int[] _roots = Array.Empty<int>();
    /// <summary>
    /// Holds one pending node per tree level while a chain is being built, or -1 when that level is
    /// empty.
    /// </summary>
    int[] _levelStack = Array.Empty<int>();
    int[] _selectedNodes = Array.Empty<int>();

    public Celestial Parent { get; private set; }
    public ulong SourceFrame { get; private set; }
    public ulong FrameIdentifier { get; private set; }
    public int SourceCount { get; private set; }
    public int NodeCount => _nodeCount;
    public int SelectedNodeCount => _selectedNodeCount;
    public int HighestSelectedLevel { get; private set; }

    /// <summary>
    /// Must run before BuildHierarchy, which reads only the captured sources. The epoch becomes
    /// FrameIdentifier so the pipeline can tell whether this capture predates a Clear.
    /// </summary>
    public void Capture(Celestial parent, SegmentBucket bucket, ulong sourceFrame, ulong epoch)
    {
        var previousSourceCount = SourceCount;
        SourceCount = bucket.Count;
        Parent = parent;
        SourceFrame = sourceFrame;
        FrameIdentifier = epoch;
        EnsureCapacity(SourceCount);

        // Stale open references are never interpreted into the new frame.
        if (SourceCount < previousSourceCount)
            Array.Clear(_liveOpenSegments, SourceCount, previousSourceCount - SourceCount);

        int writeIndex = 0;
        _chainCount = 0;
        for (int i = 0; i < SourceCount; ++i)
        {
            var segment = bucket[i];
            // Only segments with no predecessor sharing their start begin a chain; every other
            // segment is written during the walk from its chain's head.
            if (segment.GetPreviousSegmentSharingStart() != null)
                continue;

            _chainStarts[_chainCount++] = writeIndex;
            for (PlumeSegment? current = segment; current != null; current = current.GetNextSegmentSharingEnd())
                WriteSource(writeIndex++, current);
        }

        // Every bucket segment must be reached exactly once by some chain walk, or the slot ranges
        // would not match the bucket.
        if (writeIndex != SourceCount)
            throw new InvalidOperationException("The chains do not partition the segment bucket.");
    }

    void WriteSource(int sourceIndex, PlumeSegment segment)
    {
        var start = segment.Start;
        var end = segment.End;
        _sources[sourceIndex] = new()
        {
            IsOpen = segment.IsOpen,
            IsGroupOwned = segment.IsGroupOwned,
            IsExpansionOnly = segment.IsExpansionOnly,
            StartPositionCcf = start.PositionCcf,
            EndPositionCcf = end.PositionCcf,
            StartCreatedTime = start.CreatedTime,
            EndCreatedTime = end.CreatedTime,
            StartInitialRadius = start.InitialRadius,
            EndInitialRadius = end.InitialRadius,
            PreviousEndInitialRadius = end.PreviousInitialRadius,
            StartExpandedRadius = start.ExpandedRadius,
            EndExpandedRadius = end.ExpandedRadius,
            PreviousEndExpandedRadius = end.PreviousExpandedRadius,
        };
        // Only open segments keep a live reference; closed ones are read from the snapshot above.
        _liveOpenSegments[sourceIndex] = segment.IsOpen ? segment : null;
    }

    /// <summary>
    /// The build job calls this to rebuild the whole tree from the captured sources, discarding
    /// earlier nodes and any earlier selection.
    /// </summary>
    public void BuildHierarchy()
    {
        _nodeCount = 0;
        _rootCount = 0;
        _selectedNodeCount = 0;
        HighestSelectedLevel = 0;

        for (int chainIndex = 0; chainIndex < _chainCount; ++chainIndex)
        {
            int start = _chainStarts[chainIndex];
            int end = chainIndex + 1 < _chainCount ? _chainStarts[chainIndex + 1] : SourceCount;
            BuildChain(start, end);
        }
    }

    void BuildChain(int firstSourceIndex, int endSourceIndex)
    {
        // The stack is reset for each chain. Chain boundary slots are adjacent and would pass the
        // index test, so without the reset nodes could merge across chains. The reset also keeps
        // the previous chain's pending nodes, which were already added as roots, from being added
        // again.
        Array.Fill(_levelStack, -1);
        // Each leaf is pushed like a carry in a binary counter. With four mergeable leaves: leaf 0
        // waits at level 0, and leaf 1 merges with it into a level-1 node. Leaf 2 then waits, and
        // leaf 3 merges with it into a second level-1 node. That node merges with the first into
        // one level-2 root, seven nodes in all.
        for (int sourceIndex = firstSourceIndex; sourceIndex < endSourceIndex; ++sourceIndex)
            PushChainNode(AddLeaf(sourceIndex));
        // Nodes still pending at the end become roots, appended from level 0 upward rather than in
        // chain order.
        for (int level = 0; level < _levelStack.Length; ++level)
        {
            if (_levelStack[level] >= 0)
                _roots[_rootCount++] = _levelStack[level];
        }
    }

    /// <summary>
    /// Copies a source into a level-0 node with no children. Open or expansion-only segments are
    /// marked unmergeable, so they always stay single leaves.
    /// </summary>
    int AddLeaf(int sourceIndex)
    {
        var source = _sources[sourceIndex];
        int nodeIndex = _nodeCount++;
        _nodes[nodeIndex] = new()
        {
            FirstSourceIndex = sourceIndex,
            LastSourceIndex = sourceIndex,
            LeftChild = -1,
            RightChild = -1,
            Level = 0,
            CanMerge = !source.IsOpen && !source.IsExpansionOnly,
            IsGroupOwned = source.IsGroupOwned,
            IsExpansionOnly = source.IsExpansionOnly,
            StartPositionCcf = source.StartPositionCcf,
            EndPositionCcf = source.EndPositionCcf,
            StartCreatedTime = source.StartCreatedTime,
            EndCreatedTime = source.EndCreatedTime,
            StartInitialRadius = source.StartInitialRadius,
            EndInitialRadius = source.EndInitialRadius,
            PreviousEndInitialRadius = source.PreviousEndInitialRadius,
            StartExpandedRadius = source.StartExpandedRadius,
            EndExpandedRadius = source.EndExpandedRadius,
            PreviousEndExpandedRadius = source.PreviousEndExpandedRadius,
            MaximumRadius = Math.Max(
                Math.Max(source.StartInitialRadius, source.EndInitialRadius),
                Math.Max(source.StartExpandedRadius, source.EndExpandedRadius)),
        };
        return nodeIndex;
    }

    /// <summary>
    /// Places a node at its level. If that slot is occupied, the two nodes are merged and the
    /// parent is carried one level up, repeating until an empty slot is found or a merge is
    /// refused.
    /// </summary>
    void PushChainNode(int nodeIndex)
    {
        var level = _nodes[nodeIndex].Level;
        while (true)
        {
            if (_levelStack[level] < 0)
            {
                _levelStack[level] = nodeIndex;
                return;
            }

            int leftNodeIndex = _levelStack[level];
            _levelStack[level] = -1;
            // A refused merge finalizes the earlier node as a root, and the new node takes its
            // slot so later nodes can still merge with it.
            if (!CanCombine(leftNodeIndex, nodeIndex))
            {
                _roots[_rootCount++] = leftNodeIndex;
                _levelStack[level] = nodeIndex;
                return;
            }

            nodeIndex = AddParent(leftNodeIndex, nodeIndex);
            ++level;
        }
    }

    /// <summary>
    /// Merges only same-level, mergeable nodes with matching flags whose source ranges touch, so a
    /// parent always covers a contiguous run of one chain.
    /// </summary>
    bool CanCombine(int leftNodeIndex, int rightNodeIndex)
    {
        var left = _nodes[leftNodeIndex];
        var right = _nodes[rightNodeIndex];
        if (left.Level != right.Level ||
            !left.CanMerge ||
            !right.CanMerge ||
            left.IsGroupOwned != right.IsGroupOwned ||
            left.IsExpansionOnly != right.IsExpansionOnly)
            return false;

        if (left.LastSourceIndex + 1 != right.FirstSourceIndex)
            return false;

        var leftDirection = left.EndPositionCcf - left.StartPositionCcf;
        var rightDirection = right.EndPositionCcf - right.StartPositionCcf;
        if (leftDirection.LengthSquared() <= 1e-12 ||
            rightDirection.LengthSquared() <= 1e-12 ||
            double3.Dot(leftDirection, rightDirection) <= 0.0)
            return false;

        // extensionDotProduct is the squared length of the would-be parent, measured from the left
        // start to the right end.
        var extension = right.EndPositionCcf - left.StartPositionCcf;
        double extensionDotProduct = extension.LengthSquared();
        if (extensionDotProduct <= 1e-12)
            return false;

        // The left end must project strictly inside the parent span. For example, take left
        // (0,0,0) to (1,0,0) and right (1,0,0) to (2,0,0): the extension is (2,0,0) with squared
        // length 4, and the projection is 2 / 4 = 0.5, so the nodes merge.
        double leftEndProjection = double3.Dot(left.EndPositionCcf - left.StartPositionCcf, extension) / extensionDotProduct;
        return leftEndProjection is > 0.0 and < 1.0;
    }

    /// <summary>
    /// The parent spans from the left start to the right end, taking the outer endpoints' times and
    /// radii and the right child's previous end radii. Each error bound is the worse child's own
    /// error plus that child's endpoint deviation from the parent's straight line.
    /// </summary>
    int AddParent(int leftNodeIndex, int rightNodeIndex)
    {
        var left = _nodes[leftNodeIndex];
        var right = _nodes[rightNodeIndex];
        var parentStart = left.StartPositionCcf;
        var parentEnd = right.EndPositionCcf;
        int parentIndex = _nodeCount++;
        _nodes[parentIndex] = new()
        {
            FirstSourceIndex = left.FirstSourceIndex,
            LastSourceIndex = right.LastSourceIndex,
            LeftChild = leftNodeIndex,
            RightChild = rightNodeIndex,
            Level = left.Level + 1,
            CanMerge = true,
            IsGroupOwned = left.IsGroupOwned,
            IsExpansionOnly = left.IsExpansionOnly,
            StartPositionCcf = parentStart,
            EndPositionCcf = parentEnd,
            StartCreatedTime = left.StartCreatedTime,
            EndCreatedTime = right.EndCreatedTime,
            StartInitialRadius = left.StartInitialRadius,
            EndInitialRadius = right.EndInitialRadius,
            PreviousEndInitialRadius = right.PreviousEndInitialRadius,
            StartExpandedRadius = left.StartExpandedRadius,
            EndExpandedRadius = right.EndExpandedRadius,
            PreviousEndExpandedRadius = right.PreviousEndExpandedRadius,
            MaximumRadius = Math.Max(left.MaximumRadius, right.MaximumRadius),
            CenterlineError = Math.Max(
                GetTransferredCenterlineError(left, parentStart, parentEnd),
                GetTransferredCenterlineError(right, parentStart, parentEnd)),
            InitialRadiusInterpolationError = Math.Max(
                GetTransferredRadiusError(left, left.StartInitialRadius, left.EndInitialRadius, left.InitialRadiusInterpolationError, parentStart, parentEnd, left.StartInitialRadius, right.EndInitialRadius),
                GetTransferredRadiusError(right, right.StartInitialRadius, right.EndInitialRadius, right.InitialRadiusInterpolationError, parentStart, parentEnd, left.StartInitialRadius, right.EndInitialRadius)),
            ExpandedRadiusInterpolationError = Math.Max(
                GetTransferredRadiusError(left, left.StartExpandedRadius, left.EndExpandedRadius, left.ExpandedRadiusInterpolationError, parentStart, parentEnd, left.StartExpandedRadius, right.EndExpandedRadius),
                GetTransferredRadiusError(right, right.StartExpandedRadius, right.EndExpandedRadius, right.ExpandedRadiusInterpolationError, parentStart, parentEnd, left.StartExpandedRadius, right.EndExpandedRadius)),
            CreatedTimeError = Math.Max(
                GetTransferredCreatedTimeError(left, parentStart, parentEnd, left.StartCreatedTime, right.EndCreatedTime),
                GetTransferredCreatedTimeError(right, parentStart, parentEnd, left.StartCreatedTime, right.EndCreatedTime)),
        };
        return parentIndex;
    }

    /// <summary>
    /// Errors accumulate this way at every level, so a node's centerline error grows from its
    /// leaves up to the root.
    /// </summary>
    static double GetTransferredCenterlineError(TrailSegmentLodNode child, double3 parentStart, double3 parentEnd)
    {
        // The child vertices, not the sampled child curve, move to their nearest parent
        // point. The child's own difference from its stored child endpoints is then added.
        double offset = Math.Max(
            DistanceToSegment(child.StartPositionCcf, parentStart, parentEnd),
            DistanceToSegment(child.EndPositionCcf, parentStart, parentEnd));
        return child.CenterlineError + offset;
    }

    static float GetTransferredRadiusError(
        TrailSegmentLodNode child,
        float childStartRadius,
        float childEndRadius,
        float childRadiusError,
        double3 parentStart,
        double3 parentEnd,
        float parentStartRadius,
        float parentEndRadius)
    {
        double startFraction = GetSegmentFraction(child.StartPositionCcf, parentStart, parentEnd);
        double endFraction = GetSegmentFraction(child.EndPositionCcf, parentStart, parentEnd);
        // Each child endpoint is projected onto the parent line and compared with the parent
        // radius interpolated there. For example, with parent radii 10 and 20 and a child end at
        // fraction 0.5 with radius 18, the gap 18 - 15 = 3 is added to the child's error.
        float startError = MathF.Abs(childStartRadius - MathEx.Lerp(parentStartRadius, parentEndRadius, (float)startFraction));
        float endError = MathF.Abs(childEndRadius - MathEx.Lerp(parentStartRadius, parentEndRadius, (float)endFraction));
        return childRadiusError + Math.Max(startError, endError);
    }

    /// <summary>
    /// Uses the same scheme for creation time, comparing each child endpoint's time with the
    /// parent's times interpolated at its projected fraction.
    /// </summary>
    static double GetTransferredCreatedTimeError(
        TrailSegmentLodNode child,
        double3 parentStart,
        double3 parentEnd,
        double parentStartTime,
        double parentEndTime)
    {
        double startFraction = GetSegmentFraction(child.StartPositionCcf, parentStart, parentEnd);
        double endFraction = GetSegmentFraction(child.EndPositionCcf, parentStart, parentEnd);
        double startError = Math.Abs(child.StartCreatedTime - double.Lerp(parentStartTime, parentEndTime, startFraction));
        double endError = Math.Abs(child.EndCreatedTime - double.Lerp(parentStartTime, parentEndTime, endFraction));
        return child.CreatedTimeError + Math.Max(startError, endError);
    }

    /// <summary>
    /// Returns the parameter of the point's projection onto the segment, clamped to 0..1; a
    /// near-zero-length segment yields 0, the start.
    /// </summary>
    static double GetSegmentFraction(double3 position, double3 segmentStart, double3 segmentEnd)
    {
        var segment = segmentEnd - segmentStart;
        double lengthSquared = segment.LengthSquared();
        if (lengthSquared <= 1e-12)
            return 0.0;
        return Math.Clamp(double3.Dot(position - segmentStart, segment) / lengthSquared, 0.0, 1.0);
    }

    static double DistanceToSegment(double3 position, double3 segmentStart, double3 segmentEnd)
    {
        var segment = segmentEnd - segmentStart;
        double lengthSquared = segment.LengthSquared();
        if (lengthSquared <= 1e-12)
            return (position - segmentStart).Length();

        double fraction = Math.Clamp(double3.Dot(position - segmentStart, segment) / lengthSquared, 0.0, 1.0);
        return (position - segmentStart - segment * fraction).Length();
    }

    /// <summary>
    /// Replaces any earlier selection with the nodes chosen under each root. The clamps keep
    /// projectionScale from dividing by zero and make negative budgets or levels act as zero.
    /// </summary>
    public void Select(
        double3 cameraPositionCcf,
        double projectionScale,
        float pixelError,
        float maximumFadeError,
        in PlumeTimingProfile timingProfile,
        int maximumLevel,
        int forcedLevel)
    {
        _selectedNodeCount = 0;
        HighestSelectedLevel = 0;
        projectionScale = Math.Max(projectionScale, 1e-6);
        pixelError = Math.Max(pixelError, 0f);
        maximumFadeError = Math.Max(maximumFadeError, 0f);
        maximumLevel = Math.Max(maximumLevel, 0);
        for (int i = 0; i < _rootCount; ++i)
        {
            SelectNode(
                _roots[i],
                cameraPositionCcf,
                projectionScale,
                pixelError,
                maximumFadeError,
                timingProfile,
                maximumLevel,
                forcedLevel);
        }
    }

    /// <summary>
    /// Selects this node if it is acceptable, otherwise recurses into both children. Leaves are
    /// always accepted, so every source is covered by exactly one selected node and _selectedNodes
    /// never exceeds SourceCount.
    /// </summary>
    void SelectNode(
        int nodeIndex,
        double3 cameraPositionCcf,
        double projectionScale,
        float pixelError,
        float maximumFadeError,
        in PlumeTimingProfile timingProfile,
        int maximumLevel,
        int forcedLevel)
    {
        var node = _nodes[nodeIndex];
        bool shouldSelect;
        if (forcedLevel >= 0)
        {
            // A non-negative forcedLevel overrides every error test, and the walk descends until
            // the level is at or below it.
            shouldSelect = node.Level <= forcedLevel;
        }
        else if (node.Level == 0)
        {
            // Leaves have no children, so they are always taken, which also ends the recursion.
            shouldSelect = true;
        }
        else if (node.Level > maximumLevel)
        {
            shouldSelect = false;
        }
        else
        {
            // Measures from the camera to the node's centerline, reduced by the node's error and
            // radius so the distance is to the nearest possible surface.
            double visibleDistance = DistanceToSegment(
                cameraPositionCcf,
                node.StartPositionCcf,
                node.EndPositionCcf) - node.CenterlineError - node.MaximumRadius;
            // Converts the pixel budget into an allowed world error at that distance. For example,
            // pixelError 1, distance 1000 and projectionScale 500 give 2.
            double positionalError = pixelError * Math.Max(visibleDistance, 0.0) / projectionScale;
            float expansionDuration = node.IsGroupOwned
                ? timingProfile.GroupExpansionDurationSeconds
                : timingProfile.ExpansionTimeSeconds;
            // Turns creation-time error into radius error as the share of the expansion clock it
            // covers times the largest radius. For example, a 0.5 s error, 5 s expansion and
            // radius 80 give 8.
            double timeRadiusError = node.CreatedTimeError / expansionDuration * node.MaximumRadius;
            double radiusError = Math.Max(
                node.CenterlineError,
                Math.Max(
                    node.InitialRadiusInterpolationError,
                    node.ExpandedRadiusInterpolationError) + timeRadiusError);
            double fadeError = node.CreatedTimeError / timingProfile.SegmentLifetimeSeconds;
            shouldSelect = fadeError <= maximumFadeError && radiusError <= positionalError;
        }

        if (shouldSelect)
        {
            _selectedNodes[_selectedNodeCount++] = nodeIndex;
            HighestSelectedLevel = Math.Max(HighestSelectedLevel, node.Level);
        }
        else
        {
            SelectNode(node.LeftChild, cameraPositionCcf, projectionScale, pixelError, maximumFadeError, timingProfile, maximumLevel, forcedLevel);
            SelectNode(node.RightChild, cameraPositionCcf, projectionScale, pixelError, maximumFadeError, timingProfile, maximumLevel, forcedLevel);
        }
    }

    /// <summary>
    /// selectedIndex must be below SelectedNodeCount. The method returns false only for an open
    /// leaf whose live segment is no longer tracked.
    /// </summary>
    public bool TryGetSelectedSegment(int selectedIndex, out TrailLodSegment lodSegment)
    {
        var node = _nodes[_selectedNodes[selectedIndex]];
        if (node.Level == 0 && _liveOpenSegments[node.FirstSourceIndex] is { } liveSegment)
        {
            if (!liveSegment.IsTracked)
            {
                lodSegment = default;
                return false;
            }

            var source = _sources[node.FirstSourceIndex];
            // Live data replaces the snapshot only when the segment was updated after the capture
            // frame or changed its open state; otherwise the captured node is used.
            if (liveSegment.LastUpdatedFrame > SourceFrame || liveSegment.IsOpen != source.IsOpen)
            {
                lodSegment = TrailLodSegment.FromPlumeSegment(liveSegment);
                return true;
            }
        }

        lodSegment = TrailLodSegment.FromLodNode(node);
        return true;
    }

    /// <summary>
    /// Drops this frame's live segment references; afterwards TryGetSelectedSegment uses captured
    /// data only.
    /// </summary>
    public void ReleaseLiveReferences()
    {
        if (SourceCount > 0)
            Array.Clear(_liveOpenSegments, 0, SourceCount);
    }

    void EnsureCapacity(int sourceCount)
    {
        if (_sources.Length < sourceCount)
            Array.Resize(ref _sources, sourceCount);
        if (_liveOpenSegments.Length < sourceCount)
            Array.Resize(ref _liveOpenSegments, sourceCount);

        // A tree over n leaves has at most 2n - 1 nodes, so 2n entries are always enough.
        int maximumNodeCount = Math.Max(1, sourceCount * 2);
        if (_nodes.Length < maximumNodeCount)
            Array.Resize(ref _nodes, maximumNodeCount);
        if (_roots.Length < sourceCount)
            Array.Resize(ref _roots, sourceCount);
        if (_chainStarts.Length < sourceCount)
            Array.Resize(ref _chainStarts, sourceCount);
        if (_selectedNodes.Length < sourceCount)
            Array.Resize(ref _selectedNodes, sourceCount);
        // A chain of n leaves reaches at most level floor(log2 n), so slots for levels 0 through
        // ceil(log2 n) always fit. For 5 sources that is 4 slots.
        int maximumLevels = Math.Max(2, (int)Math.Ceiling(Math.Log2(Math.Max(sourceCount, 1))) + 1);
        if (_levelStack.Length < maximumLevels)
            Array.Resize(ref _levelStack, maximumLevels);
    }
}
