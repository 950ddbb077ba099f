/*
 * Models the thrust of a rocket nozzle from its gas conditions, then sums the force and torque of
 * each thruster controller's nozzles into per-axis control authority for a vehicle.
 * DeLavalNozzleConfig turns upstream conditions into inlet and stagnation states, and from those
 * computes mass flow, exit state, flow separation and exhaust velocity, giving a
 * NozzlePerformance. ThrusterController.UpdateModules runs once per step: it checks the shared
 * ThrusterControllerGlobalState cache, then has each active controller walk its cores and nozzles.
 * Each controller builds a control map and records its intended force and torque in the control
 * frame. All controllers add to one negative and one positive ThrusterAuthority, which are
 * combined per axis into the vehicle-wide authority.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;
/// <summary>
/// Geometry and loss factors of one nozzle; both areas share one unit, because only their ratio and
/// the throat area times pressure are used.
/// </summary>
public struct DeLavalNozzleConfig
{
    /// <summary>
    /// Must be nonzero: ExitArea is divided by it for the area ratio, and mass flow scales directly
    /// with it.
    /// </summary>
    public required float ThroatArea;
    public required float ExitArea;
    /// <summary>
    /// Given to the isothermal process as its pressure argument, so it scales the nozzle inlet
    /// state relative to the upstream state.
    /// </summary>
    public required float FlowEfficiency;
    /// <summary>
    /// Given to the isentropic process that derives stagnation conditions from the inlet state.
    /// </summary>
    public required float ExpansionEfficiency;
    
    /// <summary>
    /// The exit state comes from the isentropic Mach number for the full area ratio. If that exit
    /// pressure is below the estimated separation pressure, the flow is treated as leaving the wall
    /// at a higher pressure, with a smaller effective area. Velocity is always taken from the final
    /// exit pressure, so separation lowers it.
    /// </summary>
    public readonly NozzlePerformance ComputePerformance(NozzleConditions conditions, float ambientPressure)
    {
        // From Eilmer's FlowState.pitot_condition()
        // https://github.com/gdtk-uq/eilmer/blob/21577a9a9e3e6fbb1f58898b902d153df0bc98ba/src/eilmer/flowstate.d#L891
        var flowRate = ComputeMassFlowRate(conditions.Gas, conditions.Inlet);
        // No positive mass flow means no thrust, so every field of the result is zero.
        if (flowRate <= 0)
            return NozzlePerformance.Zero;
        var diskArea = ExitArea;
        // ExitArea over ThroatArea; the solver returns the exit Mach number for this expansion.
        var machDiskAreaRatio = diskArea / ThroatArea;
        var machDisk = RocketDesign.SolveMachNumberFromAreaRatio(conditions.Gas, machDiskAreaRatio);
        // Despite its name, the helper returns static over stagnation pressure (below 1), which is
        // the ratio that IsentropicProcessByPressure receives.
        var pressureRatio = ComputeInverseNozzlePressureRatioFromMach(machDisk, conditions.Gas.Gamma);
        var diskCondition = conditions.Gas.IsentropicProcessByPressure(conditions.Stagnation, pressureRatio);
        
        float separationSeverity = 0.0f;
        
        // Worked example: ambient 100000 and stagnation 3.2e6 give a ratio of 32, and 32^-0.2 =
        // 0.5, so 100000 × 2/3 × 0.5 ≈ 33333. In vacuum (ambient 0) the power is 0 and the product
        // is 0, so separation never triggers.
        var separationPressure = ambientPressure * (2.0f / 3.0f) * MathF.Pow(conditions.Stagnation.Pressure / ambientPressure, -2.0f / 10.0f);
        if (diskCondition.Pressure < separationPressure)
        {
            // The new exit pressure is capped at the critical pressure, so the separated state is
            // never taken beyond throat (sonic) pressure.
            var criticalPressure = conditions.Gas.GetCriticalPressureRatio() * conditions.Stagnation.Pressure;
            var pressure = Math.Min(separationPressure, criticalPressure);
            pressureRatio = pressure / conditions.Stagnation.Pressure;
            diskCondition = conditions.Gas.IsentropicProcessByPressure(conditions.Stagnation, pressureRatio);
            // Area ratio corresponds to a fully separated turbulent mixing plume starting from nozzle exit.
            // "Trust me, it's not dimensional."
            var separationPlumeAreaRatio = (float)RocketDesign.ComputeAreaRatioFromPressure(
                diskCondition.Pressure, conditions.Stagnation.Pressure, conditions.Gas.Gamma);
            // Severity is the fraction of the geometric expansion lost. For example, an area ratio
            // of 40 with a plume ratio of 10 gives 1 − 10/40 = 0.75; the clamp keeps it within
            // 0..1.
            separationSeverity = Math.Clamp(1.0f - separationPlumeAreaRatio / machDiskAreaRatio, 0.0f, 1.0f);
            // Pressure thrust later uses this reduced area instead of ExitArea.
            diskArea = separationPlumeAreaRatio * ThroatArea;
        }
        
        // Uses the stagnation state and the possibly raised exit pressure, so the velocity matches
        // the state stored as Exhaust.
        var velocity = ComputeExhaustVelocity(conditions.Gas, conditions.Stagnation, diskCondition.Pressure);
        
        return new NozzlePerformance
        {
            MassFlowRate = flowRate,
            Exhaust = diskCondition,
            ExhaustArea = diskArea,
            AmbientPressure = ambientPressure,
            ActualExhaustVelocity = velocity,
            FlowSeparationSeverity = separationSeverity
        };
    }

    /// <summary>
    /// Starts from the combustion chamber's Exit state and this nozzle's two efficiency factors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly NozzleConditions ComputeConditions(RocketCoreConditions combustion)
        => ComputeConditions(combustion.Gas, combustion.Exit, FlowEfficiency, ExpansionEfficiency);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly NozzleConditions ComputeConditions(GasProperties gas, GasConditions upstreamConditions)
        => ComputeConditions(gas, upstreamConditions, FlowEfficiency, ExpansionEfficiency);
    
    /// <summary>
    /// Order matters: the inlet state is computed first, and stagnation is derived from that inlet
    /// state, not from the upstream state.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static NozzleConditions ComputeConditions(GasProperties gas, GasConditions upstreamConditions, float flowEfficiency, float expansionEfficiency)
    {
        var nozzleInlet = ComputeInletConditions(upstreamConditions, flowEfficiency);
        var stagnationConditions = ComputeStagnationConditions(gas, nozzleInlet, expansionEfficiency);
        
        return new NozzleConditions
        {
            Gas = gas,
            Inlet = nozzleInlet,
            Stagnation = stagnationConditions
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static GasConditions ComputeInletConditions(GasConditions upstreamConditions, float flowEfficiency)
    {
        // The efficiency takes the place of a pressure ratio at constant temperature; what the
        // process does with it lies inside GasProperties.
        return GasProperties.IsothermalProcessByPressure(upstreamConditions, flowEfficiency);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static GasConditions ComputeStagnationConditions(GasProperties gas, GasConditions inletConditions, float expansionEfficiency)
    {
        return gas.IsentropicProcessByPressure(inletConditions, expansionEfficiency);
    }

    /// <summary>
    /// Mass flow = inlet pressure × throat area ÷ characteristic velocity. For example, 2e6 × 0.01
    /// ÷ 1500 ≈ 13.3. A non-positive characteristic velocity gives 0, which ComputePerformance
    /// treats as no flow.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float ComputeMassFlowRate(GasProperties gas, GasConditions inletConditions)
    {
        var vStar = gas.ComputeCharacteristicVelocity(inletConditions.Temperature);
        if (vStar <= 0)
            return 0;
        var massFlowRate = inletConditions.Pressure * ThroatArea / vStar;
        return massFlowRate;
    }

    /// <summary>
    /// Returns p/p0 = (1 + (γ−1)/2·M²)^(−γ/(γ−1)). For example, γ = 1.4 and M = 2 give 1.8^3.5 ≈
    /// 7.82, so about 0.128.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeInverseNozzlePressureRatioFromMach(float machNumber, float gamma)
    {
        // From Anderson, John David. Modern Compressible Flow (p 103).
        var g = gamma;
        var gp1 = g - 1;
        var m2 = machNumber * machNumber;
        return 1f / MathF.Pow(1 + 0.5f * gp1 * m2, g / gp1);
    }
    
    /// <summary>
    /// v = sqrt(2γ/(γ−1)·R·T0·(1 − (p/p0)^((γ−1)/γ))). For example, γ = 1.4, R = 287, T0 = 3000 and
    /// p/p0 = 0.01 give 0.01^0.2857 ≈ 0.268, so v² ≈ 7 × 287 × 3000 × 0.732 ≈ 4.41e6, and v ≈ 2100.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ComputeExhaustVelocity(GasProperties inletGas, GasConditions stagnationConditions, float exhaustPressure)
    {
        var t0 = stagnationConditions.Temperature;
        var r = inletGas.SpecificGasConstant;
        var g = inletGas.Gamma;
        
        var gm1 = g - 1.0f;
        var pRatio = MathF.Pow(exhaustPressure / stagnationConditions.Pressure, gm1 / g);
        
        var v2 = 2 * g/gm1 * r * t0 * (1 - pRatio);
        return MathF.Sqrt(v2);
    }
}
/// <summary>
/// Result of one nozzle evaluation; ExhaustArea and Exhaust describe the separated plume when
/// separation occurred, and the nozzle exit otherwise.
/// </summary>
public struct NozzlePerformance
{
    public required float MassFlowRate;
    public required GasConditions Exhaust;
    public required float ExhaustArea;
    /// Exhaust velocity considering flow separation.
    public required float ActualExhaustVelocity;
    public required float AmbientPressure;
    public required float FlowSeparationSeverity;

    /// Thrust due to exhaust momentum (ṁ × v_exit)
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float GetMomentumThrust() => MassFlowRate * ActualExhaustVelocity;
    
    /// Thrust due to pressure difference (Δp × A_exit). Can be negative if exhaust pressure < ambient.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float GetPressureThrust() => (Exhaust.Pressure - AmbientPressure) * ExhaustArea;

    /// <summary>
    /// This sum can be negative when over-expansion makes the pressure term exceed the momentum
    /// term; ThrusterController uses this raw value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float GetTotalThrust() => GetMomentumThrust() + GetPressureThrust();
    
    /// <summary>
    /// Folds pressure thrust into one effective velocity so that thrust = ṁ × v_eff.
    /// </summary>
    public readonly RocketPerformance GetRocketPerformance()
    {
        if (MassFlowRate <= 0)
            return new RocketPerformance
            {
                MassFlowRate = 0,
                EffectiveExhaustVelocity = 0
            };
        
        var topDownTotal = GetMomentumThrust();
        var bottomUpPressure = GetPressureThrust();
        // The pressure term may cancel the momentum thrust but never reverse it. For example, ṁ =
        // 10 and v = 2000 give 20000, so a pressure term of −30000 is clamped to −20000.
        bottomUpPressure = Math.Max(bottomUpPressure, -topDownTotal);
        // With ṁ = 10, v = 2000 and pressure thrust −5000: 2000 − 5000/10 = 1500.
        var effectiveExhaustVelocity = ActualExhaustVelocity + bottomUpPressure / MassFlowRate;
        effectiveExhaustVelocity = Math.Max(effectiveExhaustVelocity, 0.0f);
        
        return new RocketPerformance
        {
            MassFlowRate = MassFlowRate,
            EffectiveExhaustVelocity = effectiveExhaustVelocity,
        };
    }
    
    /// <summary>
    /// Shared value returned by ComputePerformance when there is no flow.
    /// </summary>
    public static readonly NozzlePerformance Zero = new()
    {
        MassFlowRate = 0,
        Exhaust = GasConditions.Zero,
        ExhaustArea = 0,
        ActualExhaustVelocity = 0,
        AmbientPressure = 0,
        FlowSeparationSeverity = 0.0f,
    };
}
/// <summary>
/// Plain data describing an exhaust plume; nothing here computes these fields.
/// </summary>
public struct PlumeData
{
    public required GasProperties Gas;
    public required GasConditions Exhaust;
    /// The exhaust velocity inferred from exit temperature. The actual velocity may be larger due to fully expanded plume conditions.
    /// I.e. for e-sep jet separated from nozzle.
    public required float ApparentExhaustVelocity;
    /// Actual nozzle exit radius, not the fluid core.
    public required float NozzleExitRadius;
    /// Chamber to exit pressure
    public required float NozzlePressureRatio;
    /// Ratio of observed exhaust plume radius to nozzle exit radius.
    public required float JetExpansionRatio;
    public required float ExpansionAngle;
    /// Approximate exhaust plume radius.
    public required float ExpansionRadius;
    /// Normalized ideal gas density.
    public required float Density;
    /// Density threshold for reaching radius of interest.
    public required float DensityThreshold;
    public required float MachNumber;
    public required float MachAngle;
    public required float FullyExpandedMach;
    public required float DesignMach;
    public required float MachDiskAreaRatio;
    /// Exhaust temperature in Kelvins
    public required float ExhaustTemperature;
    /// "Normalized" throat radius.
    public required float ThroatRadius;
    /// "Normalized" throat density.
    public required float ThroatDensity;
    public required float InletTemperature;
    
    /// <summary>
    /// A property, so each access builds a new value; the gas has zero gamma and gas constant.
    /// </summary>
    public static PlumeData Zero => new()
    {
        Gas = new GasProperties() { Gamma = 0, SpecificGasConstant = 0 },
        Exhaust = GasConditions.Zero,
        ApparentExhaustVelocity = 0,
        NozzlePressureRatio = 0,
        NozzleExitRadius = 0,
        JetExpansionRatio = 0,
        ExpansionAngle = 0,
        ExpansionRadius = 0,
        Density = 0,
        DensityThreshold = 0,
        MachNumber = 0,
        MachAngle = 0,
        FullyExpandedMach = 0,
        DesignMach = 0,
        MachDiskAreaRatio = 0,
        ExhaustTemperature = 0,
        ThroatRadius = 0,
        ThroatDensity = 0,
        InletTemperature = 0,
    };
}
/// <summary>
/// Thrust reduced to mass flow and one effective velocity.
/// </summary>
public struct RocketPerformance
{
    public required float MassFlowRate;
    public required float EffectiveExhaustVelocity;
    /// <summary>
    /// For example, 10 × 1500 = 15000; it never goes negative when built by GetRocketPerformance.
    /// </summary>
    public readonly float TotalThrust => MassFlowRate * EffectiveExhaustVelocity;

    public static readonly RocketPerformance Zero = new()
    {
        MassFlowRate = 0,
        EffectiveExhaustVelocity = 0
    };
}
/// <summary>
/// A group of rocket cores driven together as one thruster; it derives which translation and
/// rotation axes its nozzles can serve and what force and torque they supply.
/// </summary>
public class ThrusterController : ModuleStateful<ThrusterController, ThrusterControllerState, ThrusterControllerGlobalState, EmptyStruct>, IActivate, IPartParent
{
    /// <summary>
    /// Only cores whose state reports available propellant add to thrust.
    /// </summary>
    public required RocketCore[] Cores;
    /// <summary>
    /// When set, replaces the computed control map entirely.
    /// </summary>
    public required ThrusterMapFlags? ManualControlMap;
    public bool IsActive { get; internal set; } = true;
    public float3 ThrustLocationVehicleAsmb;
    /// <summary>
    /// The longest MinimumPulseTime among Cores; it scales the minimum impulses in the authority.
    /// </summary>
    public float MinimumPulseTime;

    public ThrusterController(string templateId)
        : base(templateId)
    {
    }
    
    /// <summary>
    /// Adds one controller module for each controller template entry of the part.
    /// </summary>
    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var controllerTemplate in template.RocketThrusterControllers)
        {
            part.Modules.Add<ThrusterController>(controllerTemplate.Create(part));
        }
    }
    
    /// <summary>
    /// The state starts with zero intent and zero pulse, commanded at the start of universe time;
    /// there is no effect state.
    /// </summary>
    public override void CreateStates(out ThrusterControllerState state, out EmptyStruct fxState)
    {
        state = ThrusterControllerState.Zero(UniverseTime.BeginningOfTime);
        fxState = default;
    }
    
    /// <summary>
    /// Only queues an activation input event; IsActive is not changed here.
    /// </summary>
    public void SetIsActive(Vehicle vehicle, bool activationState)
    {
        var input = new InputEvents.IActivateInputData
        {
            Operation = InputEvents.ActivateOp.Thruster,
            Vehicle = vehicle,
            ThrusterController = this,
            ActivationState = activationState,
        };
        InputEvents.IActivateInputBuffer.Add(input);
    }

    /// <summary>
    /// The jets' authority for the step: every active thruster's control map and intended torque
    /// and force in the control frame, from its cores that have propellant, at the vehicle's
    /// centre of mass and the ambient pressure, summed per sign into the vehicle-wide authority
    /// (the weaker side of each axis).
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        // Does nothing unless both the thruster and core module sets exist for this vehicle.
        if (!TryGetOrCreateFrom(context.Updaters, out var thrusters) || !RocketCore.TryGetOrCreateFrom(context.Updaters, out var cores))
            return;

        ref readonly var props = ref context.States.Props;
        var ambientPressure = context.States.Environment.AtmosphericPressure;
        var ctrl2Body = floatQuat.Pack(context.Ctrl2Body);
        ref var global = ref thrusters.GlobalState;
        // Clears the whole global state, including Authority, when mass, centre of mass, pressure
        // or control frame moved beyond tolerance. Taking `global` by ref lets that reset persist.
        global.ValidateCache(props.BoundingSphereRadiusBody, props.CenterOfMassAsmb, props.TotalMass, ambientPressure, ctrl2Body);

        // Accumulators that every active controller adds magnitudes into, one per sign of each
        // axis.
        var negative = ThrusterAuthority.Zero;
        var positive = ThrusterAuthority.Zero;
        var coreStates = cores.GetReadOnlyStates();
        foreach (var thruster in thrusters.Modules)
        {
            if (!thruster.IsActive)
                continue;
            // Each controller writes its new state for this step, read through the by-ref handle.
            ref var state = ref thrusters.GetNewState(thruster);
            thruster.RecomputeDynamicData(ref state, ref negative, ref positive, coreStates, props.CenterOfMassAsmb, ambientPressure, ctrl2Body);
        }

        // Per axis, the authority is the smaller of the two sides' totals, so it is zero unless
        // thrusters act in both directions.
        global.Authority = negative.ConservativeWith(positive);
    }

    /// <summary>
    /// Must run before RecomputeDynamicData so the pulse-based minimum impulses use current core
    /// data; with no cores the pulse time stays 0.
    /// </summary>
    public void RecomputeStaticData()
    {
        ThrustLocationVehicleAsmb = float3.Zero;
        MinimumPulseTime = 0;
        foreach (var core in Cores)
        {
            MinimumPulseTime = Math.Max(MinimumPulseTime, core.MinimumPulseTime);
        }
    }

    /// <summary>
    /// Sums the thrust and torque about the centre of mass over every nozzle of each core with
    /// propellant. It also averages, per control axis, how well each nozzle's thrust direction
    /// turns the vehicle, and then sets the control map and the intended action.
    /// </summary>
    public void RecomputeDynamicData(
        ref ThrusterControllerState state, 
        ref ThrusterAuthority negativeAuthority,
        ref ThrusterAuthority positiveAuthority,
        ReadOnlySpan<RocketCoreState> coreStates, 
        float3 centerMassAsmb, 
        float ambientPressure,
        floatQuat ctrl2Body)
    {
        // The control frame axes expressed in the assembly frame, used for both the torque test
        // and the final projection.
        var ctrlXAsmb = Float3Ex.Transform(float3.UnitX, ctrl2Body);
        var ctrlYAsmb = Float3Ex.Transform(float3.UnitY, ctrl2Body);
        var ctrlZAsmb = Float3Ex.Transform(float3.UnitZ, ctrl2Body);
        
        var totalThrustAsmb = float3.Zero;
        var totalTorqueAsmb = float3.Zero;
        var controlAccum = float3.Zero;
        int nozzleCount = 0;
        
        foreach (var core in Cores)
        {
            // Cores without propellant add nothing and are not counted in nozzleCount.
            if (!coreStates[core.StatesIdx].IsPropellantAvailable)
                continue;
            
            // Core conditions at full throttle; authority is computed as if every nozzle fired
            // fully.
            var coreCondition = core.ComputeConditions(1f);
            
            foreach (var nozzle in core.Rocket.Nozzles)
            {
                // Each nozzle counts, even one with zero thrust whose direction then adds 0 to the
                // average.
                nozzleCount++;
                
                var matrixAsmb2VehicleAsmb = nozzle.Parent.MatrixAsmb2VehicleAsmb;
                var parentPartLocalToAsmb = float4x4.Pack(ref matrixAsmb2VehicleAsmb);
                var asmb2VehicleAsmb = nozzle.Parent.Asmb2VehicleAsmb;
                var parentBodyToAsmb = floatQuat.Pack(ref asmb2VehicleAsmb);
                
                var nozzlePerformance = nozzle.ComputePerformance(coreCondition, ambientPressure);
                
                var totalThrust = nozzlePerformance.GetTotalThrust();
                
                // Thrust points opposite the exhaust, rotated by the parent assembly rotation.
                var thrustAsmb = totalThrust * Float3Ex.Transform(-nozzle.ExhaustDirectionAsmb, parentBodyToAsmb);
                // The full parent transform (rotation and translation) places the nozzle, since
                // the lever arm needs a position.
                var thrustPosition = Float3Ex.Transform(nozzle.LocationAsmb, parentPartLocalToAsmb);
                var thrustLeverArm = thrustPosition - centerMassAsmb;
                totalThrustAsmb += thrustAsmb;
                // Torque r × F about the centre of mass, in the assembly frame.
                totalTorqueAsmb += float3.Cross(thrustLeverArm, thrustAsmb);
                
                var dirToThrust = Float3Ex.NormalizeOrZero(thrustAsmb);
                // axis·(r × F) equals F·(axis × r), so the dot with this unit vector is the cosine
                // between the thrust and the direction that would turn the vehicle about the
                // control X axis. It ranges from −1 to 1.
                var perp0 = Float3Ex.NormalizeOrZero(float3.Cross(ctrlXAsmb, thrustLeverArm));
                var perp1 = Float3Ex.NormalizeOrZero(float3.Cross(ctrlYAsmb, thrustLeverArm));
                var perp2 = Float3Ex.NormalizeOrZero(float3.Cross(ctrlZAsmb, thrustLeverArm));
                controlAccum.X += float3.Dot(dirToThrust, perp0);
                controlAccum.Y += float3.Dot(dirToThrust, perp1);
                controlAccum.Z += float3.Dot(dirToThrust, perp2);
            }
        }

        // Averaging keeps each component in −1..1 so the fixed thresholds in ComputeControlMap
        // hold for any nozzle count.
        if (nozzleCount > 0)
            controlAccum /= nozzleCount;

        // Compute basis in control frame
        var thrustDirCtrl = ToControlFrame(Float3Ex.NormalizeOrZero(totalThrustAsmb));

        // The manual map wins; the computed thrust and torque are still used for the intended
        // action.
        if (ManualControlMap is { } manual)
            state.ControlMap = manual;
        else
            state.ControlMap = ComputeControlMap(thrustDirCtrl, controlAccum);
        // Thrust and torque are passed as full magnitudes in the control frame, while the map used
        // only unit directions and averages.
        ComputeIntendedAction(ref state, ref negativeAuthority, ref positiveAuthority, ToControlFrame(totalThrustAsmb), ToControlFrame(totalTorqueAsmb));

        // Projects onto the three control axes; this is a rotation because those axes come from a
        // quaternion.
        float3 ToControlFrame(float3 asmb) => new float3(float3.Dot(asmb, ctrlXAsmb), float3.Dot(asmb, ctrlYAsmb), float3.Dot(asmb, ctrlZAsmb));
    }
    
    /// <summary>
    /// Translation needs thrust within 60° of an axis (component &gt; 0.5), and rotation needs an
    /// average efficiency above 0.1. For example, a thrust direction of (0.9, 0, −0.43) sets only
    /// TranslateForward. X, Y and Z map to roll, pitch and yaw.
    /// </summary>
    static ThrusterMapFlags ComputeControlMap(float3 thrustDirCtrl, float3 torqueEfficiency)
    {
        var map = ThrusterMapFlags.None;
        if (thrustDirCtrl.X > 0.5) map |= ThrusterMapFlags.TranslateForward;
        if (thrustDirCtrl.X < -0.5) map |= ThrusterMapFlags.TranslateBackward;
        if (thrustDirCtrl.Y > 0.5) map |= ThrusterMapFlags.TranslateRight;
        if (thrustDirCtrl.Y < -0.5) map |= ThrusterMapFlags.TranslateLeft;
        if (thrustDirCtrl.Z > 0.5) map |= ThrusterMapFlags.TranslateDown;
        if (thrustDirCtrl.Z < -0.5) map |= ThrusterMapFlags.TranslateUp;
        if (torqueEfficiency.X > 0.1) map |= ThrusterMapFlags.RollRight;
        if (torqueEfficiency.X < -0.1) map |= ThrusterMapFlags.RollLeft;
        if (torqueEfficiency.Y > 0.1) map |= ThrusterMapFlags.PitchUp;
        if (torqueEfficiency.Y < -0.1) map |= ThrusterMapFlags.PitchDown;
        if (torqueEfficiency.Z > 0.1) map |= ThrusterMapFlags.YawRight;
        if (torqueEfficiency.Z < -0.1) map |= ThrusterMapFlags.YawLeft;
        return map;
    }

    /// <summary>
    /// Each axis has a pair of flags, and each half-branch requires the matching sign of the
    /// component. So at most one of each pair fires, and an intended component is either the full
    /// value or 0.
    /// </summary>
    void ComputeIntendedAction(
        ref ThrusterControllerState state,
        ref ThrusterAuthority negativeAuthority,
        ref ThrusterAuthority positiveAuthority,
        float3 thrust,
        float3 torque)
    {
        // All four are reset so that axes this step does not serve stay zero.
        state.IntendedTorque = float3.Zero;
        state.IntendedTorqueInv = float3.Zero;
        state.IntendedForce = float3.Zero;
        state.IntendedForceInv = float3.Zero;

        var controlMap = state.ControlMap;
        var minPulse = MinimumPulseTime;

        // For example, torque.X = −4 with RollLeft gives IntendedTorque.X = −4 and an inverse of
        // −0.25. The negative side then gains 4 in total torque and 4 × minPulse in minimum
        // impulse, so authority stores magnitudes on both sides.
        if (controlMap.IsSet(ThrusterMapFlags.RollLeft) && torque.X < 0)
        {
            state.IntendedTorque.X += torque.X;
            state.IntendedTorqueInv.X += 1.0f / torque.X;
            negativeAuthority.TotalTorque.X -= torque.X;
            negativeAuthority.MinRotationalImpulse.X -= minPulse * torque.X;

        }
        if (controlMap.IsSet(ThrusterMapFlags.RollRight) && torque.X > 0)
        {
            
            state.IntendedTorque.X += torque.X;
            state.IntendedTorqueInv.X += 1.0f / torque.X;
            positiveAuthority.TotalTorque.X += torque.X;
            positiveAuthority.MinRotationalImpulse.X += minPulse * torque.X;
        }
        if (controlMap.IsSet(ThrusterMapFlags.PitchDown) && torque.Y < 0)
        {
            state.IntendedTorque.Y += torque.Y;
            state.IntendedTorqueInv.Y += 1.0f / torque.Y;
            negativeAuthority.TotalTorque.Y -= torque.Y;
            negativeAuthority.MinRotationalImpulse.Y -= minPulse * torque.Y;
        }
        if (controlMap.IsSet(ThrusterMapFlags.PitchUp) && torque.Y > 0)
        {
            state.IntendedTorque.Y += torque.Y;
            state.IntendedTorqueInv.Y += 1.0f / torque.Y;
            positiveAuthority.TotalTorque.Y += torque.Y;
            positiveAuthority.MinRotationalImpulse.Y += minPulse * torque.Y;
        }
        if (controlMap.IsSet(ThrusterMapFlags.YawLeft) && torque.Z < 0)
        {
            
            state.IntendedTorque.Z += torque.Z;
            state.IntendedTorqueInv.Z += 1.0f / torque.Z;
            negativeAuthority.TotalTorque.Z -= torque.Z;
            negativeAuthority.MinRotationalImpulse.Z -= minPulse * torque.Z;
        }
        if (controlMap.IsSet(ThrusterMapFlags.YawRight) && torque.Z > 0)
        {
            state.IntendedTorque.Z += torque.Z;
            state.IntendedTorqueInv.Z += 1.0f / torque.Z;
            positiveAuthority.TotalTorque.Z += torque.Z;
            positiveAuthority.MinRotationalImpulse.Z += minPulse * torque.Z;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateBackward) && thrust.X < 0)
        {
            state.IntendedForce.X += thrust.X;
            state.IntendedForceInv.X += 1.0f / thrust.X;
            negativeAuthority.TotalForce.X -= thrust.X;
            negativeAuthority.MinLinearImpulse.X -= minPulse * thrust.X;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateForward) && thrust.X > 0)
        {
            state.IntendedForce.X += thrust.X;
            state.IntendedForceInv.X += 1.0f / thrust.X;
            positiveAuthority.TotalForce.X += thrust.X;
            positiveAuthority.MinLinearImpulse.X += minPulse * thrust.X;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateLeft) && thrust.Y < 0)
        {
            state.IntendedForce.Y += thrust.Y;
            state.IntendedForceInv.Y += 1.0f / thrust.Y;
            negativeAuthority.TotalForce.Y -= thrust.Y;
            negativeAuthority.MinLinearImpulse.Y -= minPulse * thrust.Y;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateRight) && thrust.Y > 0)
        {
            state.IntendedForce.Y += thrust.Y;
            state.IntendedForceInv.Y += 1.0f / thrust.Y;
            positiveAuthority.TotalForce.Y += thrust.Y;
            positiveAuthority.MinLinearImpulse.Y += minPulse * thrust.Y;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateUp) && thrust.Z < 0)
        {
            state.IntendedForce.Z += thrust.Z;
            state.IntendedForceInv.Z += 1.0f / thrust.Z;
            negativeAuthority.TotalForce.Z -= thrust.Z;
            negativeAuthority.MinLinearImpulse.Z -= minPulse * thrust.Z;
        }
        if (controlMap.IsSet(ThrusterMapFlags.TranslateDown) && thrust.Z > 0)
        {
            state.IntendedForce.Z += thrust.Z;
            state.IntendedForceInv.Z += 1.0f / thrust.Z;
            positiveAuthority.TotalForce.Z += thrust.Z;
            positiveAuthority.MinLinearImpulse.Z += minPulse * thrust.Z;
        }
    }

    /// <summary>
    /// Consumes one running id for this instance and saves only the activation flag.
    /// </summary>
    public override SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        var saveData = new SaveData();
        saveData.LocalInstanceId = localRunningId++;
        saveData.InstanceOf = TemplateId;
        saveData.ActiveInStage = IsActive;
        return saveData;
    }
    
    public override void ApplySaveData(SaveDataBase saveData, ModuleStateList states)
    {
        // A direct cast, so a save record of another type throws InvalidCastException.
        var data = (SaveData)saveData;
        IsActive = data.ActiveInStage;
    }
    
    [System.Xml.Serialization.XmlType(TypeName = "ThrusterController")]
    public class SaveData : ModuleBase.SaveDataBase
    {
        [System.Xml.Serialization.XmlAttribute("ActiveInStage")]
        public bool ActiveInStage;

        public override void OnDataLoad(Mod mod) { }
    }
}
/// <summary>
/// Per-step, per-controller state; the Inv fields hold reciprocals of the intended components, or
/// zero where an axis is unused.
/// </summary>
public struct ThrusterControllerState
{
    public required ThrusterMapFlags ControlMap;
    public required float3 IntendedTorque;
    public required float3 IntendedTorqueInv;
    public required float3 IntendedForce;
    public required float3 IntendedForceInv;
    public required float3 TorqueFraction;
    public required float3 ForceFraction;
    public required bool IsPropellantAvailable;
    public required double CommandPulseTime;
    public required UniverseTime CommandTime;
    public required bool WasActive;

    /// <summary>
    /// A function rather than a shared value, because the command time varies.
    /// </summary>
    public static ThrusterControllerState Zero(UniverseTime commandTime) => new()
    {
        ControlMap = ThrusterMapFlags.None,
        IntendedTorque = float3.Zero,
        IntendedTorqueInv = float3.Zero,
        IntendedForce = float3.Zero,
        IntendedForceInv = float3.Zero,
        TorqueFraction = float3.Zero,
        ForceFraction = float3.Zero,
        IsPropellantAvailable = false,
        CommandPulseTime = 0.0,
        CommandTime = commandTime,
        WasActive = false,
    };
    
    /// <summary>
    /// Always full throttle; the burn length comes from the commanded pulse time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RocketCoreCommand GetCoreCommand()
    {
        return new RocketCoreCommand
        {
            Throttle = 1.0f,
            BurnTime = CommandPulseTime,
            LastCommandTime = CommandTime,
        };
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsNonzero() => CommandPulseTime > 0.0;
}
/// <summary>
/// Vehicle-wide values shared by all controllers: the inputs the authority was last computed for,
/// and the authority itself.
/// </summary>
public struct ThrusterControllerGlobalState
{
    public required float3 CachedCenterOfMassAsmb;
    public required float CachedMass;
    public required float CachedAmbientPressure;
    public required floatQuat CachedCtrl2Body;
    public required ThrusterAuthority Authority;

    public static ThrusterControllerGlobalState Zero => new()
    {
        CachedCenterOfMassAsmb = float3.Zero,
        CachedMass = 0,
        CachedAmbientPressure = 0,
        CachedCtrl2Body = floatQuat.Identity,
        Authority = ThrusterAuthority.Zero,
    };
    
    /// <summary>
    /// Returns true when the stored inputs still match. Otherwise it zeroes everything, Authority
    /// included, and stores the new inputs. It must be called through a reference for the reset to
    /// stick.
    /// </summary>
    public bool ValidateCache(
        float boundingSphereRadius,
        float3 centerOfMassAsmb, 
        float mass, 
        float ambientPressure,
        floatQuat ctrl2Body)
    {
        if (IsCacheValid(boundingSphereRadius, centerOfMassAsmb, mass, ambientPressure, ctrl2Body))
            return true;
            
        this = Zero;
        CachedCenterOfMassAsmb = centerOfMassAsmb;
        CachedMass = mass;
        CachedAmbientPressure = ambientPressure;
        CachedCtrl2Body = ctrl2Body;
        return false;
    }
    
    public readonly bool IsCacheValid(
        float boundingSphereRadius, 
        float3 centerOfMassAsmb, 
        float mass, 
        float ambientPressure,
        floatQuat ctrl2Body)
    {
        // Exact equality, so any change of control frame invalidates.
        if (ctrl2Body != CachedCtrl2Body) return false;
        
        // The centre of mass may move 0.1% of the bounding radius; radius 20 allows 0.02.
        var com = (1.0 / 1000.0) * boundingSphereRadius;
        if ((centerOfMassAsmb - CachedCenterOfMassAsmb).Length() > com)
            return false;
        
        // Mass may differ by 0.1% of the larger value: 1000 against 1001 gives a tolerance of
        // 1.001, so a difference of 1 is still valid.
        var tolerance = (1.0 / 1000.0) * Math.Max(mass, CachedMass);
        if (Math.Abs(mass - CachedMass) > tolerance)
            return false;

        // The pressure tolerance is absolute, not relative.
        if (Math.Abs(ambientPressure - CachedAmbientPressure) > 100.0)
            return false;
        
        return true;
    }
}
/// <summary>
/// Per-axis capability: totals as positive magnitudes, and the smallest impulse one minimum pulse
/// can deliver.
/// </summary>
public struct ThrusterAuthority
{
    public required float3 TotalTorque;
    public required float3 TotalForce;
    public required float3 MinRotationalImpulse;
    public required float3 MinLinearImpulse;

    public static ThrusterAuthority Zero => new()
    {
        TotalTorque = float3.Zero,
        TotalForce = float3.Zero,
        MinRotationalImpulse = float3.Zero,
        MinLinearImpulse = float3.Zero,
    };

    /// <summary>
    /// Combines two sides pessimistically: the smaller force and torque, and the larger minimum
    /// impulse. For example, torque 10 against 6 gives 6, and minimum impulse 0.2 against 0.5 gives
    /// 0.5.
    /// </summary>
    public ThrusterAuthority ConservativeWith(in ThrusterAuthority other)
    {
        return new ThrusterAuthority
        {
            TotalTorque = new()
            {
                X = Math.Min(TotalTorque.X, other.TotalTorque.X),
                Y = Math.Min(TotalTorque.Y, other.TotalTorque.Y),
                Z = Math.Min(TotalTorque.Z, other.TotalTorque.Z),
            },
            TotalForce = new()
            {
                X = Math.Min(TotalForce.X, other.TotalForce.X),
                Y = Math.Min(TotalForce.Y, other.TotalForce.Y),
                Z = Math.Min(TotalForce.Z, other.TotalForce.Z),
            },
            MinRotationalImpulse = new()
            {
                X = Math.Max(MinRotationalImpulse.X, other.MinRotationalImpulse.X),
                Y = Math.Max(MinRotationalImpulse.Y, other.MinRotationalImpulse.Y),
                Z = Math.Max(MinRotationalImpulse.Z, other.MinRotationalImpulse.Z),
            },
            MinLinearImpulse = new()
            {
                X = Math.Max(MinLinearImpulse.X, other.MinLinearImpulse.X),
                Y = Math.Max(MinLinearImpulse.Y, other.MinLinearImpulse.Y),
                Z = Math.Max(MinLinearImpulse.Z, other.MinLinearImpulse.Z),
            },
        };
    }
}
