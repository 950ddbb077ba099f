// Stand-in for BepuPhysics.Solver (BepuPhysics is served by no package registry): only the
// members the game calls. Each substep integrates velocities through the game's callback,
// applies sequential impulses to soft constraints (contacts with friction, centre distances),
// then integrates poses. No impulse is carried over from one substep to the next.
using System.Numerics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using BepuPhysics.Constraints;
using BepuUtilities;

namespace BepuPhysics;

public sealed class Solver
{
    public int SubstepCount;
    private readonly int _velocityIterationCount;
    private readonly Simulation _simulation;
    private readonly Dictionary<int, DistanceConstraint> _distances = new();
    internal List<ContactConstraint> Contacts = new();
    private int _nextHandle;

    // Per body index, for the current substep.
    private Symmetric3x3[] _inverseInertiaWorld = [];
    private float[] _inverseMass = [];

    internal Solver(Simulation simulation, SolveDescription description)
    {
        _simulation = simulation;
        SubstepCount = description.SubstepCount;
        _velocityIterationCount = description.VelocityIterationCount;
    }

    public ConstraintHandle Add<TDescription>(BodyHandle bodyHandleA, BodyHandle bodyHandleB, in TDescription description)
        where TDescription : unmanaged, ITwoBodyConstraintDescription<TDescription>
    {
        var handle = new ConstraintHandle(_nextHandle++);
        description.GetDistanceLimits(out var minimum, out var maximum, out var spring);
        _distances.Add(handle.Value, new DistanceConstraint { A = bodyHandleA, B = bodyHandleB, Minimum = minimum, Maximum = maximum, Spring = spring });
        _simulation.Bodies[bodyHandleA].Constraints.Add(handle);
        _simulation.Bodies[bodyHandleB].Constraints.Add(handle);
        return handle;
    }

    public void ApplyDescription<TDescription>(ConstraintHandle handle, in TDescription description)
        where TDescription : unmanaged, ITwoBodyConstraintDescription<TDescription>
    {
        var constraint = _distances[handle.Value];
        description.GetDistanceLimits(out constraint.Minimum, out constraint.Maximum, out constraint.Spring);
    }

    /// <summary>The size of the impulse the constraint applied in the last substep.</summary>
    public float GetAccumulatedImpulseMagnitude(ConstraintHandle handle)
    {
        foreach (var contact in Contacts)
        {
            if (contact.Handle == handle)
            {
                return contact.ImpulseMagnitude;
            }
        }

        return _distances.TryGetValue(handle.Value, out var distance) ? MathF.Abs(distance.Impulse) : 0;
    }

    /// <summary>Hands each of the constraint's last-substep impulses to the enumerator.</summary>
    public void EnumerateAccumulatedImpulses<TEnumerator>(ConstraintHandle constraintHandle, ref TEnumerator enumerator)
        where TEnumerator : IForEach<float>
    {
        foreach (var contact in Contacts)
        {
            if (contact.Handle == constraintHandle)
            {
                contact.EnumerateImpulses(ref enumerator);
                return;
            }
        }

        if (_distances.TryGetValue(constraintHandle.Value, out var distance))
        {
            enumerator.LoopBody(distance.Impulse);
        }
    }

    public void Clear()
    {
        _distances.Clear();
        Contacts.Clear();
    }

    internal void RemoveConstraintsOf(BodyHandle body)
    {
        foreach (var handle in _simulation.Bodies[body].Constraints.ToArray())
        {
            if (_distances.Remove(handle.Value, out var distance))
            {
                _simulation.Bodies[distance.A == body ? distance.B : distance.A].Constraints.Remove(handle);
            }
        }

        ReplaceContacts(Contacts.FindAll(contact => contact.A != body && !(contact.BIsBody && contact.B == body)));
    }

