using System.Numerics;
using System.Runtime.CompilerServices;
using BepuPhysics;
using BepuPhysics.Collidables;
using BepuPhysics.CollisionDetection;
using Ellatix.Numerics;

namespace DORDEREN;

public sealed partial class ConstraintSim
{
    /// <summary>
    /// Counts closed shape-registry unlocks. A cache of shape-derived values keyed by this version
    /// is stale once it moves.
    /// </summary>
    private static int _shapesVersion;

    public static int ShapesVersion => Volatile.Read(in _shapesVersion);

    /// <summary>
    /// Registers the vehicle's body with its current pose, velocity and mass, then its ground
    /// surfaces.
    /// </summary>
    public void AddVehicle(VehicleUpdateState vehicleState)
    {
        ref var handles = ref vehicleState.BepuHandles;
        var activity = new BodyActivityDescription(MOTIONLESS_ENERGY_THRESHOLD,
            vehicleState.IsKitten ? KITTEN_SLEEP_TIMESTEP_COUNT : (byte)32);
        handles.Body = Simulation.Bodies.Add(BodyDescription.CreateDynamic(RigidPose.Identity, default,
            new CollidableDescription(handles.CollisionGeomBody), activity));
        HandleToState[handles.Body] = vehicleState;
        BodyTerrainAccumulatedImpulse[handles.Body] = 0f;
        CopyVehicleToBody(vehicleState);
        UpdateTerrainForNextStep(vehicleState, 0.0, 0.0);
    }

    /// <summary>
    /// The origin moved under the vehicles: the body takes the re-expressed kinematic states, and
    /// the ground surfaces are placed again against the new origin.
    /// </summary>
    public void UpdateSimForSnappedOrigin(VehicleUpdateState vehicleState)
    {
        CopyVehicleToBody(vehicleState);
        UpdateTerrainForNextStep(vehicleState, 0.0, 0.0);
    }

    /// <summary>
    /// Hands the vehicle's state to its body before a pass: shape, pose, velocity, mass, and the
    /// ground surfaces for the coming step.
    /// </summary>
    public void UpdateSimFromVehicle(VehicleUpdateState vehicleState, double terrainLeadTime, double subStepDt)
    {
        CopyVehicleToBody(vehicleState);
        UpdateTerrainForNextStep(vehicleState, terrainLeadTime, subStepDt);
    }

    private void CopyVehicleToBody(VehicleUpdateState vehicleState)
    {
        var bodyRef = Simulation.Bodies[vehicleState.BepuHandles.Body];
        // The collider compound may have been rebuilt since the body was added.
        bodyRef.Collidable.Shape = vehicleState.BepuHandles.CollisionGeomBody;
        vehicleState.Kinematic.CopyToBepu(ref bodyRef);
        vehicleState.GetReadOnlyProps().CopyToBepu(ref bodyRef);
    }

    /// <summary>
    /// Moves the terrain patch window under the vehicle and places its static in the bubble. The
    /// static is removed while the patch has no anchor.
    /// </summary>
    private void UpdateTerrain(in ReadOnlyPhysicsStates states, ref BepuHandles handles, TerrainPatchState state, double leadTime,
        double subStepDt)
    {
        if (!handles.TerrainPatchShape.Exists
            || !TerrainPatch.UpdateState(in states, state, leadTime)
            || !TerrainPatch.TryGetPose(in state.Anchor, out var terrainPositionCcf, out var terrain2Ccf))
        {
            RemoveTerrain(ref handles);
            return;
        }

        var description = new StaticDescription(
            new RigidPose((terrainPositionCcf - states.Origin.PositionBub).ToBepu(), terrain2Ccf.ToBepu()),
            handles.TerrainPatchShape);
        if (handles.Terrain is { } terrain)
            Simulation.Statics.ApplyDescription(terrain, description, ref StaticsShouldntAwakenBodies.Shared);
        else
            handles.Terrain = Simulation.Statics.Add(description, ref StaticsShouldntAwakenBodies.Shared);

        var quadResolution = state.QuadResolution;
        var terrain2CcfInv = QuaternionEx.Inverse(terrain2Ccf);
        ref var compound = ref Simulation.Shapes.GetShape<BigCompound>(handles.TerrainPatchShape.Index);
        if (compound.ChildCount <= 2)
            UploadTerrainGeometry<Node0LeafBoundsWriter>(in states, quadResolution, state.VertexResolution, ref compound, state,
                in terrainPositionCcf, in terrain2CcfInv, subStepDt);
        else
            UploadTerrainGeometry<TreeLeafBoundsWriter>(in states, quadResolution, state.VertexResolution, ref compound, state,
                in terrainPositionCcf, in terrain2CcfInv, subStepDt);
    }

