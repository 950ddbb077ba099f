using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.ImGuiApi.Extensions;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;
using DORDEREN.Rendering;

namespace DORDEREN
{
    /// <summary>
    /// Owns the fuel-line connections between the parts of one part tree.
    /// </summary>
    public partial class FuelLinkList
    {
        /* --------------------------------- state --------------------------------- */

        private readonly PartTree _tree;

        public const float TUBE_RADIUS = 0.08f;
        public const int TUBE_RADIAL_SEGMENTS = 12;
        public const float TUBE_METRES_PER_RING = 0.05f;
        public const int TUBE_MIN_RINGS = 24;
        public const double TUBE_UV_METRES_PER_TILE = 0.25;
        public const double ARROW_MESH_LENGTH = 2.877;
        public const double ARROW_MESH_CENTER_Z = -0.4385;
        public const double ARROW_MAX_SCALE = 0.4;
        public const double ARROW_MIN_TUBE_LENGTH = 0.4;

        private readonly List<FuelLink> _links = [];
        /// <summary>
        /// Keyed by the effective endpoint's instance id, so a port-only part and its tree parent
        /// share one bucket. Each link sits in the buckets of both of its ends.
        /// </summary>
        private readonly Dictionary<ulong, List<FuelLink>> _linksByPart = [];
        /// <summary>
        /// Starts dirty so the first EnsureRoutes call builds every route.
        /// </summary>
        private bool _routesDirty = true;

        public ReadOnlySpan<FuelLink> Links => _links.AsSpan();
        public int Count => _links.Count;

        public FuelLinkList(PartTree tree)
        {
            _tree = tree;
        }

        /// <summary>Every link touching the given effective endpoint. The returned span is invalidated by the next mutation.</summary>
        public ReadOnlySpan<FuelLink> GetLinksFor(Part part)
        {
            return _linksByPart.TryGetValue(EffectiveEndpoint(part).InstanceId, out List<FuelLink>? links)
                ? links.AsSpan()
                : ReadOnlySpan<FuelLink>.Empty;
        }

        /// <summary>
        /// A part with a <see cref="FuelPort"/> and no tank in its subtree links on behalf of its tree parent.
        /// Every other part is its own endpoint.
        /// </summary>
        public static Part EffectiveEndpoint(Part part)
        {
            // A port whose subtree holds a tank stays its own endpoint. A tankless port with no
            // tree parent also stays itself.
            return FuelPort.GetForPart(part) is null || !part.SubtreeModules.Get<Tank>().IsEmpty
                ? part
                : part.TreeParent ?? part;
        }

        /*------------------------------ queries ------------------------------*/

        /// <summary>The existing connection between these two parts, or null.</summary>
        public FuelLink? Find(Part partA, Part partB)
        {
            if (!_linksByPart.TryGetValue(EffectiveEndpoint(partA).InstanceId, out List<FuelLink>? links))
            {
                return null;
            }

            foreach (FuelLink link in links)
            {
                if (link.Touches(partB))
                    return link;
            }

            return null;
        }

        /// <summary>Connects two parts of this tree. False for a self-connection or a duplicate.</summary>
        public bool Add(Part partA, Part partB, FuelLinkFlow flow)
        {
            // The endpoints are resolved before comparing, so a port and its own tree parent count
            // as a self-connection.
            if (ReferenceEquals(EffectiveEndpoint(partA), EffectiveEndpoint(partB)))
                return false;

            if (!ReferenceEquals(partA.Tree, _tree) || !ReferenceEquals(partB.Tree, _tree))
                return false;

            // Find searches only partA's effective-endpoint bucket, so this rejects duplicates no
            // matter which end was picked first.
            if (Find(partA, partB) is not null)
                return false;

            AddExisting(new FuelLink(partA, partB, flow));
            MarkResourceGraphsDirty();
            return true;
        }

