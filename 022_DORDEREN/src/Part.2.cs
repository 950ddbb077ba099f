using Ellatix.Numerics;

namespace DORDEREN
{
    public partial class Part
    {
        /// <summary>
        /// Whether this part hangs from its tree parent through an internal connector (on either end
        /// of the joint), so it sits inside the parent rather than bearing loads of its own.
        /// </summary>
        public bool IsAttachedInternal
        {
            get
            {
                var full = FullPart;
                if (full.TreeParent is not { } parent)
                    return false;

                foreach (var connection in full.Connections)
                {
                    if (!ReferenceEquals(connection.OtherPart(full), parent))
                        continue;

                    for (var i = 0; i < 2; i++)
                    {
                        if (connection.Connectors[i] is Connector { } connector && (connector.Flags & Connector.Flag.Internal) != 0)
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>The inert mass, in kilograms, of this part and its sub-parts.</summary>
        public float ComputeSubtreeInertMass()
        {
            var mass = 0f;
            foreach (var inert in SubtreeModules.Get<InertMass>())
                mass += inert.MassPropertiesAsmb.Props.Mass;
            return mass;
        }

        /// <summary>
        /// The summed volume of this part's and its sub-parts' colliders. A part with a shape that
        /// does not know its volume (a mesh hull) or no collider at all falls back to the volume of
        /// its part-space bounding box.
        /// </summary>
        public double ColliderVolumeCubicMetres
        {
            get
            {
                var volume = 0.0;
                foreach (var collider in SubtreeModules.Get<ColliderModule>())
                {
                    var colliderVolume = collider.VolumeCubicMetres;
                    if (!double.IsFinite(colliderVolume))
                    {
                        volume = 0.0;
                        break;
                    }

                    volume += colliderVolume;
                }

                if (volume > 0.0)
                    return volume;

                var box = BoundingBoxPartAsmb;
                return PartStructuralLimits.BoundingBoxVolume(box.Min, box.Max);
            }
        }

        /// <summary>
        /// The contact pressure, in pascals, this part withstands before failing. Parts author none,
        /// so it is derived from the part's inert mass over its collider volume.
        /// </summary>
        public double CrashTolerancePascals =>
            PartStructuralLimits.ResolveCrashTolerance(double.NaN, ComputeSubtreeInertMass(), ColliderVolumeCubicMetres);
    }
}