    /// <summary>
    /// Places the collider of the nearest static object (a launch pad or other ground structure)
    /// of the vehicle's body while the vehicle is within range of it, and removes it otherwise.
    /// </summary>
    private void UpdateStaticObjectCollider(in ReadOnlyPhysicsStates states, ref BepuHandles handles)
    {
        if (states.Environment.ClosestParent is not Celestial celestial
            || !TryFindNearestStaticObject(celestial, states.Origin.PositionBub + states.Kinematic.PositionPhys,
                out var location, out var staticObject, out var positionCcf))
        {
            RemoveStaticObjectCollider(ref handles);
            return;
        }

        location.GetAxesCcf(out var upCcf, out var eastCcf, out var northCcf);
        // Local X, Y and Z of the object are up, east and north, as its ground marker draws it.
        var object2Ccf = doubleQuat.CreateFromRotationMatrix(new double4x4(
            upCcf.X, upCcf.Y, upCcf.Z, 0d,
            eastCcf.X, eastCcf.Y, eastCcf.Z, 0d,
            northCcf.X, northCcf.Y, northCcf.Z, 0d,
            0d, 0d, 0d, 1d));
        var description = new StaticDescription(
            new RigidPose((positionCcf - states.Origin.PositionBub).ToBepu(), object2Ccf.ToBepu()),
            staticObject.CollisionShape);
        if (handles.StaticObjectCollider is { } collider)
            Simulation.Statics.ApplyDescription(collider, description, ref StaticsShouldntAwakenBodies.Shared);
        else
            handles.StaticObjectCollider = Simulation.Statics.Add(description, ref StaticsShouldntAwakenBodies.Shared);
    }

    /// <summary>
    /// The celestial's location with a collidable static object closest to the vehicle, within
    /// <see cref="STATIC_OBJECT_COLLIDER_RANGE_METERS"/> of the object's base.
    /// </summary>
    private static bool TryFindNearestStaticObject(Celestial celestial, double3 vehiclePositionCcf,
        out LocationReference location, out StaticObject staticObject, out double3 positionCcf)
    {
        location = null!;
        staticObject = null!;
        positionCcf = double3.Zero;
        if (celestial.BodyTemplate is not { } template)
            return false;

        var bestDistance = STATIC_OBJECT_COLLIDER_RANGE_METERS;
        foreach (var candidate in template.Locations)
        {
            if (candidate.GetStaticObject() is not { CollisionShape.Exists: true } candidateObject)
                continue;

            var surfaceRadius = celestial.MeanRadius + celestial.GetTerrainHeightFromDirCcf(candidate.ForwardCcf, true);
            var basePositionCcf = candidate.ForwardCcf * (surfaceRadius + candidateObject.GroundOffset);
            var distance = (basePositionCcf - vehiclePositionCcf).Length();
            if (distance >= bestDistance)
                continue;

            bestDistance = distance;
            location = candidate;
            staticObject = candidateObject;
            positionCcf = basePositionCcf;
        }

        return staticObject != null;
    }

