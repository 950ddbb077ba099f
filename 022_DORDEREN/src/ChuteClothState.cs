using System;
using BepuPhysics;
using Ellatix.Collections;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Per-instance simulation state for one chute cloth deployment.
/// Topology (<see cref="ChuteClothTopology"/>) is shared by reference across all instances;
/// everything per-run-state-dependent lives here.
/// </summary>
public sealed class ChuteClothState
{
    /// <summary>
    /// BoneDeltas always has exactly this length, whatever the topology size.
    /// </summary>
    private const int CLOTH_BONE_COUNT = 33;

    // ---------- Cloth bodies and environment ----------

    /// <summary>Ego-frame node positions.</summary>
    public float3[] Positions;

    /// <summary>Ego-frame node velocities.</summary>
    public float3[] Velocities;

    /// <summary>Ego-frame inflated-shape attractor targets.</summary>
    public float3[] AttractorTargets;

    /// <summary>Per-node inverse mass: 0 at the pin, 1 elsewhere.</summary>
    public float[] InvMass;

    /// <summary>Per-constraint rest lengths (metres).</summary>
    public float[] RestLengths;

    /// <summary>Environment snapshot entries.</summary>
    public ChuteEnvironmentEntry[] EnvironmentEntries;

    /// <summary>Valid prefix length of <see cref="EnvironmentEntries"/>.</summary>
    public int EnvironmentEntryCount;

    /// <summary>
    /// True when a terrain mesh has been pulled for this state.
    /// </summary>
    public bool HasTerrainMesh;

    /// <summary>Version of the pulled terrain mesh.</summary>
    public int TerrainMeshVersion;

    /// <summary>Local-frame origin of the pulled terrain patch.</summary>
    public float3 TerrainOriginLocal;

    /// <summary>Local-frame orientation of the pulled terrain patch.</summary>
    public floatQuat TerrainRotLocal;

    /// <summary>
    /// True when <see cref="Plane"/> holds a valid entry.
    /// </summary>
    public bool HasPlane;

    /// <summary>Plane environment entry.</summary>
    public ChuteEnvironmentEntry Plane;

    // ---------- Dynamic-step inputs ----------

    /// <summary>Canopy fill factor scaling the pressure term.</summary>
    public float Fill;

    /// <summary>Dynamic pressure cached for the step.</summary>
    public float QLocal;

    /// <summary>Animation weight 0..1 from <c>ChutePhysicsWeightAnimator.Process</c>.</summary>
    public float PhysicsWeight;

    /// <summary>Local-frame gravity.</summary>
    public float3 GravityLocal;

    /// <summary>Local-frame relative air velocity.</summary>
    public float3 AirVelocityLocal;

    /// <summary>
    /// Local-frame ground shrug acceleration; zero while airborne.
    /// </summary>
    public float3 GroundShrugLocal;

    /// <summary>
    /// Prior solved attractor orientation (local). Identity at reset.
    /// </summary>
    public floatQuat AttractorOrientation;

    /// <summary>Per-substep displacement budget (metres).</summary>
    public float MaxSubstepDisplacement;

    /// <summary>Pin-distance cap (metres).</summary>
    public float MaxPinDistance;

    /// <summary>Tuning knobs, reset to <see cref="ChuteClothTuning.Default"/>.</summary>
    public ChuteClothTuning Tuning;

    // ---------- Once per reset ----------

    /// <summary>Canopy diameter this state was reset for.</summary>
    public float BakedDiameter;

    /// <summary>Suspension + riser length this state was reset for.</summary>
    public float BakedLineLength;

    /// <summary>Optional BEPU cloth state; dropped on reset.</summary>
    public ChuteBepuClothState Bepu;

    // ---------- Sim-thread out slots ----------

    /// <summary>
    /// Set when positions changed and the sim thread should pull <see cref="Positions"/>.
    /// </summary>
    public bool PositionsDirty;

    /// <summary>
    /// Canopy direction in body coordinates.
    /// </summary>
    public float3 CanopyDirBody;

    /// <summary>Pending landed shrug direction.</summary>
    public float3 LandedShrugDir;

    /// <summary>Pending attractor time value.</summary>
    public float AttractorDt;

    /// <summary>Whether clip targets are in use.</summary>
    public bool UseClipTargets;

    /// <summary>Pending target line extension.</summary>
    public float TargetLineExtension;

    /// <summary>Pending target reef factor.</summary>
    public float TargetReefFactor = 1f;

    /// <summary>Pending target diameter.</summary>
    public float TargetDiameter;

    /// <summary>Pending target riser length.</summary>
    public float TargetRiserLength;

    /// <summary>When set, the next step re-seeds the cloth.</summary>
    public bool ReseedRequested;

    /// <summary>Force-seed canopy bodies from the clip frame.</summary>
    public bool OverwriteCanopyFromClip;

    /// <summary>Pending bone rotations.</summary>
    public floatQuat[] BoneDeltas;

    /// <summary>Per-vehicle scratch for environment candidates.</summary>
    public ChuteVehicleEnvScratch EnvScratch;

    /// <summary>Canopy attach point, body coordinates.</summary>
    public float3 EnvAttachBody;

    /// <summary>Ground reach for environment queries.</summary>
    public float EnvGroundReach;