    /// <summary>Swaps in this step's contacts and points the bodies' constraint lists at them.</summary>
    internal void ReplaceContacts(List<ContactConstraint> contacts)
    {
        var bodies = _simulation.Bodies;
        foreach (var contact in Contacts)
        {
            if (bodies.BodyExists(contact.A))
            {
                bodies[contact.A].Constraints.Remove(contact.Handle);
            }

            if (contact.BIsBody && bodies.BodyExists(contact.B))
            {
                bodies[contact.B].Constraints.Remove(contact.Handle);
            }
        }

        foreach (var contact in contacts)
        {
            bodies[contact.A].Constraints.Add(contact.Handle);
            if (contact.BIsBody)
            {
                bodies[contact.B].Constraints.Add(contact.Handle);
            }
        }

        Contacts = contacts;
    }

    internal ConstraintHandle NextHandle() => new(_nextHandle++);

    internal void Solve(float dt)
    {
        var set = _simulation.Bodies.ActiveSet;
        var substeps = Math.Max(1, SubstepCount);
        var h = dt / substeps;
        if (_inverseMass.Length < set.Count)
        {
            _inverseMass = new float[set.IndexToHandle.Length];
            _inverseInertiaWorld = new Symmetric3x3[set.IndexToHandle.Length];
        }

        _simulation.Callbacks.PrepareForIntegration(dt);
        for (var substep = 0; substep < substeps; substep++)
        {
            IntegrateVelocities(set, h);
            for (var i = 0; i < set.Count; i++)
            {
                _inverseMass[i] = set.LocalInertias[i].InverseMass;
                Symmetric3x3.RotationSandwich(Matrix3x3.CreateFromQuaternion(set.MotionStates[i].Pose.Orientation), set.LocalInertias[i].InverseInertiaTensor,
                    out _inverseInertiaWorld[i]);
            }

            foreach (var distance in _distances.Values)
            {
                distance.Prepare(_simulation.Bodies, h);
            }

            foreach (var contact in Contacts)
            {
                contact.Prepare(this, h);
            }

            for (var iteration = 0; iteration < Math.Max(1, _velocityIterationCount); iteration++)
            {
                foreach (var distance in _distances.Values)
                {
                    distance.Solve(_simulation.Bodies);
                }

                foreach (var contact in Contacts)
                {
                    contact.Solve(this);
                }
            }

            foreach (var contact in Contacts)
            {
                contact.AdvanceDepths(this, h);
            }

            IntegratePoses(set, h);
        }
    }

    /// <summary>Hands bodies to the game's callback in SIMD bundles, one body per lane.</summary>
    private void IntegrateVelocities(BodySet set, float h)
    {
        var lanes = Vector<int>.Count;
        Span<int> indices = stackalloc int[lanes];
        Span<int> mask = stackalloc int[lanes];
        var includeKinematics = _simulation.Callbacks.IntegrateVelocityForKinematics;
        var next = 0;
        while (next < set.Count)
        {
            Vector3Wide position = default;
            QuaternionWide orientation = default;
            BodyVelocityWide velocity = default;
            var filled = 0;
            for (; next < set.Count && filled < lanes; next++)
            {
                if (!includeKinematics && set.IsKinematic(next))
                {
                    continue;
                }

                ref var motion = ref set.MotionStates[next];
                Vector3Wide.WriteSlot(motion.Pose.Position, filled, ref position);
                QuaternionWide.WriteSlot(motion.Pose.Orientation, filled, ref orientation);
                Vector3Wide.WriteSlot(motion.Velocity.Linear, filled, ref velocity.Linear);
                Vector3Wide.WriteSlot(motion.Velocity.Angular, filled, ref velocity.Angular);
                indices[filled++] = next;
            }

            for (var lane = 0; lane < lanes; lane++)
            {
                mask[lane] = lane < filled ? -1 : 0;
                indices[lane] = lane < filled ? indices[lane] : -1;
            }

            if (filled == 0)
            {
                break;
            }

            _simulation.Callbacks.IntegrateVelocity(new Vector<int>(indices), position, orientation, new Vector<int>(mask), new Vector<float>(h), ref velocity);
            for (var lane = 0; lane < filled; lane++)
            {
                ref var target = ref set.MotionStates[indices[lane]].Velocity;
                Vector3Wide.ReadSlot(ref velocity.Linear, lane, out target.Linear);
                Vector3Wide.ReadSlot(ref velocity.Angular, lane, out target.Angular);
            }
        }
    }