    /// <summary>
    /// Fast mode: the triangles collapse onto the coarse box's floor point and the box spans the
    /// whole patch, its top at the lowest patch vertex.
    /// </summary>
    private void UploadCoarsePatch<TWriter>(in ReadOnlyPhysicsStates states, int quadResolution, ref BigCompound terrainCompound,
        in TerrainPatchState state, in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv) where TWriter : struct, ILeafBoundsWriter
    {
        var vertexResolution = TerrainPatch.GetVertexResolution(quadResolution);
        var gridStep = state.Anchor.GridStep;
        var lowestZ = float.MaxValue;
        for (var row = 0; row < vertexResolution; ++row)
        {
            for (var column = 0; column < vertexResolution; ++column)
            {
                var vertex = GetLocalTerrainVertex(row, column, vertexResolution, state, terrainPositionCcf, terrain2CcfInv);
                lowestZ = float.Min(lowestZ, (float)vertex.Z);
            }
        }

        var centerX = (float)(state.Anchor.CenterCellX * gridStep);
        var centerY = (float)(state.Anchor.CenterCellY * gridStep);
        var collapsed = new Vector3(centerX, centerY, lowestZ);
        var patchTriangleCount = TerrainPatch.GetPatchTriangleCount(quadResolution);
        for (var i = 0; i < patchTriangleCount; ++i)
        {
            WriteTriangle<TWriter>(ref terrainCompound, i, collapsed, collapsed, collapsed);
        }

        var halfSpan = (float)(quadResolution * 0.5 * gridStep);
        UploadCoarseBox<TWriter>(quadResolution, ref terrainCompound, centerX, centerY, halfSpan, lowestZ,
            (float)Math.Max(state.GuardExtensionDistance, 2.0));
    }

    /// <summary>
    /// Sizes the coarse box child: centred on the patch centre, reaching <paramref name="overlap"/>
    /// past the patch on each side, its top at <paramref name="topZ"/> and as deep as the overlap.
    /// </summary>
    private void UploadCoarseBox<TWriter>(int quadResolution, ref BigCompound terrainCompound, float centerX, float centerY,
        float halfSpan, float topZ, float overlap) where TWriter : struct, ILeafBoundsWriter
    {
        var boxIndex = TerrainPatch.GetCoarseBoxIndex(quadResolution);
        ref var child = ref terrainCompound.Children[boxIndex];
        var halfWidth = halfSpan + overlap;
        ref var box = ref Simulation.Shapes.GetShape<Box>(child.ShapeIndex.Index);
        box = new Box(2f * halfWidth, 2f * halfWidth, overlap);
        child.LocalPosition = new Vector3(centerX, centerY, topZ - 0.5f * overlap);
        child.LocalOrientation = Quaternion.Identity;
        var halfExtents = new Vector3(halfWidth, halfWidth, 0.5f * overlap);
        TWriter.Set(ref terrainCompound, boxIndex, child.LocalPosition - halfExtents, child.LocalPosition + halfExtents);
    }

    /// <summary>
    /// Rewrites the two triangles of one physical quad slot from the patch vertices it maps to.
    /// </summary>
    private void UploadTerrainQuadSlot<TWriter>(int quadRow, int quadColumn, int quadResolution, int vertexResolution,
        ref BigCompound terrainCompound, in TerrainPatchState state, in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv)
        where TWriter : struct, ILeafBoundsWriter
    {
        // Physical slots hold the logical quad the ring offsets map onto them.
        var localRow = TerrainPatch.WrapIndex(quadRow - state.Anchor.QuadRowOffset + quadResolution, quadResolution);
        var localColumn = TerrainPatch.WrapIndex(quadColumn - state.Anchor.QuadColumnOffset + quadResolution, quadResolution);
        // Columns run along the terrain's X and rows along its Y.
        var corner = GetLocalTerrainVertex(localRow, localColumn, vertexResolution, state, terrainPositionCcf, terrain2CcfInv).ToBepu();
        var cornerX = GetLocalTerrainVertex(localRow, localColumn + 1, vertexResolution, state, terrainPositionCcf, terrain2CcfInv).ToBepu();
        var cornerY = GetLocalTerrainVertex(localRow + 1, localColumn, vertexResolution, state, terrainPositionCcf, terrain2CcfInv).ToBepu();
        var cornerXY = GetLocalTerrainVertex(localRow + 1, localColumn + 1, vertexResolution, state, terrainPositionCcf, terrain2CcfInv).ToBepu();
        var firstTriangle = 2 * ((quadRow * quadResolution) + quadColumn);
        WriteQuad<TWriter>(ref terrainCompound, firstTriangle, corner, cornerX, cornerY, cornerXY);
    }

