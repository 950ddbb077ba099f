// Stand-in for the BepuPhysics callback interfaces, collidable references and contact manifolds
// (BepuPhysics is served by no package registry): only the members the game implements or reads.
using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Constraints;
using BepuUtilities;
using BepuUtilities.Memory;

namespace BepuPhysics.Collidables
{
    public enum CollidableMobility
    {
        Dynamic = 0,
        Kinematic = 1,
        Static = 2,
    }

    /// <summary>A body or static handle with its mobility packed in the top two bits.</summary>
    public readonly record struct CollidableReference
    {
        public readonly uint Packed;

        internal CollidableReference(CollidableMobility mobility, BodyHandle handle) => Packed = ((uint)mobility << 30) | (uint)handle.Value;

        internal CollidableReference(StaticHandle handle) => Packed = ((uint)CollidableMobility.Static << 30) | (uint)handle.Value;

        public CollidableMobility Mobility => (CollidableMobility)(Packed >> 30);
        public BodyHandle BodyHandle => new((int)(Packed & 0x3FFFFFFF));
        public StaticHandle StaticHandle => new((int)(Packed & 0x3FFFFFFF));
    }
}

namespace BepuPhysics.CollisionDetection
{
    public readonly record struct CollidablePair(CollidableReference A, CollidableReference B);

    public struct PairMaterialProperties
    {
        public float FrictionCoefficient;
        public float MaximumRecoveryVelocity;
        public SpringSettings SpringSettings;
    }

    public struct ConstraintCache
    {
        public ConstraintHandle ConstraintHandle;
    }

    /// <summary>Contacts with offsets from collidable A's position and normals pointing from B to A.</summary>
    public interface IContactManifold<TManifold> where TManifold : unmanaged, IContactManifold<TManifold>
    {
        int Count { get; }
        Vector3 GetOffset(int contactIndex);
        Vector3 GetNormal(int contactIndex);
        float GetDepth(int contactIndex);
    }

    /// <summary>Up to four contacts of one convex pair, sharing one normal.</summary>
    public struct ConvexContactManifold : IContactManifold<ConvexContactManifold>
    {
        internal const int CAPACITY = 4;
        public int Count;
        public Vector3 Normal;
        internal ConvexContacts Items;

        readonly int IContactManifold<ConvexContactManifold>.Count => Count;
        public readonly Vector3 GetOffset(int contactIndex) => Items[contactIndex].Offset;
        public readonly Vector3 GetNormal(int contactIndex) => Normal;
        public readonly float GetDepth(int contactIndex) => Items[contactIndex].Depth;

        internal struct ConvexContact
        {
            public Vector3 Offset;
            public float Depth;
        }

        [InlineArray(CAPACITY)]
        internal struct ConvexContacts
        {
            private ConvexContact _first;
        }
    }

    /// <summary>The contacts of a compound or mesh pair's child pairs, the deepest eight kept.</summary>
    internal struct NonconvexContactManifold : IContactManifold<NonconvexContactManifold>
    {
        /// <summary>
        /// Eight contacts are kept here, each with its own normal, and once full a new contact only
        /// replaces the shallowest. The nonconvex manifold in BepuPhysics holds at most four
        /// contacts, picked by its own reduction rather than by depth alone.
        /// </summary>
        internal const int CAPACITY = 8;
        public int Count;
        internal Contacts Items;

        readonly int IContactManifold<NonconvexContactManifold>.Count => Count;
        public readonly Vector3 GetOffset(int contactIndex) => Items[contactIndex].Offset;
        public readonly Vector3 GetNormal(int contactIndex) => Items[contactIndex].Normal;
        public readonly float GetDepth(int contactIndex) => Items[contactIndex].Depth;

        internal void Add(in ConvexContactManifold convex)
        {
            for (var i = 0; i < convex.Count; i++)
            {
                Add(convex.GetOffset(i), convex.Normal, convex.GetDepth(i));
            }
        }

        private void Add(Vector3 offset, Vector3 normal, float depth)
        {
            var slot = Count;
            if (Count == CAPACITY)
            {
                slot = 0;
                for (var i = 1; i < CAPACITY; i++)
                {
                    slot = Items[i].Depth < Items[slot].Depth ? i : slot;
                }

                if (Items[slot].Depth >= depth)
                {
                    return;
                }
            }
            else
            {
                Count++;
            }

            Items[slot] = new NonconvexContact { Offset = offset, Normal = normal, Depth = depth };
        }

        internal struct NonconvexContact
        {
            public Vector3 Offset;
            public Vector3 Normal;
            public float Depth;
        }

        [InlineArray(CAPACITY)]
        internal struct Contacts
        {
            private NonconvexContact _first;
        }
    }

