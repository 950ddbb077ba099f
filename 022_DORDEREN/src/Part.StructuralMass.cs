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

        /// <summary>
        /// The part that carries this one's structure: its full part, or for a part attached
        /// internally the first host up the tree that is not itself inside another.
        /// </summary>
        public Part StructuralPart
        {
            get
            {
                var part = FullPart;
                while (part.IsAttachedInternal && part.TreeParent is { } host)
                    part = host.FullPart;
                return part;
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
        /// Recomputes this part's InertMass module from its templates and inert-mass modules (a
        /// chute's canopy, a shield) at its current scale. Returns whether the mass properties
        /// changed, so the caller refreshes the tree's static mass only then; a part without the
        /// module has nothing to recompute.
        /// </summary>
        public bool RecomputeInertMass()
        {
            if (InertMass is not { } inert)
                return false;

            var recomputed = InertMass.ComputeTotalAsmb(this, new ScaleFactors(ScaleTotal), out _);
            var old = inert.MassPropertiesAsmb;
            var oldInertia = old.Props.Inertia;
            var newInertia = recomputed.Props.Inertia;
            if (old.Props.Mass == recomputed.Props.Mass && old.Offset == recomputed.Offset &&
                oldInertia.XX == newInertia.XX && oldInertia.YX == newInertia.YX && oldInertia.YY == newInertia.YY &&
                oldInertia.ZX == newInertia.ZX && oldInertia.ZY == newInertia.ZY && oldInertia.ZZ == newInertia.ZZ)
                return false;

            inert.MassPropertiesAsmb = recomputed;
            return true;
        }

        /// <summary>
        /// The contact pressure, in pascals, this part withstands before failing. Parts author none,
        /// so it is derived from the part's inert mass over its collider volume.
        /// </summary>
        public double CrashTolerancePascals =>
            PartStructuralLimits.ResolveCrashTolerance(double.NaN, ComputeSubtreeInertMass(), ColliderVolumeCubicMetres);
    }
}
