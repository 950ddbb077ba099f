// Stand-in for BepuPhysics' narrow phase and contact constraints (BepuPhysics is served by no
// package registry): only the members the game calls. Every pair whose bounds overlap is tested
// child by child; each convex child pair gives one normal, found with GJK and EPA on the
// shapes' support points, then widened to a patch of up to four contacts.
using System.Numerics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuUtilities;

namespace BepuPhysics.CollisionDetection
{
    /// <summary>Last detection's constraint for each pair.</summary>
    public sealed class PairCache
    {
        public Dictionary<CollidablePair, ConstraintCache> Mapping = new();
    }

    public sealed class NarrowPhase
    {
        public PairCache PairCache { get; } = new();
        private readonly Simulation _simulation;
        private readonly List<Child> _childrenA = new();
        private readonly List<Child> _childrenB = new();
        private readonly List<int> _leaves = new();

        internal NarrowPhase(Simulation simulation) => _simulation = simulation;

        public void Clear()
        {
            PairCache.Mapping.Clear();
            _simulation.Solver.ReplaceContacts(new List<ContactConstraint>());
        }

        internal void Detect(float dt)
        {
            var set = _simulation.Bodies.ActiveSet;
            var statics = _simulation.Statics;
            var contacts = new List<ContactConstraint>();
            var mapping = new Dictionary<CollidablePair, ConstraintCache>();
            for (var i = 0; i < set.Count; i++)
            {
                if (!set.Collidables[i].Shape.Exists)
                {
                    continue;
                }

                var dynamicA = !set.IsKinematic(i);
                var a = new CollidableReference(dynamicA ? CollidableMobility.Dynamic : CollidableMobility.Kinematic, set.IndexToHandle[i]);
                var bodyA = new Side(set.Collidables[i].Shape, set.MotionStates[i].Pose, set.MotionStates[i].Velocity.Linear, set.Bounds[i], set.SpeculativeMargins[i]);
                for (var j = i + 1; j < set.Count; j++)
                {
                    var dynamicB = !set.IsKinematic(j);
                    if (set.Collidables[j].Shape.Exists && (dynamicA || dynamicB) && Shapes.Overlaps(bodyA.Bounds.Min, bodyA.Bounds.Max, set.Bounds[j].Min, set.Bounds[j].Max))
                    {
                        var b = new CollidableReference(dynamicB ? CollidableMobility.Dynamic : CollidableMobility.Kinematic, set.IndexToHandle[j]);
                        TestPair(a, bodyA, b, new Side(set.Collidables[j].Shape, set.MotionStates[j].Pose, set.MotionStates[j].Velocity.Linear, set.Bounds[j], set.SpeculativeMargins[j]),
                            dt, contacts, mapping);
                    }
                }

                for (var s = 0; dynamicA && s < statics.Count; s++)
                {
                    if (Shapes.Overlaps(bodyA.Bounds.Min, bodyA.Bounds.Max, statics.Bounds[s].Min, statics.Bounds[s].Max))
                    {
                        TestPair(a, bodyA, new CollidableReference(statics.IndexToHandle[s]),
                            new Side(statics.Shapes[s], statics.Poses[s], Vector3.Zero, statics.Bounds[s], float.MaxValue), dt, contacts, mapping);
                    }
                }
            }

            _simulation.Solver.ReplaceContacts(contacts);
            PairCache.Mapping = mapping;
        }