        /// <summary>
        /// Connects the part and its movable symmetry siblings together. Both member rings have the same mount
        /// count, so the source member's own idx-th pair is used for every other member. Siblings with no
        /// matching location connect as one-to-many, which keeps flow going to both sides.
        /// </summary>
        public void AddWithSymmetry(Part partA, Part partB, FuelLinkFlow flow)
        {
            // The bulk change brackets every Add below, and every return path must end it.
            _tree.BeginBulkChange();
            if (!Add(partA, partB, flow))
            {
                _tree.EndBulkChange();
                return;
            }

            // These are shared scratch lists that each call overwrites. Their contents are valid
            // only within this call.
            BuildEndpointFanOut(partA, _fanOutA);
            BuildEndpointFanOut(partB, _fanOutB);
            int countA = _fanOutA.Count;
            int countB = _fanOutB.Count;
            if (_fanOutA.Contains(partB) || _fanOutB.Contains(partA))
            {
                // The pick was already paired with a sibling of the other end. Extending that ring would
                // connect a part to itself, so keep the explicit pair without derived partners.
                _tree.EndBulkChange();
                return;
            }

            // When both ends are symmetric, derived pairs are made only if the rings have equal
            // size. With unequal sizes only the explicit pair remains.
            if (countA > 1 && countB > 1)
            {
                if (countA == countB)
                {
                    int indexA = _fanOutA.IndexOf(partA);
                    int indexB = _fanOutB.IndexOf(partB);
                    // Example with countA = countB = 4, indexA = 1, indexB = 3: i=2 gives j=0, i=3
                    // gives j=1, i=0 gives j=2. Adding countA keeps the sum non-negative before
                    // the modulo.
                    for (int i = 0; i < countA; i++)
                    {
                        if (i == indexA)
                            continue;

                        // Preserve the selected radial pair: first-to-first, second-to-second, and so on.
                        int j = (i - indexA + indexB + countA) % countA;
                        // Add itself drops pairs that would be self-connections or duplicates, so
                        // the loop does not guard against them.
                        Add(_fanOutA[i], _fanOutB[j], flow);
                    }
                }
            }
            else if (countA > 1)
            {
                // Only A is symmetric, so every sibling of A connects to the single partB.
                foreach (Part part in _fanOutA)
                {
                    if (!ReferenceEquals(part, partA))
                        Add(part, partB, flow);
                }
            }
            else if (countB > 1)
            {
                foreach (Part part in _fanOutB)
                {
                    if (!ReferenceEquals(part, partB))
                        Add(partA, part, flow);
                }
            }
            _tree.EndBulkChange();
        }

        private readonly List<Part> _fanOutA = [];
        private readonly List<Part> _fanOutB = [];

        /// <summary>Fills <paramref name="result"/> with the part and its symmetry counterparts.</summary>
        private static void BuildEndpointFanOut(Part part, List<Part> result)
        {
            result.Clear();
            // A part that owns a symmetry link returns that link's whole flat set, and the set
            // includes the part itself.
            if (part.SymmetryLink is { } ownLink)
            {
            // Link-owning endpoints such as a tank mount already carry their movable set explicitly.
                int linkedCount = ownLink.GetFlatPartCount();
                for (int i = 0; i < linkedCount; i++)
                    result.Add(ownLink.GetPartAtFlatIndex(i));
                return;
            }

            result.Add(part);
            // A part without a port or a symmetry link has no counterparts.
            if (FuelPort.GetForPart(part) is null)
                return;

            // Walk up to the nearest ancestor that has a symmetry link; the members of that link
            // are the mounts.
            Part anchor = part.TreeParent;
            while (anchor is not null && anchor.SymmetryLink is null)
                anchor = anchor.TreeParent;
            if (anchor?.SymmetryLink is not { } anchorLink)
                return;

            // Ports on the sibling mounts are matched by their distance from the mount.
            double distance = (part.PositionVehicleAsmb - anchor.PositionVehicleAsmb).Length();
            int count = anchorLink.GetFlatPartCount();
            // Cleared so that the anchor's slot re-adds the part. The result then follows
            // anchorLink's flat order, which the index pairing in AddWithSymmetry relies on.
            result.Clear();
            for (int i = 0; i < count; i++)
            {
                Part sibling = anchorLink.GetPartAtFlatIndex(i);
                if (ReferenceEquals(sibling, anchor))
                {
                    result.Add(part);
                    continue;
                }

                Part? match = FindEquivalentPort(sibling, part, distance);
                if (match is null)
                {
                    // A member without an equivalent port leaves the clicked connection single.
                    result.Clear();
                    result.Add(part);
                    return;
                }

                result.Add(match);
            }
        }

