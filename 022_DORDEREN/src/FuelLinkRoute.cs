using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN
{
    /*
    * Per-link route: waypoints stored relative to their anchor parts, plus the spline samples built
    * from them for rendering.
    */
    public sealed class FuelLinkRoute
    {
        /// <summary>PartA anchor, user nodes, and PartB.</summary>
        public const int MaxWaypoints = 64;
        /// <summary>
        /// Two of the waypoint slots are the PartA and PartB endpoints.
        /// </summary>
        public const int MaxUserNodes = MaxWaypoints - 2;
        public readonly struct Waypoint
        {
            public readonly Part Anchor;
            public readonly double3 OffsetPartAsmb;

            public Waypoint(Part anchor, double3 offsetPartAsmb)
            {
                Anchor = anchor;
                OffsetPartAsmb = offsetPartAsmb;
            }

            public double3 ResolveVehicleAsmb() => Double3Ex.Transform(OffsetPartAsmb, Anchor.MatrixAsmb2VehicleAsmb);
        }

        private readonly System.Collections.Generic.List<Waypoint> _waypoints = [];
        private SplineRenderer.TRSComponents[] _samplesAsmb = [];
        /// <summary>
        /// Sized to MaxWaypoints so the resolved points copy in without reallocation. Compute never
        /// exceeds that count.
        /// </summary>
        private readonly float3[] _lastResolvedAsmb = new float3[MaxWaypoints];
        private int _lastResolvedCount = -1;
        /// <summary>
        /// MaxValue means no frame has been sampled yet. Compute resets it so the next call
        /// resamples.
        /// </summary>
        private ulong _samplesFrame = ulong.MaxValue;
        private int _sampleCount;
        private const float ResolveEpsilonSq = 1e-8f;

        public int WaypointCount => _waypoints.Count;
        public double3 ResolveWaypoint(int index) => _waypoints[index].ResolveVehicleAsmb();

        /// <summary>Render samples for this frame. Valid until this route is sampled or computed again.</summary>
        public System.ReadOnlySpan<SplineRenderer.TRSComponents> EnsureSamples(ulong frameCount)
        {
            /*
             * Samples are cached per frame, so repeated calls in the same frame reuse the same buffer.
             */
            if (_samplesFrame == frameCount)
                return _samplesAsmb.AsSpan(0, _sampleCount);
            _samplesFrame = frameCount;

            int count = _waypoints.Count;
            if (count < 2)
            {
                _lastResolvedCount = -1;
                _sampleCount = 0;
                return default;
            }

            // The stack allocation is bounded by MaxWaypoints (64).
            Span<float3> resolved = stackalloc float3[count];
            bool dirty = count != _lastResolvedCount;
            for (int i = 0; i < count; i++)
            {
                double3 point = _waypoints[i].ResolveVehicleAsmb();
                float3 value = new((float)point.X, (float)point.Y, (float)point.Z);
                resolved[i] = value;
                // Resampling happens only when a waypoint moves more than 1e-4, the square root of
                // the epsilon, or when the count changes.
                if (!dirty && (value - _lastResolvedAsmb[i]).LengthSquared() > ResolveEpsilonSq)
                    dirty = true;
            }

            if (dirty)
            {
                // The sample count follows the length of the waypoint polyline.
                float length = 0f;
                for (int i = 1; i < count; i++)
                    length += (resolved[i] - resolved[i - 1]).Length();

                // Example: a 3 m polyline gives ceil(60)+1 = 61 samples. Anything up to 1.15 m
                // gets 24, and anything over 12.7 m gets 256.
                int samples = Math.Clamp((int)MathF.Ceiling(length / FuelLinkList.TUBE_METRES_PER_RING) + 1,
                    FuelLinkList.TUBE_MIN_RINGS, 256);
                // The buffer only grows; callers see a span sliced to _sampleCount.
                if (_samplesAsmb.Length < samples)
                    _samplesAsmb = new SplineRenderer.TRSComponents[samples];

                SplineCurve.BuildSamples(resolved, _samplesAsmb.AsSpan(0, samples));
                resolved.CopyTo(_lastResolvedAsmb);
                _lastResolvedCount = count;
                _sampleCount = samples;
            }

            return _samplesAsmb.AsSpan(0, _sampleCount);
        }

        /// <summary>
        /// Rebuilds the waypoints from the link: the two tube endpoints and the user nodes, each stored
        /// relative to its anchor part so the route follows the parts when they move.
        /// </summary>
        public void Compute(FuelLink link)
        {
            _waypoints.Clear();
            _lastResolvedCount = -1;
            _samplesFrame = ulong.MaxValue;

            Part partA = link.PartA;
            Part partB = link.PartB;

            _waypoints.Add(MakeWaypoint(partA, FuelLinkList.GetTubeEndpointAsmb(partA)));
            System.Collections.Generic.List<double3> nodes = link.UserNodeOffsetsPartA;
            // One slot is kept for PartB, so at most MaxUserNodes nodes are used.
            for (int i = 0; i < nodes.Count && _waypoints.Count < MaxWaypoints - 1; i++)
                _waypoints.Add(new Waypoint(partA, nodes[i]));
            _waypoints.Add(MakeWaypoint(partB, FuelLinkList.GetTubeEndpointAsmb(partB)));
        }

        private static Waypoint MakeWaypoint(Part anchor, double3 vehicleAsmb)
        {
            // Converts into the anchor's local frame. ResolveVehicleAsmb multiplies by the same
            // matrix to get back.
            double4x4.Invert(anchor.MatrixAsmb2VehicleAsmb, out double4x4 inverse);
            return new Waypoint(anchor, Double3Ex.Transform(vehicleAsmb, inverse));
        }
    }
}