        private void TestPair(CollidableReference a, in Side sideA, CollidableReference b, in Side sideB, float dt,
            List<ContactConstraint> contacts, Dictionary<CollidablePair, ConstraintCache> mapping)
        {
            var margin = MathF.Min(MathF.Min(sideA.MaximumMargin, sideB.MaximumMargin), (sideA.Velocity - sideB.Velocity).Length() * dt);
            var callbacks = _simulation.Callbacks;
            if (!callbacks.AllowContactGeneration(a, b, ref margin))
            {
                return;
            }

            var pair = new CollidablePair(a, b);
            PairMaterialProperties material;
            var contact = new ContactConstraint { A = a.BodyHandle, BIsBody = b.Mobility != CollidableMobility.Static, B = b.BodyHandle, Static = b.StaticHandle };
            if (sideA.Shape.Type < 6 && sideB.Shape.Type < 6)
            {
                ConvexCollider.Collide(Convex(sideA.Shape), sideA.Pose, Convex(sideB.Shape), sideB.Pose, margin, sideA.Pose.Position, out var manifold);
                if (!callbacks.ConfigureContactManifold(pair, ref manifold, out material) || manifold.Count == 0)
                {
                    return;
                }

                for (var i = 0; i < manifold.Count; i++)
                {
                    contact.Add(manifold.GetOffset(i), manifold.Normal, manifold.GetDepth(i));
                }
            }
            else
            {
                Gather(sideA.Shape, sideA.Pose, sideB.Bounds, margin, _childrenA);
                Gather(sideB.Shape, sideB.Pose, sideA.Bounds, margin, _childrenB);
                NonconvexContactManifold manifold = default;
                foreach (var childA in _childrenA)
                {
                    foreach (var childB in _childrenB)
                    {
                        if (!Shapes.Overlaps(childA.Min, childA.Max, childB.Min, childB.Max) || !callbacks.AllowContactGeneration(pair, childA.Index, childB.Index))
                        {
                            continue;
                        }

                        ConvexCollider.Collide(childA.Shape, childA.Pose, childB.Shape, childB.Pose, margin, sideA.Pose.Position, out var convex);
                        if (convex.Count > 0 && callbacks.ConfigureContactManifold(pair, childA.Index, childB.Index, ref convex) && convex.Count > 0)
                        {
                            manifold.Add(convex);
                        }
                    }
                }

                if (!callbacks.ConfigureContactManifold(pair, ref manifold, out material) || manifold.Count == 0)
                {
                    return;
                }

                for (var i = 0; i < manifold.Count; i++)
                {
                    contact.Add(manifold.GetOffset(i), manifold.GetNormal(i), manifold.GetDepth(i));
                }
            }

            contact.Material = material;
            // A handle is drawn for every pair on every detection, even for a pair that persists.
            // BepuPhysics keeps a persisting pair's constraint, and its handle, while that pair's
            // constraint type stays the same.
            contact.Handle = _simulation.Solver.NextHandle();
            contacts.Add(contact);
            mapping[pair] = new ConstraintCache { ConstraintHandle = contact.Handle };
        }

        /// <summary>The convex pieces of a shape at a pose whose bounds, grown by the margin, overlap the other side's bounds.</summary>
        private void Gather(TypedIndex shape, in RigidPose pose, in BoundingBox other, float margin, List<Child> children)
        {
            children.Clear();
            var shapes = _simulation.Shapes;
            switch (shape.Type)
            {
                case 6:
                    var compoundChildren = shapes.GetShape<Compound>(shape.Index).Children;
                    for (var i = 0; i < compoundChildren.Length; i++)
                    {
                        AddChild(i, compoundChildren[i].ShapeIndex, pose.Compose(compoundChildren[i].LocalPose), other, margin, children);
                    }

                    break;
                case 7:
                    ref var bigCompound = ref shapes.GetShape<BigCompound>(shape.Index);
                    ToLocalBounds(other, pose, margin, out var min, out var max);
                    _leaves.Clear();
                    bigCompound.Tree.GetOverlaps(min, max, _leaves);
                    foreach (var leaf in _leaves)
                    {
                        AddChild(leaf, bigCompound.Children[leaf].ShapeIndex, pose.Compose(bigCompound.Children[leaf].LocalPose), other, margin, children);
                    }

                    break;
                case 8:
                    ref var mesh = ref shapes.GetShape<Mesh>(shape.Index);
                    ToLocalBounds(other, pose, margin, out min, out max);
                    for (var i = 0; i < mesh.Triangles.Length; i++)
                    {
                        var triangle = mesh.GetTriangle(i);
                        if (Shapes.Overlaps(Vector3.Min(triangle.A, Vector3.Min(triangle.B, triangle.C)), Vector3.Max(triangle.A, Vector3.Max(triangle.B, triangle.C)), min, max))
                        {
                            Shapes.ConvexBounds(triangle, pose, out var triangleMin, out var triangleMax);
                            children.Add(new Child(i, triangle, pose, triangleMin - new Vector3(margin), triangleMax + new Vector3(margin)));
                        }
                    }

                    break;
                default:
                    AddChild(0, shape, pose, other, margin, children);
                    break;
            }
        }

        private void AddChild(int index, TypedIndex shape, in RigidPose pose, in BoundingBox other, float margin, List<Child> children)
        {
            _simulation.Shapes.ConvexBounds(shape, pose, out var min, out var max);
            min -= new Vector3(margin);
            max += new Vector3(margin);
            if (Shapes.Overlaps(min, max, other.Min, other.Max))
            {
                children.Add(new Child(index, Convex(shape), pose, min, max));
            }
        }

