/*
 * Mirrors a parachute cloth into a private BEPU simulation, with one body per cloth node and one
 * distance constraint or limit per topology link. Create builds the bodies and constraints; each
 * step the caller copies state in with SyncBodiesFromState and back out with ReadStateFromBodies.
 * Collision environment is kept separately: PrefetchShapes and PrefetchTerrain copy vehicle shapes
 * and the terrain patch into this simulation's shape registry, then RebuildEnvironment places
 * statics from them. Shapes that are replaced are only queued during prefetch and are freed at the
 * end of RebuildEnvironment, after the statics have been re-pointed, so prefetch must come before
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.Constraints;
using BepuUtilities;
using BepuUtilities.Memory;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// Owns the simulation and its buffer pool; Dispose releases both.
    /// </summary>
    public sealed class ChuteBepuClothState : IDisposable
    {
        public Simulation Simulation;
        public BufferPool BufferPool;

        /// <summary>
        /// Indexed by cloth node; nodes below CanopyNodeCount are canopy nodes, the rest are line
        /// nodes.
        /// </summary>
        public BodyHandle[] NodeBodies;
        /// <summary>
        /// Holds only the canopy constraints, so ApplyConstraintTuning can retune them in place;
        /// line limits are not tracked.
        /// </summary>
        public ConstraintHandle[]? CanopyHandles;

        public TypedIndex NodeShape;
        public TypedIndex LineNodeShape;

        public ChuteBepuCallbackSettings CallbackSettings;
        /// <summary>
        /// When set, both prefetch methods return without touching shapes.
        /// </summary>
        public bool Poisoned;
        public int FailureCount;
        /// <summary>
        /// Inverse mass of the pin node when the bodies were built.
        /// </summary>
        public float BuiltPinInvMass;
        public ChuteClothForcePass KickForcePass;
        public float MaxSpeed;
        public float[] NodeInvMass;
        public float3[] AttractorTargetsRef;
        /// <summary>
        /// Maps a body's active-set index to its cloth node, or -1 for bodies that are not nodes.
        /// </summary>
        public int[] BodyIndexToNode;

        /// <summary>
        /// Spring values last pushed to the solver, compared in ApplyConstraintTuning to skip
        /// redundant updates.
        /// </summary>
        float _appliedStructuralHz;
        float _appliedShearHz;
        float _appliedBendHz;
        float _appliedDampingRatio;

        /// <summary>
        /// Keyed by the source shape's packed id; holds the local copy of each vehicle shape plus a
        /// fingerprint used to detect changes.
        /// </summary>
        readonly Dictionary<uint, CachedShape> _shapeCache = new Dictionary<uint, CachedShape>();
        /// <summary>
        /// Replaced shapes wait here until RebuildEnvironment, because a static may still reference
        /// them until then.
        /// </summary>
        readonly List<TypedIndex> _pendingShapeDispose = new List<TypedIndex>();
        /// <summary>
        /// Starts at -1 so the first PrefetchShapes call never matches and always fills the cache.
        /// </summary>
        int _prefetchShapesVersion = -1;

        /// <summary>
        /// Parallel slot arrays sized to 131 in Create; slot i holds a static, the shape it owns
        /// (default when shared), its entry kind and, for neighbor spheres, the radius used.
        /// </summary>
        StaticHandle[]? _envStatics;
        TypedIndex[]? _envShapes;
        int _envCount;
        ChuteEnvironmentEntry.Kind[]? _slotKind;
        float[]? _neighborSphereRadiusAtSlot;

        TypedIndex _terrainMeshCache;
        bool _terrainMeshCacheValid;
        int _terrainMeshCacheVersion;
        float _terrainDepthOffset;
        /// <summary>
        /// Static, so all instances share one vertex table; it only grows, and _tableSourcePatch
        /// with _tableVersion say which patch it currently holds.
        /// </summary>
        static Vector3[] _terrainTable = Array.Empty<Vector3>();
        static TerrainPatchState _tableSourcePatch;
        static int _tableVersion;
        static float _tableMinZ;

        /// <summary>
        /// The fallback box is 1000 units square and 10 thick, built once and shared by every plane
        /// slot.
        /// </summary>
        const float PlaneBoxHalfExtent = 500f;
        internal const float PlaneBoxThickness = 10f;
        /// <summary>
        /// Used both as the floor for the canopy node radius and as the tolerance for reusing a
        /// neighbor sphere.
        /// </summary>
        const float NeighborSphereRadiusEpsilon = 0.01f;

        ulong _prefetchEntryHash;
        TypedIndex _planeBoxShape;

        /// <summary>
        /// Fingerprint is the point count for convex hulls and 0 for primitives, whose dimensions
        /// are compared directly instead.
        /// </summary>
        readonly struct CachedShape
        {
            public readonly TypedIndex Local;
            public readonly int Fingerprint;
            public CachedShape(TypedIndex local, int fingerprint)
            {
                Local = local;
                Fingerprint = fingerprint;
            }
        }

        /// <summary>Snapshot-only view of the table version the next Build will consume.</summary>
        public int? TerrainMeshCacheVersionForDebug => _terrainMeshCacheValid
            ? _terrainMeshCacheVersion
            : null;

        /// <summary>Invalidates the cached terrain table at the start of each frame so an async piece
        /// rebuilt under the same Built key cannot serve one-frame-stale collision terrain.</summary>
        public static void ClearTerrainTableCache() => _tableSourcePatch = null;

        /// <summary>
        /// Builds the simulation from the current cloth state, adding bodies in node order before
        /// constraints so node indices map straight to body handles. If any step throws, the partly
        /// built instance is disposed and the exception rethrown.
        /// </summary>
        public static ChuteBepuClothState Create(
            ChuteClothTopology topology,
            ChuteClothState state)
        {
            ChuteClothTuning tuning = state.Tuning;
            var bepu = new ChuteBepuClothState
            {
                BufferPool = new BufferPool(4096),
                CallbackSettings = new ChuteBepuCallbackSettings
                {
                    ContactFriction = tuning.BepuContactFriction,
                    SelfCollision = tuning.BepuSelfCollision,
                },
                NodeBodies = new BodyHandle[topology.NodeCount],
                _envStatics = new StaticHandle[131],
                _envShapes = new TypedIndex[131],
                _slotKind = new ChuteEnvironmentEntry.Kind[131],
                _neighborSphereRadiusAtSlot = new float[131]
            };

            try
            {
                // Fractional or zero tuning values are truncated and clamped, so 0.7 iterations
                // becomes 1.
                int velocityIterations = Math.Max(1, (int)tuning.BepuVelocityIterations);
                // One substep per step, with a fallback batch threshold of 64.
                bepu.Simulation = Simulation.Create(
                    bepu.BufferPool,
                    new ClothNarrowPhaseCallbacks(bepu.CallbackSettings),
                    new ClothPoseIntegratorCallbacks(bepu),
                    new SolveDescription(velocityIterations, 1, 64));

                // Node radii scale with the baked diameter; for example a factor of 0.02 on a
                // 10-unit canopy gives a 0.2 radius, but never less than 0.01 for canopy nodes or
                // 0.005 for line nodes.
                bepu.NodeShape = bepu.Simulation.Shapes.Add(new Sphere(
                    Math.Max(NeighborSphereRadiusEpsilon, tuning.BepuNodeRadius * state.BakedDiameter)));
                bepu.LineNodeShape = bepu.Simulation.Shapes.Add(new Sphere(
                    Math.Max(5e-3f, tuning.BepuLineNodeRadius * state.BakedDiameter)));

                for (int i = 0; i < topology.NodeCount; i++)
                {
                    var pose = new RigidPose(state.Positions[i].ToBepu());
                    // Nodes with zero inverse mass become kinematic with no collidable, so they
                    // are moved only by SyncBodiesFromState and never collide.
                    if (state.InvMass[i] == 0f)
                    {
                        // A negative sleep threshold can never be undercut, so node bodies never
                        // fall asleep.
                        bepu.NodeBodies[i] = bepu.Simulation.Bodies.Add(BodyDescription.CreateKinematic(
                            pose,
                            default(CollidableDescription),
                            new BodyActivityDescription(-1f, 32)));
                    }
                    else
                    {
                        var inertia = new BodyInertia { InverseMass = state.InvMass[i] };
                        TypedIndex shape = i < topology.CanopyNodeCount
                            ? bepu.NodeShape
                            : bepu.LineNodeShape;
                        // Dynamic nodes carry only inverse mass and no inverse inertia, and
                        // collide with a 0.5 speculative margin.
                        bepu.NodeBodies[i] = bepu.Simulation.Bodies.Add(BodyDescription.CreateDynamic(
                            pose,
                            inertia,
                            new CollidableDescription(shape, 0.5f),
                            new BodyActivityDescription(-1f, 32)));
                    }
                }

                // Must run after every body is added, since it reads the final active-set layout.
                bepu.BuildBodyIndexToNode(topology);
                bepu.BuiltPinInvMass = state.InvMass[topology.PinIndex];
                bepu.BuildConstraints(topology, state);
            }
            catch
            {
                bepu.Dispose();
                throw;
            }

            return bepu;
        }

        /// <summary>
        /// Links below LineLinkStartIndex become two-sided canopy constraints whose stiffness comes
        /// from their compliance; the rest become suspension lines.
        /// </summary>
        void BuildConstraints(ChuteClothTopology topology, ChuteClothState state)
        {
            int canopyCount = topology.LineLinkStartIndex;
            CanopyHandles = new ConstraintHandle[canopyCount];

            for (int i = 0; i < topology.ConstraintA.Length; i++)
            {
                BodyHandle a = NodeBodies[topology.ConstraintA[i]];
                BodyHandle b = NodeBodies[topology.ConstraintB[i]];
                if (i < canopyCount)
                {
                    var constraint = new CenterDistanceConstraint
                    {
                        TargetDistance = state.RestLengths[i],
                        SpringSettings = SpringFor(topology.Compliance[i], in state.Tuning)
                    };
                    CanopyHandles[i] = Simulation.Solver.Add(a, b, constraint);
                }
                else
                {
                    // A limit with minimum 0 lets a line go slack and only resists stretching past
                    // its rest length, with a fixed 30 Hz critically damped spring.
                    var constraint = new CenterDistanceLimit
                    {
                        MinimumDistance = 0f,
                        MaximumDistance = state.RestLengths[i],
                        SpringSettings = new SpringSettings(30f, 1f)
                    };
                    Simulation.Solver.Add(a, b, constraint);
                }
            }

            // Records what was applied so the first ApplyConstraintTuning call with unchanged
            // tuning does nothing.
            _appliedStructuralHz = state.Tuning.BepuStructuralHz;
            _appliedShearHz = state.Tuning.BepuShearHz;
            _appliedBendHz = state.Tuning.BepuBendHz;
            _appliedDampingRatio = state.Tuning.BepuDampingRatio;
        }

        /// <summary>
        /// Fills every entry with -1 first, because the active set can hold kinematic and dynamic
        /// bodies in any order; then each node writes its own index at its body's location.
        /// </summary>
        void BuildBodyIndexToNode(ChuteClothTopology topology)
        {
            BodyIndexToNode = new int[Simulation.Bodies.ActiveSet.Count];
            for (int i = 0; i < BodyIndexToNode.Length; i++)
            {
                BodyIndexToNode[i] = -1;
            }
            for (int i = 0; i < topology.NodeCount; i++)
            {
                BodyHandle handle = NodeBodies[i];
                BodyMemoryLocation location = Simulation.Bodies.HandleToLocation[handle.Value];
                BodyIndexToNode[location.Index] = i;
            }
        }

        /// <summary>
        /// Picks a frequency band by compliance: at most 1e-6 is structural, at most 2.5e-3 is
        /// shear, above that is bend. For example compliance 1e-3 uses BepuShearHz.
        /// </summary>
        static SpringSettings SpringFor(float compliance, in ChuteClothTuning tuning)
            => new SpringSettings(
                compliance <= 1e-6f ? tuning.BepuStructuralHz
                : compliance <= 2.5e-3f ? tuning.BepuShearHz
                : tuning.BepuBendHz,
                tuning.BepuDampingRatio);

        /// <summary>
        /// Friction and self-collision flags are copied on every call; spring values are reapplied
        /// to canopy constraints only when one of the four tuning values has changed exactly.
        /// </summary>
        public void ApplyConstraintTuning(ChuteClothState state)
        {
            CallbackSettings.ContactFriction = state.Tuning.BepuContactFriction;
            CallbackSettings.SelfCollision = state.Tuning.BepuSelfCollision;

            ref readonly ChuteClothTuning tuning = ref state.Tuning;
            if (tuning.BepuStructuralHz == _appliedStructuralHz
                && tuning.BepuShearHz == _appliedShearHz
                && tuning.BepuBendHz == _appliedBendHz
                && tuning.BepuDampingRatio == _appliedDampingRatio)
            {
                return;
            }

            _appliedStructuralHz = tuning.BepuStructuralHz;
            _appliedShearHz = tuning.BepuShearHz;
            _appliedBendHz = tuning.BepuBendHz;
            _appliedDampingRatio = tuning.BepuDampingRatio;

            // Compliance comes from the shared topology rather than from a parameter; its first
            // entries line up with CanopyHandles by index.
            float[] compliance = ChuteClothSystem.Topology.Compliance;
            float[] restLengths = state.RestLengths;
            for (int i = 0; i < CanopyHandles!.Length; i++)
            {
                var constraint = new CenterDistanceConstraint
                {
                    TargetDistance = restLengths[i],
                    SpringSettings = SpringFor(compliance[i], in tuning)
                };
                Simulation.Solver.ApplyDescription(CanopyHandles[i], constraint);
            }
        }

        /// <summary>
        /// Overwrites position and linear velocity of every node, kinematic ones included, so
        /// pinned nodes follow the cloth state.
        /// </summary>
        public void SyncBodiesFromState(ChuteClothTopology topology, ChuteClothState state)
        {
            for (int i = 0; i < topology.NodeCount; i++)
            {
                BodyReference body = Simulation.Bodies[NodeBodies[i]];
                body.Pose.Position = state.Positions[i].ToBepu();
                body.Velocity.Linear = state.Velocities[i].ToBepu();
            }
        }

        /// <summary>
        /// Positions are read for all nodes, but velocities only for dynamic ones, so a pinned node
        /// keeps the velocity the cloth state assigned it.
        /// </summary>
        public void ReadStateFromBodies(ChuteClothTopology topology, ChuteClothState state)
        {
            for (int i = 0; i < topology.NodeCount; i++)
            {
                BodyReference body = Simulation.Bodies[NodeBodies[i]];
                state.Positions[i] = Float3Ex.FromBepu(body.Pose.Position);
                if (state.InvMass[i] != 0f)
                {
                    state.Velocities[i] = Float3Ex.FromBepu(body.Velocity.Linear);
                }
            }
        }

        /// <summary>
        /// Copies the vehicle's base shapes into this simulation. A xor-multiply hash over their
        /// packed ids, together with the source shapes version, lets an unchanged frame return
        /// without looking at any shape.
        /// </summary>
        public void PrefetchShapes(ChuteClothState state)
        {
            if (Poisoned || state.EnvScratch is not ChuteVehicleEnvScratch scratch)
            {
                return;
            }

            int shapesVersion = ConstraintSim.ShapesVersion;
            ulong hash = 1469598103934665603UL;
            for (int i = 0; i < scratch.BaseCount; i++)
            {
                hash = (hash ^ scratch.BaseEntries[i].SourceShape.Packed) * 1099511628211UL;
            }

            if (shapesVersion == _prefetchShapesVersion && hash == _prefetchEntryHash)
            {
                return;
            }

            _prefetchShapesVersion = shapesVersion;
            _prefetchEntryHash = hash;

            BepuPhysics.Collidables.Shapes shapes = ConstraintSim.ReadOnlyShapes;
            for (int i = 0; i < scratch.BaseCount; i++)
            {
                TypedIndex source = scratch.BaseEntries[i].SourceShape;
                uint packed = source.Packed;

                // Convex hulls are compared only by point count; a changed count queues the old
                // copy for disposal and stores a fresh identity-transformed copy from this buffer
                // pool.
                if (source.Type == ConvexHull.TypeId)
                {
                    ref ConvexHull hull = ref shapes.GetShape<ConvexHull>(source.Index);
                    int fingerprint = hull.Points.Length;
                    if (_shapeCache.TryGetValue(packed, out CachedShape cached))
                    {
                        if (cached.Fingerprint == fingerprint)
                        {
                            continue;
                        }

                        _pendingShapeDispose.Add(cached.Local);
                    }

                    var identity = Matrix3x3.Identity;
                    ConvexHullHelper.CreateTransformedCopy(in hull, in identity, BufferPool, out ConvexHull copy);
                    _shapeCache[packed] = new CachedShape(Simulation.Shapes.Add(copy), fingerprint);
                    continue;
                }

                // When the id is not cached, cachedSkin is default and SyncPrimitive ignores its
                // Local because hasCached is false.
                bool had = _shapeCache.TryGetValue(packed, out CachedShape cachedSkin);
                TypedIndex added = SyncPrimitive(shapes, source, cachedSkin.Local, had);
                // A non-existent result means the cached copy already matches, so the cache entry
                // stays as it is.
                if (added.Exists)
                {
                    if (had)
                    {
                        _pendingShapeDispose.Add(cachedSkin.Local);
                    }

                    _shapeCache[packed] = new CachedShape(added, 0);
                }
            }
        }

        /// <summary>Mirrors a DORDEREN primitive into the solver registry only when radii/extents differ.</summary>
        TypedIndex SyncPrimitive(BepuPhysics.Collidables.Shapes shapes, TypedIndex source, TypedIndex cachedLocal, bool hasCached)
        {
            // Returns a newly added local copy when nothing is cached or a dimension differs, and
            // default when the cached copy still matches or the type is not a box, sphere, capsule
            // or cylinder.
            if (source.Type == Box.TypeId)
            {
                ref Box box = ref shapes.GetShape<Box>(source.Index);
                if (hasCached)
                {
                    ref Box localBox = ref Simulation.Shapes.GetShape<Box>(cachedLocal.Index);
                    if (box.HalfWidth == localBox.HalfWidth
                        && box.HalfHeight == localBox.HalfHeight
                        && box.HalfLength == localBox.HalfLength)
                    {
                        return default;
                    }
                }
                return Simulation.Shapes.Add(box);
            }
            if (source.Type == Sphere.TypeId)
            {
                ref Sphere sphere = ref shapes.GetShape<Sphere>(source.Index);
                if (hasCached
                    && sphere.Radius == Simulation.Shapes.GetShape<Sphere>(cachedLocal.Index).Radius)
                {
                    return default;
                }
                return Simulation.Shapes.Add(sphere);
            }
            if (source.Type == Capsule.TypeId)
            {
                ref Capsule capsule = ref shapes.GetShape<Capsule>(source.Index);
                if (hasCached)
                {
                    ref Capsule localCapsule = ref Simulation.Shapes.GetShape<Capsule>(cachedLocal.Index);
                    if (capsule.Radius == localCapsule.Radius && capsule.HalfLength == localCapsule.HalfLength)
                    {
                        return default;
                    }
                }
                return Simulation.Shapes.Add(capsule);
            }
            if (source.Type == Cylinder.TypeId)
            {
                ref Cylinder cylinder = ref shapes.GetShape<Cylinder>(source.Index);
                if (hasCached)
                {
                    ref Cylinder localCyl = ref Simulation.Shapes.GetShape<Cylinder>(cachedLocal.Index);
                    if (cylinder.Radius == localCyl.Radius && cylinder.HalfLength == localCyl.HalfLength)
                    {
                        return default;
                    }
                }
                return Simulation.Shapes.Add(cylinder);
            }

            return default;
        }

        /// <summary>
        /// Builds a new terrain mesh only when the cloth wants terrain, the cached mesh is missing
        /// or out of date, and the vehicle's patch has reached the same content version the state
        /// asks for.
        /// </summary>
        public void PrefetchTerrain(ChuteClothState state, Vehicle vehicle)
        {
            if (Poisoned || !state.HasTerrainMesh)
            {
                return;
            }

            if (_terrainMeshCacheValid && _terrainMeshCacheVersion == state.TerrainMeshVersion)
            {
                return;
            }

            if (!vehicle.TryGetTerrainPatch(out TerrainPatchState patch)
                || patch.ContentVersion != state.TerrainMeshVersion)
            {
                return;
            }

            // The old mesh may still be held by a static until RebuildEnvironment re-points it, so
            // it is queued rather than removed now.
            if (_terrainMeshCacheValid)
            {
                _pendingShapeDispose.Add(_terrainMeshCache);
            }

            BuildTerrainMesh(patch, out _terrainMeshCache, out _terrainDepthOffset);
            _terrainMeshCacheVersion = patch.ContentVersion;
            _terrainMeshCacheValid = true;
        }

        /// <summary>
        /// Triangulates the patch into two triangles per quad and reports the lowest local Z as the
        /// depth offset for the backing box. For example a quad resolution of 4 gives 32 triangles.
        /// </summary>
        void BuildTerrainMesh(TerrainPatchState patch, out TypedIndex meshShape, out float depthOffset)
        {
            int quadResolution = patch.Anchor.QuadResolution;
            int vertexResolution = TerrainPatch.GetVertexResolution(quadResolution);

            // The shared table is refilled only when it came from another patch object or an older
            // content version.
            if (!ReferenceEquals(_tableSourcePatch, patch) || _tableVersion != patch.ContentVersion)
            {
                FillTerrainTable(in patch.Anchor, patch.VertexPositionsCcf, vertexResolution);
                _tableSourcePatch = patch;
                _tableVersion = patch.ContentVersion;
            }

            int triangleCount = quadResolution * quadResolution * 2;
            BepuUtilities.Memory.Buffer<Triangle> triangles;
            BufferPool.Take(triangleCount, out triangles);
            int written = 0;
            for (int row = 0; row < quadResolution; row++)
            {
                for (int column = 0; column < quadResolution; column++)
                {
                    Vector3 a = _terrainTable[row * vertexResolution + column];
                    Vector3 b = _terrainTable[row * vertexResolution + column + 1];
                    Vector3 c = _terrainTable[(row + 1) * vertexResolution + column];
                    Vector3 d = _terrainTable[(row + 1) * vertexResolution + column + 1];
                    // Each quad (a, b top row, c, d next row) is split along the b–c diagonal, and
                    // both triangles use the same winding order.
                    triangles[written++] = new Triangle(a, c, b);
                    triangles[written++] = new Triangle(b, c, d);
                }
            }
            // The mesh uses triangles taken from this instance's buffer pool.
            var mesh = new Mesh(triangles, Vector3.One, BufferPool, null);
            meshShape = Simulation.Shapes.Add(mesh);
            depthOffset = _tableMinZ;
        }

        /// <summary>
        /// Converts patch vertices into the patch-local frame by subtracting the patch center and
        /// rotating by the inverse pose rotation, writing them row-major into the shared table.
        /// </summary>
        static void FillTerrainTable(in TerrainPatchAnchor anchor, double3[] verticesCcf, int vertexResolution)
        {
            TerrainPatch.TryGetPose(in anchor, out double3 center, out doubleQuat rot);
            doubleQuat inverse = QuaternionEx.Inverse(rot);
            int needed = vertexResolution * vertexResolution;
            if (_terrainTable.Length < needed)
            {
                _terrainTable = new Vector3[needed];
            }

            float minZ = float.MaxValue;
            for (int row = 0; row < vertexResolution; row++)
            {
                for (int column = 0; column < vertexResolution; column++)
                {
                    // The stored vertex grid is offset by the anchor's row and column offsets, so
                    // indices are wrapped to read it in patch order.
                    int sourceRow = TerrainPatch.WrapIndex(row + anchor.RowOffset, vertexResolution);
                    int sourceColumn = TerrainPatch.WrapIndex(column + anchor.ColumnOffset, vertexResolution);
                    Vector3 local = Double3Ex.ToBepu(
                        Double3Ex.Transform(verticesCcf[TerrainPatch.GetVertexIndex(sourceRow, sourceColumn, vertexResolution)] - center, inverse));
                    if (local.Z < minZ)
                    {
                        minZ = local.Z;
                    }
                    _terrainTable[row * vertexResolution + column] = local;
                }
            }

            _tableMinZ = minZ;
        }

        /// <summary>
        /// Fills environment slots in entry order, then terrain, then removes statics left over
        /// from a longer previous frame, and finally frees queued shapes once nothing points at
        /// them.
        /// </summary>
        public void RebuildEnvironment(ChuteClothState state)
        {
            int used = 0;
            for (int e = 0; e < state.EnvironmentEntryCount; e++)
            {
                // With 131 slots, entries beyond capacity are dropped, and terrain then cannot be
                // placed either.
                if (used >= _envStatics!.Length)
                {
                    break;
                }

                ref ChuteEnvironmentEntry entry = ref state.EnvironmentEntries![e];
                int before = used;
                switch (entry.Shape)
                {
                    case ChuteEnvironmentEntry.Kind.Registry:
                        AddRegistry(ref used, in entry);
                        break;
                    case ChuteEnvironmentEntry.Kind.PlaneFallback:
                        AddPlane(ref used, in entry);
                        break;
                    case ChuteEnvironmentEntry.Kind.NeighborSphere:
                        AddNeighborSphere(ref used, in entry);
                        break;
                }

                // The kind is recorded only when the entry produced a slot; an uncached registry
                // entry adds nothing.
                if (used > before)
                {
                    _slotKind![before] = entry.Shape;
                }
            }

            AddTerrain(ref used, state);

            // Only shapes recorded as owned by a slot are disposed; shared cached shapes are left
            // in the registry.
            for (int i = used; i < _envCount; i++)
            {
                Simulation.Statics.Remove(_envStatics![i], ref StaticsShouldntAwakenBodies.Shared);
                if (_envShapes![i].Exists)
                {
                    Simulation.Shapes.RecursivelyRemoveAndDispose(_envShapes[i], BufferPool);
                }
                _envStatics[i] = default;
                _envShapes![i] = default;
            }
            _envCount = used;

            for (int i = 0; i < _pendingShapeDispose.Count; i++)
            {
                Simulation.Shapes.RecursivelyRemoveAndDispose(_pendingShapeDispose[i], BufferPool);
            }
            _pendingShapeDispose.Clear();
        }

        TypedIndex GetOrCreatePlaneBoxShape()
        {
            if (!_planeBoxShape.Exists)
            {
                _planeBoxShape = Simulation.Shapes.Add(new Box(PlaneBoxHalfExtent * 2, PlaneBoxThickness, PlaneBoxHalfExtent * 2));
            }
            return _planeBoxShape;
        }

        /// <summary>
        /// Planes reuse the shared box shape, so the slot never owns it.
        /// </summary>
        void AddPlane(ref int slot, in ChuteEnvironmentEntry entry)
        {
            SetSlot(ref slot,
                new RigidPose(entry.PositionLocal.ToBepu(), entry.Rot.ToBepu()),
                GetOrCreatePlaneBoxShape(),
                cached: true);
        }

        /// <summary>
        /// Registry entries whose shape was not prefetched are skipped without taking a slot.
        /// </summary>
        void AddRegistry(ref int slot, in ChuteEnvironmentEntry entry)
        {
            if (!_shapeCache.TryGetValue(entry.SourceShape.Packed, out CachedShape cached))
            {
                return;
            }

            SetSlot(ref slot,
                new RigidPose(entry.PositionLocal.ToBepu(), entry.Rot.ToBepu()),
                cached.Local,
                cached: true);
        }

        /// <summary>
        /// Reuses the slot's existing sphere when it was a neighbor sphere whose radius differs
        /// from the entry by at most 0.01. For example 0.50 followed by 0.505 keeps the shape; 0.52
        /// creates a new sphere and SetSlot frees the old one.
        /// </summary>
        void AddNeighborSphere(ref int slot, in ChuteEnvironmentEntry entry)
        {
            if (slot < _envCount
                && _envShapes![slot].Exists
                && _slotKind![slot] == ChuteEnvironmentEntry.Kind.NeighborSphere
                && MathF.Abs(_neighborSphereRadiusAtSlot![slot] - entry.Radius) <= NeighborSphereRadiusEpsilon)
            {
                SetSlot(ref slot,
                    new RigidPose(entry.PositionLocal.ToBepu()),
                    _envShapes[slot],
                    cached: false);
                return;
            }

            int slotIndex = slot;
            SetSlot(ref slot,
                new RigidPose(entry.PositionLocal.ToBepu()),
                Simulation.Shapes.Add(new Sphere(entry.Radius)),
                cached: false);
            // The radius is recorded only if SetSlot actually placed the static, since a full
            // table leaves slot unchanged.
            if (slot > slotIndex)
            {
                _neighborSphereRadiusAtSlot![slotIndex] = entry.Radius;
            }
        }

        /// <summary>
        /// Places a static at the slot, reusing the existing static handle when the slot was
        /// already live. When cached is false the slot takes ownership of the shape, and if the
        /// table is full that new shape is freed right away.
        /// </summary>
        void SetSlot(ref int slot, RigidPose pose, TypedIndex shape, bool cached)
        {
            if (slot >= _envStatics!.Length)
            {
                if (!cached)
                {
                    Simulation.Shapes.RecursivelyRemoveAndDispose(shape, BufferPool);
                }
                return;
            }

            var description = new StaticDescription(pose, shape);
            if (slot < _envCount)
            {
                TypedIndex previous = _envShapes![slot];
                Simulation.Statics.ApplyDescription(_envStatics[slot], in description, ref StaticsShouldntAwakenBodies.Shared);
                // The previous owned shape is freed only when the new shape differs, so a reused
                // neighbor sphere survives.
                if (previous.Exists && previous.Packed != shape.Packed)
                {
                    Simulation.Shapes.RecursivelyRemoveAndDispose(previous, BufferPool);
                }
            }
            else
            {
                _envStatics[slot] = Simulation.Statics.Add(in description, ref StaticsShouldntAwakenBodies.Shared);
            }

            _envShapes![slot] = cached ? default : shape;
            slot++;
        }

        /// <summary>
        /// Uses the terrain mesh only when the cache matches the state's version; otherwise it
        /// falls back to the state's plane, if any.
        /// </summary>
        void AddTerrain(ref int slot, ChuteClothState state)
        {
            if (!state.HasTerrainMesh || !_terrainMeshCacheValid || _terrainMeshCacheVersion != state.TerrainMeshVersion)
            {
                if (state.HasPlane)
                {
                    AddPlane(ref slot, in state.Plane);
                }
                return;
            }

            float3 origin = state.TerrainOriginLocal;
            floatQuat rot = state.TerrainRotLocal;
            SetSlot(ref slot,
                new RigidPose(origin.ToBepu(), rot.ToBepu()),
                _terrainMeshCache,
                cached: true);

            // The backing box needs a second slot, so it is skipped when the mesh took the last
            // one.
            if (slot >= _envStatics!.Length)
            {
                return;
            }

            // The box sits below the mesh along its up normal. For example, origin (0,0,100),
            // identity rotation and depth offset -3 give plane distance 97 and box center
            // (0,0,92), half the thickness below.
            float3 normal = Float3Ex.Transform(float3.UnitZ, rot);
            float planeDistance = float3.Dot(origin, normal) + _terrainDepthOffset;
            float3 boxCenter = normal * (planeDistance - (PlaneBoxThickness * 0.5f));
            floatQuat boxRot = ChuteClothTopology.OrientationFromDirection(normal);
            SetSlot(ref slot,
                new RigidPose(boxCenter.ToBepu(), boxRot.ToBepu()),
                GetOrCreatePlaneBoxShape(),
                cached: true);
        }

        /// <summary>
        /// Clearing the pool releases all memory the simulation and copied shapes took from it;
        /// nulling the pool makes a second call return early.
        /// </summary>
        public void Dispose()
        {
            if (BufferPool is null)
            {
                return;
            }

            BufferPool.Clear();
            _shapeCache.Clear();
            _pendingShapeDispose.Clear();
            BufferPool = null;
            Simulation = null;
        }
    }
}