    /// <summary>The game's narrow-phase policy: which pairs collide and with what material.</summary>
    public interface INarrowPhaseCallbacks
    {
        void Initialize(Simulation simulation);
        bool AllowContactGeneration(int workerIndex, CollidableReference a, CollidableReference b, ref float speculativeMargin);
        bool AllowContactGeneration(int workerIndex, CollidablePair pair, int childIndexA, int childIndexB);

        bool ConfigureContactManifold<TManifold>(int workerIndex, CollidablePair pair, ref TManifold manifold, out PairMaterialProperties pairMaterial)
            where TManifold : unmanaged, IContactManifold<TManifold>;

        bool ConfigureContactManifold(int workerIndex, CollidablePair pair, int childIndexA, int childIndexB, ref ConvexContactManifold manifold);
    }
}

namespace BepuPhysics
{
    /// <summary>This stand-in integrates angular velocity without gyroscopic terms whatever the mode.</summary>
    public enum AngularIntegrationMode
    {
        Nonconserving = 0,
        ConserveMomentum = 1,
        ConserveMomentumWithGyroscopicTorque = 2,
    }

    /// <summary>Not filled by this stand-in.</summary>
    public struct BodyInertiaWide
    {
    }

    public struct BodyVelocityWide
    {
        public Vector3Wide Linear;
        public Vector3Wide Angular;
    }

    /// <summary>The game's velocity integration, called each substep for bundles of bodies.</summary>
    public interface IPoseIntegratorCallbacks
    {
        bool IntegrateVelocityForKinematics { get; }
        void Initialize(Simulation simulation);
        void PrepareForIntegration(float dt);

        void IntegrateVelocity(Vector<int> bodyIndices, Vector3Wide position, QuaternionWide orientation, BodyInertiaWide localInertia,
            Vector<int> integrationMask, int workerIndex, Vector<float> dt, ref BodyVelocityWide velocity);
    }

    /// <summary>Callers pass null: this stand-in always predicts bounds, detects, then solves.</summary>
    public interface ITimestepper
    {
    }

    /// <summary>A per-body value addressed by body handle.</summary>
    public sealed class CollidableProperty<T> where T : unmanaged
    {
        private T[] _values = new T[16];

        /// <summary>
        /// Both arguments are ignored. Values sit in a managed array that grows on access past its
        /// end: handle 20 with 16 slots grows it to Max(21, 32) = 32. BepuPhysics instead takes
        /// this buffer from the pool and sizes it from the simulation's bodies.
        /// </summary>
        public CollidableProperty(Simulation simulation, BufferPool pool)
        {
        }

        public ref T this[BodyHandle handle]
        {
            get
            {
                if (handle.Value >= _values.Length)
                {
                    Array.Resize(ref _values, Math.Max(handle.Value + 1, _values.Length * 2));
                }

                return ref _values[handle.Value];
            }
        }
    }
}

namespace BepuPhysics.Constraints
{
    /// <summary>A soft constraint's stiffness and damping.</summary>
    public struct SpringSettings
    {
        internal float Frequency;
        internal float DampingRatio;

        /// <summary>
        /// The raw frequency and damping ratio are stored as given. BepuPhysics' SpringSettings
        /// instead stores the angular frequency (2π times the frequency) and twice the damping
        /// ratio.
        /// </summary>
        public SpringSettings(float frequency, float dampingRatio)
        {
            Frequency = frequency;
            DampingRatio = dampingRatio;
        }
    }

    public interface ITwoBodyConstraintDescription<TDescription> where TDescription : unmanaged, ITwoBodyConstraintDescription<TDescription>
    {
        /// <summary>
        /// GetDistanceLimits has no counterpart in BepuPhysics' ITwoBodyConstraintDescription. Here
        /// it is how a distance description hands over its range and spring.
        /// </summary>
        internal void GetDistanceLimits(out float minimum, out float maximum, out SpringSettings springSettings);
    }

    /// <summary>Keeps the distance between two body centres at a target.</summary>
    public struct CenterDistanceConstraint : ITwoBodyConstraintDescription<CenterDistanceConstraint>
    {
        public float TargetDistance;
        public SpringSettings SpringSettings;

        readonly void ITwoBodyConstraintDescription<CenterDistanceConstraint>.GetDistanceLimits(out float minimum, out float maximum, out SpringSettings springSettings)
        {
            minimum = maximum = TargetDistance;
            springSettings = SpringSettings;
        }
    }

    /// <summary>Keeps the distance between two body centres within a range.</summary>
    public struct CenterDistanceLimit : ITwoBodyConstraintDescription<CenterDistanceLimit>
    {
        public float MinimumDistance;
        public float MaximumDistance;
        public SpringSettings SpringSettings;

        readonly void ITwoBodyConstraintDescription<CenterDistanceLimit>.GetDistanceLimits(out float minimum, out float maximum, out SpringSettings springSettings)
        {
            minimum = MinimumDistance;
            maximum = MaximumDistance;
            springSettings = SpringSettings;
        }
    }
}