    /// <summary>
    /// The callbacks' AngularIntegrationMode is never read: orientation always follows angular
    /// velocity as given, whereas BepuPhysics can conserve angular momentum when that mode asks for
    /// it.
    /// </summary>
    private static void IntegratePoses(BodySet set, float h)
    {
        for (var i = 0; i < set.Count; i++)
        {
            ref var motion = ref set.MotionStates[i];
            motion.Pose.Position += motion.Velocity.Linear * h;
            var spin = new Quaternion(motion.Velocity.Angular, 0) * motion.Pose.Orientation;
            motion.Pose.Orientation = Quaternion.Normalize(motion.Pose.Orientation + spin * (0.5f * h));
        }
    }

    internal ref MotionState Motion(BodyHandle body, out int index)
    {
        index = _simulation.Bodies.HandleToLocation[body.Value].Index;
        return ref _simulation.Bodies.ActiveSet.MotionStates[index];
    }

    internal float InverseMass(int index) => _inverseMass[index];

    internal ref Symmetric3x3 InverseInertia(int index) => ref _inverseInertiaWorld[index];

    internal Vector3 StaticPosition(StaticHandle handle) => _simulation.Statics[handle].Pose.Position;

    /// <summary>
    /// Softness of a spring constraint over a substep: how fast position error becomes target
    /// velocity, how much of the rigid impulse is applied, and how much of the accumulated impulse
    /// is taken back each iteration.
    /// </summary>
    internal static void Soften(in SpringSettings spring, float h, out float biasRate, out float massScale, out float impulseScale)
    {
        var angularFrequency = 2 * MathF.PI * spring.Frequency;
        var damping = 2 * spring.DampingRatio + h * angularFrequency;
        var stiffness = h * angularFrequency * damping;
        biasRate = angularFrequency / damping;
        massScale = stiffness / (1 + stiffness);
        impulseScale = 1 / (1 + stiffness);
    }

    /// <summary>Two body centres kept at a distance, or within a range when the limits differ.</summary>
    private sealed class DistanceConstraint
    {
        public BodyHandle A;
        public BodyHandle B;
        public float Minimum;
        public float Maximum;
        public SpringSettings Spring;
        public float Impulse;
        private Vector3 _direction;
        private float _targetVelocity;
        private float _effectiveMass;
        private float _massScale;
        private float _impulseScale;
        private bool _active;
        private bool _pushOnly;
        private bool _pullOnly;

        public void Prepare(Bodies bodies, float h)
        {
            Impulse = 0;
            var a = bodies[A];
            var b = bodies[B];
            var offset = b.Pose.Position - a.Pose.Position;
            var distance = offset.Length();
            var inverseMassSum = a.LocalInertia.InverseMass + b.LocalInertia.InverseMass;
            var error = distance < Minimum ? distance - Minimum : distance > Maximum ? distance - Maximum : 0;
            _active = inverseMassSum > 0 && distance > 1e-9f && (Minimum == Maximum || error != 0);
            if (!_active)
            {
                return;
            }

            _direction = offset / distance;
            _pushOnly = Minimum != Maximum && error < 0;
            _pullOnly = Minimum != Maximum && error > 0;
            Soften(Spring, h, out var biasRate, out _massScale, out _impulseScale);
            _targetVelocity = -error * biasRate;
            _effectiveMass = 1 / inverseMassSum;
        }

        public void Solve(Bodies bodies)
        {
            if (!_active)
            {
                return;
            }

            ref var velocityA = ref bodies[A].Velocity.Linear;
            ref var velocityB = ref bodies[B].Velocity.Linear;
            var separating = Vector3.Dot(velocityB - velocityA, _direction);
            var change = _massScale * _effectiveMass * (_targetVelocity - separating) - _impulseScale * Impulse;
            var previous = Impulse;
            Impulse += change;
            Impulse = _pushOnly ? MathF.Max(0, Impulse) : _pullOnly ? MathF.Min(0, Impulse) : Impulse;
            change = Impulse - previous;
            velocityA -= _direction * (change * bodies[A].LocalInertia.InverseMass);
            velocityB += _direction * (change * bodies[B].LocalInertia.InverseMass);
        }
    }
}