        /// <summary>The bounds, in a pose's local frame, of a world box grown by the margin.</summary>
        private static void ToLocalBounds(in BoundingBox world, in RigidPose pose, float margin, out Vector3 min, out Vector3 max)
        {
            var inverse = Quaternion.Conjugate(pose.Orientation);
            var center = Vector3.Transform((world.Min + world.Max) * 0.5f - pose.Position, inverse);
            var half = (world.Max - world.Min) * 0.5f + new Vector3(margin);
            var extent = Vector3.Abs(Vector3.Transform(new Vector3(half.X, 0, 0), inverse)) +
                         Vector3.Abs(Vector3.Transform(new Vector3(0, half.Y, 0), inverse)) +
                         Vector3.Abs(Vector3.Transform(new Vector3(0, 0, half.Z), inverse));
            min = center - extent;
            max = center + extent;
        }

        private IConvexShape Convex(TypedIndex shape)
        {
            var shapes = _simulation.Shapes;
            return shape.Type switch
            {
                0 => shapes.GetShape<Sphere>(shape.Index),
                1 => shapes.GetShape<Capsule>(shape.Index),
                2 => shapes.GetShape<Box>(shape.Index),
                3 => shapes.GetShape<Triangle>(shape.Index),
                4 => shapes.GetShape<Cylinder>(shape.Index),
                _ => shapes.GetShape<ConvexHull>(shape.Index),
            };
        }

        private readonly record struct Side(TypedIndex Shape, RigidPose Pose, Vector3 Velocity, BoundingBox Bounds, float MaximumMargin);

        private readonly record struct Child(int Index, IConvexShape Shape, RigidPose Pose, Vector3 Min, Vector3 Max);
    }
}

namespace BepuPhysics
{
    /// <summary>The contacts of one pair: a normal impulse and a friction impulse per contact.</summary>
    internal sealed class ContactConstraint
    {
        private const int CAPACITY = NonconvexContactManifold.CAPACITY;
        public ConstraintHandle Handle;
        public BodyHandle A;
        public bool BIsBody;
        public BodyHandle B;
        public StaticHandle Static;
        public PairMaterialProperties Material;
        public float ImpulseMagnitude;
        private int _count;
        private readonly Vector3[] _offsets = new Vector3[CAPACITY];
        private readonly Vector3[] _normals = new Vector3[CAPACITY];
        private readonly float[] _depths = new float[CAPACITY];
        private readonly Vector3[] _offsetsB = new Vector3[CAPACITY];
        private readonly float[] _normalMass = new float[CAPACITY];
        private readonly float[] _targetVelocity = new float[CAPACITY];
        private readonly float[] _massScale = new float[CAPACITY];
        private readonly float[] _impulseScale = new float[CAPACITY];
        private readonly float[] _normalImpulse = new float[CAPACITY];
        private readonly Vector3[] _frictionImpulse = new Vector3[CAPACITY];
        private int _indexA;
        private int _indexB;

        public void Add(Vector3 offset, Vector3 normal, float depth)
        {
            _offsets[_count] = offset;
            _normals[_count] = normal;
            _depths[_count++] = depth;
        }

        public void Prepare(Solver solver, float h)
        {
            var positionA = solver.Motion(A, out _indexA).Pose.Position;
            var positionB = BIsBody ? solver.Motion(B, out _indexB).Pose.Position : solver.StaticPosition(Static);
            _indexB = BIsBody ? _indexB : -1;
            for (var i = 0; i < _count; i++)
            {
                _offsetsB[i] = positionA + _offsets[i] - positionB;
                // Accumulated impulses restart at zero on every Prepare. BepuPhysics warm-starts
                // contacts from the impulses accumulated for the same pair in the previous frame.
                _normalImpulse[i] = 0;
                _frictionImpulse[i] = Vector3.Zero;
                var mass = EffectiveMassInverse(solver, i, _normals[i]);
                _normalMass[i] = mass > 0 ? 1 / mass : 0;
                if (_depths[i] > 0)
                {
                    // Penetration is pushed out softly, never faster than the material allows.
                    Solver.Soften(Material.SpringSettings, h, out var biasRate, out _massScale[i], out _impulseScale[i]);
                    _targetVelocity[i] = MathF.Min(_depths[i] * biasRate, Material.MaximumRecoveryVelocity);
                }
                else
                {
                    // A gap may close within the substep but no further.
                    _targetVelocity[i] = _depths[i] / h;
                    _massScale[i] = 1;
                    _impulseScale[i] = 0;
                }
            }
        }