    /// <summary>
    /// Rewrites the eight guard quads around the patch from the terrain under their grid bounds.
    /// </summary>
    private void UploadGuardQuads<TWriter>(in ReadOnlyPhysicsStates states, int quadResolution, ref BigCompound terrainCompound,
        in TerrainPatchState state, in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv) where TWriter : struct, ILeafBoundsWriter
    {
        Span<(double minGridX, double minGridY, double maxGridX, double maxGridY)> guardQuads =
            stackalloc (double, double, double, double)[TerrainPatch.GuardQuadCount];
        TerrainPatch.GetGuardQuadGridBounds(in state.Anchor, state.GuardExtensionDistance, guardQuads);
        var firstTriangle = TerrainPatch.GetGuardTriangleStartIndex(quadResolution);
        for (var i = 0; i < guardQuads.Length; i++)
        {
            var (minX, minY, maxX, maxY) = guardQuads[i];
            WriteQuad<TWriter>(ref terrainCompound, firstTriangle + (2 * i),
                GuardVertex(in states, in state, minX, minY, in terrainPositionCcf, in terrain2CcfInv),
                GuardVertex(in states, in state, maxX, minY, in terrainPositionCcf, in terrain2CcfInv),
                GuardVertex(in states, in state, minX, maxY, in terrainPositionCcf, in terrain2CcfInv),
                GuardVertex(in states, in state, maxX, maxY, in terrainPositionCcf, in terrain2CcfInv));
        }
    }

    private static Vector3 GuardVertex(in ReadOnlyPhysicsStates states, in TerrainPatchState state, double gridX, double gridY,
        in double3 terrainPositionCcf, in doubleQuat terrain2CcfInv)
    {
        var vertexCcf = TerrainPatch.GetTerrainVertexFromGrid(in states, in state.Anchor, gridX, gridY);
        return (vertexCcf - terrainPositionCcf).Transform(terrain2CcfInv).ToBepu();
    }

    /// <summary>
    /// Two triangles over a quad from a corner and its neighbours one step along X, along Y and
    /// along both; (B - A) × (C - A) of each faces the terrain's +Z.
    /// </summary>
    private void WriteQuad<TWriter>(ref BigCompound compound, int firstTriangle, Vector3 corner, Vector3 cornerX, Vector3 cornerY,
        Vector3 cornerXY) where TWriter : struct, ILeafBoundsWriter
    {
        WriteTriangle<TWriter>(ref compound, firstTriangle, corner, cornerX, cornerXY);
        WriteTriangle<TWriter>(ref compound, firstTriangle + 1, corner, cornerXY, cornerY);
    }