    /// <summary>Nearest environment index, or -1.</summary>
    public int EnvSelfIndex = -1;

    /// <summary>Scale on canopy pressure for reefed packings; 1 when unreefed.</summary>
    public float ReefPressureScale = 1f;

    // ---------- Once per reset ----------

    /// <summary>
    /// Initialize all per-run-state fields and drop the old BEPU object.
    /// Allocates arrays at the current topology size.
    /// </summary>
    public void Reset(ChuteClothTopology topology, float diameter,
        float riserLength)
    {
        // Computed before any state changes, because both the rest lengths and BakedLineLength
        // need it.
        float suspensionLength = ChuteClothTopology.SuspensionLength(diameter);

        // The old BEPU state is disposed before being dropped, so a reused pool state does not
        // leak it.
        Bepu?.Dispose();
        Bepu = null;
        // Tuning is reset first because the step budgets below read it.
        Tuning = ChuteClothTuning.Default;

        int nodeCount = topology.NodeCount;
        int constraintCount = topology.ConstraintA.Length;

        // Reallocate per-run-state arrays only when the topology size changed.
        if (Positions is null || Positions.Length != nodeCount)
        {
            // These four arrays share a node-count length, so their lengths change together.
            Positions = new float3[nodeCount];
            Velocities = new float3[nodeCount];
            AttractorTargets = new float3[nodeCount];
            InvMass = new float[nodeCount];
            // The fixed capacity is set only when the node count changes;
            // EnvironmentEntryCount tracks the used part.
            EnvironmentEntries = new ChuteEnvironmentEntry[ChuteEnvironmentSnapshot.MaxEnvironmentEntries];
        }

        if (RestLengths is null || RestLengths.Length != constraintCount)
        {
            RestLengths = new float[constraintCount];
        }

        if (BoneDeltas is null || BoneDeltas.Length != CLOTH_BONE_COUNT)
        {
            BoneDeltas = new floatQuat[CLOTH_BONE_COUNT];
        }

        // Construct invMass: 0 at the pin, 1 elsewhere.
        for (int i = 0; i < nodeCount; i++)
        {
            // Inverse mass 0 is what marks the pin; ClampPinDistance skips nodes on this value
            // alone.
            InvMass[i] = i == topology.PinIndex ? 0f : 1f;
        }

        // Construct restLengths: normalized lengths scaled by the riser, suspension or
        // canopy length depending on which link range the constraint falls in.
        for (int i = 0; i < constraintCount; i++)
        {
            // Constraints are ordered canopy, then line, then riser; this picks the scale from the
            // start indices, so RiserLinkStartIndex must be at least LineLinkStartIndex.
            float lineLength = i >= topology.RiserLinkStartIndex ? riserLength
                : i >= topology.LineLinkStartIndex ? suspensionLength
                : diameter;
            RestLengths[i] = topology.RestLengthNormalized[i] * lineLength;
        }

        // Seed initial Positions to the inflated pose so the line shows up at the right
        // shape before the first step.

        topology.FillInflatedPose(Positions, diameter, riserLength);

        // AttractorTargets == Positions so the attractor settles on its first
        // pass with no transient; Velocities start at rest.
        for (int i = 0; i < nodeCount; i++)
        {
            // Velocities are cleared as well, because a reused pool state may still carry motion
            // from its last run.
            AttractorTargets[i] = Positions[i];
            Velocities[i] = float3.Zero;
        }

        // Per-run-state scratch that doesn't need a valid baseline before the first sim step.
        Fill = 0f;
        QLocal = 0f;
        PhysicsWeight = 0f;
        GravityLocal = float3.Zero;
        AirVelocityLocal = float3.Zero;
        AttractorOrientation = floatQuat.Identity;
        EnvironmentEntryCount = 0;
        HasTerrainMesh = false;
        TerrainMeshVersion = 0;
        HasPlane = false;
        GroundShrugLocal = float3.Zero;
        ReefPressureScale = 1f;

        // Cache per-instance step budgets so the per-frame step doesn't recompute them.
        BakedDiameter = diameter;
        // Example: with a 10 m diameter and a riser R, MaxSubstepDisplacement is 0.5 m and
        // MaxPinDistance is (R + suspension + 10) · 1.5.
        BakedLineLength = riserLength + suspensionLength;
        MaxSubstepDisplacement = Tuning.SubstepDisplacementFraction * diameter;
        MaxPinDistance = (BakedLineLength + diameter) * Tuning.PinDistanceFactor;

        // Reset every out slot so a reused pool state starts clean.
        CanopyDirBody = float3.Zero;
        LandedShrugDir = float3.Zero;
        AttractorDt = 0f;
        UseClipTargets = false;
        TargetLineExtension = 0f;
        TargetReefFactor = 1f;
        TargetDiameter = diameter;
        TargetRiserLength = riserLength;
        ReseedRequested = false;
        OverwriteCanopyFromClip = false;
        Array.Fill(BoneDeltas, floatQuat.Identity);
        EnvScratch = null;
        EnvSelfIndex = -1;
        EnvAttachBody = float3.Zero;
        EnvGroundReach = 0f;

        // Set so the first pull copies the seeded inflated pose out before any step has run.
        PositionsDirty = true;
    }
}
