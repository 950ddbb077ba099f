using Ellatix.Numerics;
using DORDEREN.Deformation;

namespace DORDEREN;

public partial class FxDeformation
{
    public sealed partial class VehicleDents
    {
        /// <summary>
        /// Rebuilds the rollup once per frame: every deformation module's published dents, moved
        /// from its part's frame into the vehicle's assembly frame, one group per part with a
        /// bounding sphere, the bounding sphere over all of them, and a content hash as
        /// <see cref="Version"/> so consumers can tell when the dents changed.
        /// </summary>
        public void EnsureBuilt(PartTree tree, ulong frameCount)
        {
            if (_builtFrame == frameCount)
                return;
            _builtFrame = frameCount;

            _dents.Clear();
            _groups.Clear();

            if (TryGetFrom(tree.States, out var states))
            {
                foreach (var module in tree.Modules.Get<FxDeformation>())
                {
                    ref readonly var state = ref states.States[module.StatesIdx];
                    if (state.Count <= 0)
                        continue;

                    var part = module.Parent;
                    var asmb2Vehicle = part.Asmb2VehicleAsmb;
                    var positionVehicle = part.PositionVehicleAsmb;
                    var first = _dents.Count;
                    var count = Math.Min(state.Count, MaxDentsCeiling);
                    var sum = float3.Zero;
                    for (var i = 0; i < count; i++)
                    {
                        var dent = state.Get(i);
                        dent.Center = (float3)(Double3Ex.Transform((double3)dent.Center, asmb2Vehicle) + positionVehicle);
                        dent.Direction = (float3)Double3Ex.Transform((double3)dent.Direction, asmb2Vehicle);
                        _dents.Add(dent);
                        sum += dent.Center;
                    }

                    var center = sum / count;
                    var radius = 0f;
                    for (var i = first; i < _dents.Count; i++)
                        radius = MathF.Max(radius, float3.Distance(center, _dents[i].Center) + _dents[i].Radius);
                    _groups.Add(new Group(center, radius * UNION_REJECT_SLACK, first, count));
                }
            }

            var hash = 0UL;
            foreach (var dent in Dents)
                hash = CombineDent(hash, in dent);
            Version = hash;

            if (_groups.Count == 0)
            {
                UnionCenter = float3.Zero;
                UnionRadius = 0f;
                return;
            }

            var unionSum = float3.Zero;
            foreach (var group in _groups)
                unionSum += group.Center;
            var unionCenter = unionSum / _groups.Count;
            var unionRadius = 0f;
            foreach (var group in _groups)
                unionRadius = MathF.Max(unionRadius, float3.Distance(unionCenter, group.Center) + group.Radius);

            UnionCenter = unionCenter;
            // The slack keeps rounding from rejecting a mesh that just touches the outermost dent.
            UnionRadius = unionRadius * UNION_REJECT_SLACK;
        }
    }
}