    /// <summary>
    /// The triangle is stored about its centroid, which becomes the child's position.
    /// </summary>
    private void WriteTriangle<TWriter>(ref BigCompound compound, int childIndex, Vector3 a, Vector3 b, Vector3 c)
        where TWriter : struct, ILeafBoundsWriter
    {
        ref var child = ref compound.Children[childIndex];
        var centroid = (a + b + c) / 3f;
        ref var triangle = ref Simulation.Shapes.GetShape<Triangle>(child.ShapeIndex.Index);
        triangle = new Triangle(a - centroid, b - centroid, c - centroid);
        child.LocalPosition = centroid;
        child.LocalOrientation = Quaternion.Identity;
        TWriter.Set(ref compound, childIndex, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)));
    }

    /// <summary>
    /// Raises a docking event on the source when a docking port of each vehicle touches the other:
    /// the ports free, their connectors within the position and facing tolerances, and the closing
    /// energy below the latching limit.
    /// </summary>
    private void DetectDockingEvent(VehicleUpdateState sourceState, VehicleUpdateState otherState, CollidableReference source,
        CollidableReference other, int sourceSubShapeIdx, int otherSubShapeIdx)
    {
        if (sourceState.DockingEvent is not null
            || !TryGetContactDockingPort(sourceState, sourceSubShapeIdx, out var port)
            || !TryGetContactDockingPort(otherState, otherSubShapeIdx, out var otherPort)
            || port.Docked || otherPort.Docked)
        {
            return;
        }

        var body = Simulation.Bodies[source.BodyHandle];
        var otherBody = Simulation.Bodies[other.BodyHandle];
        GetConnectorPhys(body, sourceState.BepuHandles.CenterOfMassAsmb, port.Connector, out var position, out var direction, out var offset);
        GetConnectorPhys(otherBody, otherState.BepuHandles.CenterOfMassAsmb, otherPort.Connector, out var otherPosition,
            out var otherDirection, out var otherOffset);

        if (!port.WithinPositionTolerance(Double3Ex.FromBepu(otherPosition - position)))
            return;

        var angle = Math.Acos(Math.Clamp(Vector3.Dot(direction, otherDirection), -1f, 1f));
        if (!port.WithinAngleTolerance(angle))
            return;

        // Relative kinetic energy of the two connector points, with the reduced mass of the pair.
        var velocity = body.Velocity.Linear + Vector3.Cross(body.Velocity.Angular, offset);
        var otherVelocity = otherBody.Velocity.Linear + Vector3.Cross(otherBody.Velocity.Angular, otherOffset);
        var inverseMassSum = body.LocalInertia.InverseMass + otherBody.LocalInertia.InverseMass;
        var reducedMass = inverseMassSum > 0f ? 1f / inverseMassSum : 0f;
        var kineticEnergy = 0.5f * reducedMass * (velocity - otherVelocity).LengthSquared();
        if (!port.WithinKineticEnergyTolerance(kineticEnergy))
            return;

        sourceState.DockingEvent = new DockingEvent
        {
            OtherVehicle = otherState.ReadOnlyVehicle,
            OtherDockingPort = otherPort,
            DockingPort = port,
        };
    }

    /// <summary>
    /// A connector's position, facing (its +X) and offset from the centre of mass in the physics
    /// frame. The body frame is the assembly frame centred on the centre of mass.
    /// </summary>
    private static void GetConnectorPhys(BodyReference body, float3 centerOfMassAsmb, Part.Connector connector,
        out Vector3 position, out Vector3 direction, out Vector3 offset)
    {
        var orientation = body.Pose.Orientation;
        offset = Vector3.Transform((connector.PositionVehicleAsmb - centerOfMassAsmb).ToBepu(), orientation);
        position = body.Pose.Position + offset;
        direction = Vector3.Transform(Vector3.Transform(Vector3.UnitX, connector.Asmb2VehicleAsmb.ToBepu()), orientation);
    }

    /// <summary>
    /// Kinetic energy of the source's approach at the contact: the vehicle's mass at the contact
    /// point's speed along the contact normal toward the other collidable. Zero when separating.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float ComputeImpactKineticEnergy<TManifold>(VehicleUpdateState sourceState, CollidableReference source, ref TManifold manifold,
        Vector3 contactCenter, int sourceSubShapeIdx, bool sourceIsA) where TManifold : unmanaged, IContactManifold<TManifold>
    {
        if (source.Mobility != CollidableMobility.Dynamic)
            return 0f;

        var body = Simulation.Bodies[source.BodyHandle];
        var contactOffset = TryGetContactOffset(body, sourceSubShapeIdx, out var childOffset)
            ? contactCenter + childOffset
            : contactCenter;
        // The manifold normal points from B to A, so the source separates along it when it is A.
        var separation = sourceIsA ? manifold.GetNormal(0) : -manifold.GetNormal(0);
        var velocity = body.Velocity.Linear + Vector3.Cross(body.Velocity.Angular, contactOffset);
        var approachSpeed = -Vector3.Dot(velocity, separation);
        if (approachSpeed <= 0f)
            return 0f;

        return 0.5f * sourceState.GetReadOnlyProps().TotalMass * approachSpeed * approachSpeed;
    }
}