        public void Solve(Solver solver)
        {
            for (var i = 0; i < _count; i++)
            {
                var normal = _normals[i];
                var separating = Vector3.Dot(RelativeVelocity(solver, i), normal);
                var previous = _normalImpulse[i];
                _normalImpulse[i] = MathF.Max(0, previous + _massScale[i] * _normalMass[i] * (_targetVelocity[i] - separating) - _impulseScale[i] * previous);
                ApplyImpulse(solver, i, normal * (_normalImpulse[i] - previous));

                var velocity = RelativeVelocity(solver, i);
                var tangent = velocity - normal * Vector3.Dot(velocity, normal);
                var speed = tangent.Length();
                var tangentMass = speed > 1e-9f ? EffectiveMassInverse(solver, i, tangent / speed) : 0;
                if (tangentMass <= 0)
                {
                    continue;
                }

                // Friction opposes sliding, bounded by the friction coefficient times the normal impulse.
                var friction = _frictionImpulse[i] - tangent / tangentMass;
                // Each contact's friction is bounded by its own normal impulse, and there is no
                // twist friction. BepuPhysics' convex contact constraints instead share one
                // tangent friction at the manifold's centre plus a twist friction, both bounded
                // through the summed normal impulses.
                var limit = Material.FrictionCoefficient * _normalImpulse[i];
                if (friction.Length() > limit)
                {
                    friction *= limit / friction.Length();
                }

                ApplyImpulse(solver, i, friction - _frictionImpulse[i]);
                _frictionImpulse[i] = friction;
            }
        }

        /// <summary>
        /// The last substep's impulses in the layout of a contact constraint: two tangent entries
        /// (the summed friction impulse's length, then 0), one normal entry per contact, and a twist
        /// entry (0).
        /// </summary>
        public void EnumerateImpulses<TEnumerator>(ref TEnumerator enumerator) where TEnumerator : IForEach<float>
        {
            var friction = Vector3.Zero;
            for (var i = 0; i < _count; i++)
            {
                friction += _frictionImpulse[i];
            }

            enumerator.LoopBody(friction.Length());
            enumerator.LoopBody(0f);
            for (var i = 0; i < _count; i++)
            {
                enumerator.LoopBody(_normalImpulse[i]);
            }

            enumerator.LoopBody(0f);
        }

        /// <summary>Moves each contact's depth by how far the bodies separate over the substep.</summary>
        public void AdvanceDepths(Solver solver, float h)
        {
            ImpulseMagnitude = 0;
            for (var i = 0; i < _count; i++)
            {
                _depths[i] -= Vector3.Dot(RelativeVelocity(solver, i), _normals[i]) * h;
                ImpulseMagnitude += MathF.Sqrt(_normalImpulse[i] * _normalImpulse[i] + _frictionImpulse[i].LengthSquared());
            }
        }

        private Vector3 RelativeVelocity(Solver solver, int i)
        {
            ref var a = ref solver.Motion(A, out _).Velocity;
            var velocity = a.Linear + Vector3.Cross(a.Angular, _offsets[i]);
            if (_indexB >= 0)
            {
                ref var b = ref solver.Motion(B, out _).Velocity;
                velocity -= b.Linear + Vector3.Cross(b.Angular, _offsetsB[i]);
            }

            return velocity;
        }

        /// <summary>How much the relative velocity along a direction changes per unit impulse.</summary>
        private float EffectiveMassInverse(Solver solver, int i, Vector3 direction)
        {
            var result = solver.InverseMass(_indexA) + AngularTerm(solver.InverseInertia(_indexA), _offsets[i], direction);
            if (_indexB >= 0)
            {
                result += solver.InverseMass(_indexB) + AngularTerm(solver.InverseInertia(_indexB), _offsetsB[i], direction);
            }

            return result;
        }

        private static float AngularTerm(in Symmetric3x3 inverseInertia, Vector3 offset, Vector3 direction)
        {
            var arm = Vector3.Cross(offset, direction);
            Symmetric3x3.TransformWithoutOverlap(arm, inverseInertia, out var turned);
            return Vector3.Dot(arm, turned);
        }

        /// <summary>Applies the impulse to A and its opposite to B.</summary>
        private void ApplyImpulse(Solver solver, int i, Vector3 impulse)
        {
            ref var a = ref solver.Motion(A, out _).Velocity;
            a.Linear += impulse * solver.InverseMass(_indexA);
            Symmetric3x3.TransformWithoutOverlap(Vector3.Cross(_offsets[i], impulse), solver.InverseInertia(_indexA), out var spinA);
            a.Angular += spinA;
            if (_indexB >= 0)
            {
                ref var b = ref solver.Motion(B, out _).Velocity;
                b.Linear -= impulse * solver.InverseMass(_indexB);
                Symmetric3x3.TransformWithoutOverlap(Vector3.Cross(_offsetsB[i], impulse), solver.InverseInertia(_indexB), out var spinB);
                b.Angular -= spinB;
            }
        }
    }
}