        /// <summary>
        /// Among the mount's descendants, picks the port with the same template whose distance from
        /// the mount is nearest the original's. No threshold applies, ties keep the first one
        /// visited, and the result is null only when no candidate qualifies.
        /// </summary>
        private static Part? FindEquivalentPort(Part siblingMount, Part originalPort, double originalDistance)
        {
            Part? best = null;
            double bestError = double.MaxValue;
            PartTreeChildrenIterator it = new(siblingMount);
            while (it.GetNextNode() is { } candidate)
            {
                if (!ReferenceEquals(candidate.Template, originalPort.Template))
                    continue;

                if (FuelPort.GetForPart(candidate) is null)
                    continue;

                double distance = (candidate.PositionVehicleAsmb - siblingMount.PositionVehicleAsmb).Length();
                double error = Math.Abs(distance - originalDistance);
                if (error < bestError)
                {
                    bestError = error;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>Removes a connection. False when the link belongs to another list or is already gone.</summary>
        public bool Remove(FuelLink link)
        {
            // Only links this list actually held reach the lookup and cache reset.
            if (!_links.Remove(link))
                return false;

            // Uses the keys stored at insertion rather than recomputing EffectiveEndpoint, which
            // may differ now.
            RemoveFromLookup(link.PartA, link);
            RemoveFromLookup(link.PartB, link);
            MarkResourceGraphsDirty();
            return true;
        }

        public void SetEnabled(FuelLink link, bool enabled)
        {
            // Links from another list are ignored, and a change to the same value does not reset
            // the resource caches.
            if (link.Enabled == enabled || !_links.Contains(link))
                return;

            link.Enabled = enabled;
            MarkResourceGraphsDirty();
        }

        public void SetFlow(FuelLink link, FuelLinkFlow flow)
        {
            if (link.Flow == flow || !_links.Contains(link))
                return;

            link.Flow = flow;
            MarkResourceGraphsDirty();
        }

        /// <summary>
        /// Called after a part-editor reparenting step moved parts between trees. Connections whose two parts
        /// both left this tree transfer to <paramref name="destination"/>; connections with only one part
        /// moved are dropped. Call this on the old tree that owned the transferred parts.
        /// </summary>
        internal void PartitionAfterTransfer(FuelLinkList destination)
        {
            if (_links.Count == 0)
                return;

            // Iterates backwards so RemoveAt does not shift links not yet visited.
            for (int i = _links.Count - 1; i >= 0; i--)
            {
                FuelLink link = _links[i];
                bool missingA = !ReferenceEquals(link.PartA.Tree, _tree);
                bool missingB = !ReferenceEquals(link.PartB.Tree, _tree);
                if (!missingA && !missingB)
                    continue;

                _links.RemoveAt(i);
                RemoveFromLookup(link.PartA, link);
                RemoveFromLookup(link.PartB, link);

                // AddExisting recomputes the lookup keys against the destination tree.
                if (missingA && missingB)
                    destination.AddExisting(link);
            }
        }

        /*------------------------- save / load -------------------------*/

        /// <summary>
        /// Turns the list into serializable records keyed by part local id. Empty when there is no
        /// instance tree.
        /// </summary>
        public List<FuelLinkData> Serialize(PartInstance? rootInstance)
        {
            List<FuelLinkData> result = new(_links.Count);
            if (_links.Count == 0 || rootInstance is null)
                return result;

            // Links refer to parts by global instance id; records store local ids.
            Dictionary<ulong, uint> localByGlobalId = new();
            PartInstanceTreeIterator it = new(rootInstance);
            while (it.GetNextNode() is { } instance)
                localByGlobalId[instance.GlobalInstanceId] = instance.LocalInstanceId;

            foreach (FuelLink link in _links)
            {
                // A link with either part missing from the instance tree is left out of the
                // records.
                if (!localByGlobalId.TryGetValue(link.PartA.InstanceId, out uint localA) ||
                    !localByGlobalId.TryGetValue(link.PartB.InstanceId, out uint localB))
                {
                    continue;
                }

                FuelLinkData data = new()
                {
                    PartALocalId = localA,
                    PartBLocalId = localB,
                    Flow = link.Flow,
                    Enabled = link.Enabled
                };
                // Only user nodes are saved, as PartA-local offsets. The endpoints are rebuilt
                // from the parts on load.
                foreach (double3 offset in link.UserNodeOffsetsPartA)
                    data.Nodes.Add(new FuelLinkNodeData { X = offset.X, Y = offset.Y, Z = offset.Z });

                result.Add(data);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds connections after a part-editor tree was reconstructed from a saved rocket. Each record
        /// becomes an ordinary connection on its two parts, rebuilt from the saved direction and shape
        /// points.
        /// </summary>
        public void ApplySaveData(List<FuelLinkData>? links, PartInstance? rootInstance)
        {
            // _tree.Root is checked because the paired walk below starts from it.
            if (links is null || links.Count == 0 || rootInstance is null || _tree.Root is null)
                return;

            // Reconstruction walked the same file in the same order this tree was rebuilt from, so the
            // tree and instance iterations visit the same parts in the same order.
            Dictionary<uint, Part> partByLocalId = new();
            PartTreeIterator treeIt = new(_tree.Root);
            PartInstanceTreeIterator instanceIt = new(rootInstance);
            // Pairing stops when either walk ends. Instances past that point get no entry, and
            // their records are skipped.
            while (treeIt.GetNextNode() is { } part && instanceIt.GetNextNode() is { } instance)
                partByLocalId[instance.LocalInstanceId] = part;

            bool added = false;
            foreach (FuelLinkData data in links)
            {
                if (!partByLocalId.TryGetValue(data.PartALocalId, out Part? partA))
                    continue;

                if (!partByLocalId.TryGetValue(data.PartBLocalId, out Part? partB))
                    continue;

                // Same self and duplicate checks as Add. When the file holds duplicate records,
                // the first one wins.
                if (ReferenceEquals(EffectiveEndpoint(partA), EffectiveEndpoint(partB)) || Find(partA, partB) is not null)
                    continue;

                FuelLink link = new(partA, partB, data.Flow) { Enabled = data.Enabled };
                foreach (FuelLinkNodeData node in data.Nodes)
                {
                    // Nodes beyond MaxUserNodes are dropped, which is the same cap InsertUserNode
                    // enforces.
                    if (link.UserNodeCount >= FuelLinkRoute.MaxUserNodes)
                        break;

                    link.UserNodeOffsetsPartA.Add(new double3(node.X, node.Y, node.Z));
                }

                AddExisting(link);
                added = true;
            }

            // The caches are reset once for the whole batch, and only when something was added.
            if (added)
                MarkResourceGraphsDirty();
        }

        /*------------------------- internal bookkeeping -------------------------*/

        private void AddExisting(FuelLink link)
        {
            _links.Add(link);
            AddToLookup(link.PartA, link);
            AddToLookup(link.PartB, link);
        }

        private void AddToLookup(Part part, FuelLink link)
        {
            uint key = EffectiveEndpoint(part).InstanceId;
            // Record which key this link used so removal still works after parts have been unparented
            // and EffectiveEndpoint would have changed.
            if (ReferenceEquals(part, link.PartA))
                link.KeyA = key;
            else
                link.KeyB = key;

            if (!_linksByPart.TryGetValue(key, out List<FuelLink>? bucket))
            {
                bucket = [];
                _linksByPart.Add(key, bucket);
            }

            bucket.Add(link);
        }

        private void RemoveFromLookup(Part part, FuelLink link)
        {
            ulong key = ReferenceEquals(part, link.PartA) ? link.KeyA : link.KeyB;
            if (!_linksByPart.TryGetValue(key, out List<FuelLink>? bucket))
                return;

            bucket.Remove(link);
            if (bucket.Count == 0)
                _linksByPart.Remove(key);
        }

        private void MarkResourceGraphsDirty()
        {
            // Reset the resource caches and queue the tanks for reconfiguration.
            _tree.ResourceGroupList.ResetCachesAndReconfigureTanks();
            // Topology changes also invalidate routes. Unlike MarkRouteGeometryDirty, this does
            // not flag unsaved changes.
            _routesDirty = true;
        }

        /// <summary>
        /// Makes the next <see cref="EnsureRoutes"/> recompute every route.
        /// </summary>
        public void MarkRoutesDirty() => _routesDirty = true;

        private void MarkRouteGeometryDirty()
        {
            _routesDirty = true;
            // Shape edits flag the tree as unsaved but leave the resource caches alone.
            _tree.HasUnsavedChanges = true;
        }

        /*-------------------------- interactive shape nodes --------------------------*/

        public void EnsureRoutes()
        {
            // Routes are computed lazily: one pass recomputes every link after any dirtying call.
            if (!_routesDirty)
                return;

            Span<FuelLink> links = _links.AsSpan();
            for (int i = 0; i < links.Length; i++)
            {
                FuelLink link = links[i];
                link.Route.Compute(link);
            }

            _routesDirty = false;
        }

        /// <summary>
        /// Inserts a user node at <paramref name="index"/> (within the user-node segment, 0..count); the
        /// endpoints stay fixed. Returns false at capacity or for an unknown link.
        /// </summary>
        public bool InsertUserNode(FuelLink link, int index, double3 vehicleAsmb)
        {
            if (!_links.Contains(link) || link.UserNodeCount >= FuelLinkRoute.MaxUserNodes)
                return false;

            // The index is clamped, so out-of-range values prepend or append instead of failing.
            // The node is stored in PartA's local frame and moves with PartA.
            link.UserNodeOffsetsPartA.Insert(Math.Clamp(index, 0, link.UserNodeCount), link.WorldToPartALocal(vehicleAsmb));
            MarkRouteGeometryDirty();
            return true;
        }

        public void MoveUserNode(FuelLink link, int index, double3 vehicleAsmb)
        {
            // Unlike insertion, an out-of-range index is ignored here.
            if (!_links.Contains(link) || index < 0 || index >= link.UserNodeCount)
                return;

            link.UserNodeOffsetsPartA[index] = link.WorldToPartALocal(vehicleAsmb);
            MarkRouteGeometryDirty();
        }

        public void RemoveUserNode(FuelLink link, int index)
        {
            if (!_links.Contains(link) || index < 0 || index >= link.UserNodeCount)
                return;

            link.UserNodeOffsetsPartA.RemoveAt(index);
            MarkRouteGeometryDirty();
        }

        /// <summary>
        /// Ray-picks the hoses. A hit is the segment within <paramref name="maxDistance"/> of the ray that
        /// lies nearest along the ray. Returns false when nothing is hit.
        /// </summary>
        public bool TryPickHose(
            Ray rayVehicleAsmb,
            double maxDistance,
            out FuelLink? hitLink,
            out int hitSegment,
            out double3 hitPointVehicleAsmb,
            out double hitRayDistance)
        {
            hitLink = null;
            hitSegment = -1;
            hitPointVehicleAsmb = default;
            hitRayDistance = double.MaxValue;

            /*
             * Picking uses the straight segments between route waypoints.
             */
            EnsureRoutes();

            double3 origin = rayVehicleAsmb.Origin;
            double3 direction = Double3Ex.NormalizeOrZero(rayVehicleAsmb.Direction);
            // NormalizeOrZero yields zero for a degenerate ray. A squared length below 0.5 catches
            // that without an exact zero test.
            if (direction.LengthSquared() < 0.5)
                return false;

            // bestError stays at maxDistance as a fixed threshold. Among all segments in range,
            // the one nearest along the ray wins, not the one nearest the ray.
            double bestError = maxDistance;
            Span<FuelLink> links = _links.AsSpan();
            for (int linkIndex = 0; linkIndex < links.Length; linkIndex++)
            {
                FuelLink link = links[linkIndex];
                FuelLinkRoute route = link.Route;
                int waypointCount = route.WaypointCount;
                if (waypointCount < 2)
                {
                    continue;
                }

                // Each waypoint is resolved once; the end of one segment is carried over as the
                // start of the next.
                double3 previous = route.ResolveWaypoint(0);
                for (int segment = 0; segment < waypointCount - 1; segment++)
                {
                    double3 next = route.ResolveWaypoint(segment + 1);
                    double error = ClosestRayToSegment(origin, direction, previous, next, out double3 point, out double rayT);
                    previous = next;
                    // A distance exactly equal to maxDistance still counts as a hit.
                    if (error > bestError)
                        continue;

                    // Among segments in range, the one nearest along the ray wins.
                    if (rayT >= hitRayDistance)
                        continue;

                    hitLink = link;
                    hitSegment = segment;
                    hitPointVehicleAsmb = point;
                    hitRayDistance = rayT;
                }
            }

            return hitLink is not null;
        }

        /// <summary>
        /// Closest approach between a ray and a segment. Returns the distance between them;
        /// <paramref name="segPoint"/> is the nearest point on the segment and <paramref name="rayT"/> its
        /// distance along the ray.
        /// </summary>
        private static double ClosestRayToSegment(
            double3 o,
            double3 d,
            double3 a,
            double3 b,
            out double3 segPoint,
            out double rayT)
        {
            // The segment point is a + u*s with s in [0,1], and the ray point is o + d*t with t >=
            // 0. d must be unit length.
            double3 u = b - a;
            double3 w = o - a;

            double uu = double3.Dot(u, u);
            double du = double3.Dot(u, w);

            double s, t;
            // A zero-length segment is treated as the point a, projected onto the ray.
            if (uu <= 1e-12)
            {
                s = 0.0;
                t = -double3.Dot(d, w);
            }
            else
            {
                double dw = double3.Dot(d, w);
                double du1 = double3.Dot(d, u); // d is unit length
                double denom = uu - du1 * du1;
                // A parallel ray starts at t = 0 and the clamp on s picks the end. Example:
                // o=(0,0,0), d=(0,0,1), a=(1,0,5), b=(1,0,7) gives s=-2.5, clamped to 0 with t=5,
                // for a distance of 1.
                t = denom > 1e-12 ? (du1 * du - dw * uu) / denom : 0.0;
                if (t < 0.0)
                    t = 0.0;

                // When s is clamped, t is re-projected from that segment end: from a, t = -d·w;
                // from b, t = d·u - d·w.
                s = (du1 * t + du) / uu;
                if (s < 0.0)
                {
                    s = 0.0;
                    t = -dw;
                }
                else if (s > 1.0)
                {
                    s = 1.0;
                    t = du1 - dw;
                }
            }

            // Keeps the ray point at or in front of the origin.
            if (t < 0.0)
                t = 0.0;

            segPoint = a + u * s;
            rayT = t;
            double3 rayPoint = o + d * t;
            return (segPoint - rayPoint).Length();
        }

        /*----------------------- history (input events) -----------------------*/
        private void EnqueueRemove(FuelLink link) => InputEvents.FuelLinkChangeBuffer.Add(new InputEvents.FuelLinkChangeData { Operation = InputEvents.FuelLinkOp.Remove, PartTree = _tree, Link = link });

        /// <summary>
        /// The panel never mutates links directly; its changes go through the input-event buffer.
        /// </summary>
        private void EnqueueSetEnabled(FuelLink link, bool enabled) => InputEvents.FuelLinkChangeBuffer.Add(new InputEvents.FuelLinkChangeData { Operation = InputEvents.FuelLinkOp.SetEnabled, PartTree = _tree, Link = link, Enabled = enabled });

        private void EnqueueSetFlow(FuelLink link, FuelLinkFlow flow) => InputEvents.FuelLinkChangeBuffer.Add(new InputEvents.FuelLinkChangeData { Operation = InputEvents.FuelLinkOp.SetFlow, PartTree = _tree, Link = link, Flow = flow });

        /*--------------------------- rendering ---------------------------*/

        /// <summary>
        /// A part's tube endpoint: the anchor of its <see cref="FuelPort"/>, or the part position when it has none.
        /// </summary>
        public static double3 GetTubeEndpointAsmb(Part part)
        {
            FuelPort? port = FuelPort.GetForPart(part);
            return port is not null ? port.GetAnchorVehicleAsmb() : part.PositionVehicleAsmb;
        }

        private static MeshReference _arrowMesh;

        // Tube textures.
        private static TextureReference _tubeAlbedo;
        private static TextureReference _tubeNormal;
        private static TextureReference _tubePbr;

        /// <summary>
        /// Adds one arrowhead at <paramref name="fraction"/> along the spline samples, pointing in the flow
        /// direction and scaled by <paramref name="scale"/>.
        /// </summary>
        private static void AddArrowAlongSpline(
            ReadOnlySpan<SplineRenderer.TRSComponents> samples,
            float fraction, bool flowForward, double scale, float4 color,
            in GenericMeshRenderer.PerDrawData perDrawData, Viewport viewport, int frameIndex)
        {
            // samples must not be empty, because with length 0 the clamp bounds would be 0 and -1.
            // Example: fraction 0.5 with 25 samples gives index 12.
            int index = Math.Clamp((int)MathF.Round(fraction * (samples.Length - 1)), 0, samples.Length - 1);
            SplineRenderer.TRSComponents sample = samples[index];
            float3 along = Float3Ex.Transform(float3.UnitZ, sample.Rotation);
            float3 up = Float3Ex.Transform(float3.UnitX, sample.Rotation);
            float3 forward = flowForward ? along : -along;
            double3 position64 = new(sample.Position.X, sample.Position.Y, sample.Position.Z);
            double3 points64 = new(forward.X, forward.Y, forward.Z);
            double3 upPartAsmb = new(up.X, up.Y, up.Z);

            // The mesh's local Z maps to the negated flow direction. axisY is divided by scale
            // once because the cross product of two scaled axes carries scale squared.
            double3 axisX = -points64 * scale;
            double3 axisZ = upPartAsmb * scale;
            double3 axisY = double3.Cross(axisX, axisZ) / scale;
            // Offsets by the mesh's centre, so the mesh point at z = ARROW_MESH_CENTER_Z lands
            // exactly on the sample.
            double3 origin = position64 - ARROW_MESH_CENTER_Z * axisX;
            double4x4 arrowModel = new(
                axisZ.X, axisZ.Y, axisZ.Z, 0,
                axisY.X, axisY.Y, axisY.Z, 0,
                axisX.X, axisX.Y, axisX.Z, 0,
                origin.X, origin.Y, origin.Z, 1);
            GenericMeshRenderer.AddInstance(_arrowMesh, new GenericMeshRenderer.InstanceData
            {
                ModelMatrix = float4x4.Pack(ref arrowModel),
                Color = color
            }, perDrawData, viewport, frameIndex);
        }

        public static readonly float4 TubeColorEnabled = new(0.070f, 0.070f, 0.075f, 0.0f); // Black
        public static readonly float4 TubeColorDisabled = new(0.160f, 0.025f, 0.025f, 0.0f); // Dark red
        public static readonly float4 ArrowColorEnabled = new(0.8f, 0.8f, 0.85f, 1.0f); // White-ish
        public static readonly float4 ArrowColorDisabled = new(0.55f, 0.120f, 0.120f, 1.0f); // Dark red

        /* ------------------------------ UI ------------------------------ */

        public void DrawFuelLinksSection(ImGuiTreeNodeFlags sectionFlags)
        {
            // The ### suffix keeps the ImGui ID unique per tree root while the label stays the
            // same. Root must be non-null here.
            ImString headerText = $"Fuel Lines###FuelLines{_tree.Root!.InstanceId}";
            if (!ImGui.CollapsingHeader(headerText, sectionFlags))
                return;

            for (int i = 0; i < _links.Count; i++)
            {
                FuelLink link = _links[i];

                bool enabled = link.Enabled;
                // Row IDs use the list index, so removing a link shifts the IDs of later rows.
                ImString idOn = $"###fuellinkon{i}";
                if (ImGui.Checkbox(idOn, ref enabled))
                    EnqueueSetEnabled(link, enabled);

                ImGui.SameLine();

                string flowText = link.Flow switch
                {
                    FuelLinkFlow.AToB => "->",
                    FuelLinkFlow.BToA => "<-",
                    _ => "<->"
                };

                ImString idDir = $"{flowText}###fuellinkflow{i}";
                if (ImGui.Button(idDir))
                {
                    // Cycles AToB, BToA, Both, then back to AToB. Any other value goes to AToB.
                    FuelLinkFlow next = link.Flow switch
                    {
                        FuelLinkFlow.AToB => FuelLinkFlow.BToA,
                        FuelLinkFlow.BToA => FuelLinkFlow.Both,
                        _ => FuelLinkFlow.AToB
                    };
                    EnqueueSetFlow(link, next);
                }
                if (ImGuiDorderenEx.IsItemHovered())
                    ImGui.SetTooltip("Direction fuel is allowed to flow. Click to cycle."u8);

                ImGui.SameLine();

                ImString pairText = $"{link.PartA.DisplayName}-{link.PartA.InstanceId} to {link.PartB.DisplayName}-{link.PartB.InstanceId}";
                ImGui.Text(pairText);
                if (ImGuiDorderenEx.IsItemHovered())
                {
                    _tree.HighlightForResources(link.PartA);
                    _tree.HighlightForResources(link.PartB);
                }

                ImGui.SameLine();

                ImString idDel = $"X###fuellinkdel{i}";
                if (ImGui.Button(idDel))
                    EnqueueRemove(link);
            }
        }
    }
}
