/*
 * Models a rocket engine controller module on a part and computes the thrust and mass flow it
 * delivers. ComputeActivePerformance returns zero when the engine is inactive or has no
 * propellant. At full throttle in vacuum it returns the VacuumData field as is. Otherwise it sums
 * every nozzle of every core through RocketControllerData.ComputeFromCores. Activation requests go
 * through an input buffer rather than setting IsActive directly. Saving and loading round-trip the
 * active flag, the sequence and a combustor flow rule, and EngineControllerState holds the
 * commanded throttle and burn time that GetCoreCommand passes to cores.
 */
using Ellatix.Numerics;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DORDEREN;

public class EngineController : ModuleStateful<EngineController, EngineControllerState, EngineControllerGlobalState, EmptyStruct>, ISequenced, IActivate, IPartParent
{
    public int Sequence { get; set; }
    public required RocketCore[] Cores;
    public required float MinimumThrottle;

    public RocketControllerData VacuumData = RocketControllerData.Zero;

    public RocketControllerData SeaLevelData = RocketControllerData.Zero;

    public bool IsActive { get; internal set; } = false;

    public EngineController(string templateId) : base(templateId)
    {
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        // Adds one controller module per RocketEngineControllers entry of the template, and none
        // when that list is empty.
        foreach (var engineTemplate in template.RocketEngineControllers)
        {
            var module = engineTemplate.Create(part);
            part.Modules.Add<EngineController>(module);
        }
    }

    public override void CreateStates(out EngineControllerState state, out EmptyStruct fxState)
    {
        state = EngineControllerState.Zero(UniverseTime.BeginningOfTime);
        fxState = default;
    }

    public RocketControllerData ComputeActivePerformance(in EngineControllerState state, float3 centerOfMassAsmb, float ambientPressure, float throttle) 
    {
        // This check comes first, so an inactive or dry engine never reaches the per-core
        // computation.
        if (!IsActive || !state.IsPropellantAvailable) return RocketControllerData.Zero;
        // The shortcut applies only when both conditions hold; for example, throttle 0.5 at zero
        // pressure still goes through the cores.
        if (ambientPressure <= 0f && throttle >= 1.0f) return VacuumData;

        return RocketControllerData.ComputeFromCores(Cores.AsSpan(), centerOfMassAsmb, ambientPressure, throttle);
    }
    
    /// <summary>
    /// Score 0340* - The activation state of the engine can be actively changed by flight sequence.
    /// The activation state determines whether the engine can be ignited and fired for thrust.
    /// </summary>
    public void SetIsActive(Vehicle vehicle, bool activationState)
    {
        // This method does not change IsActive itself; it only adds the activation request for
        // this controller and vehicle to InputEvents.IActivateInputBuffer.
        var inputData = new InputEvents.IActivateInputData()
        {
            Operation = InputEvents.ActivateOp.Engine,
            Vehicle = vehicle,
            EngineController = this,
            ActivationState = activationState
        };
        InputEvents.IActivateInputBuffer.Add(inputData);
    }

    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // The post-increment gives this module the current id and advances the caller's counter,
        // so a counter at 5 saves id 5 and leaves 6 for the next module. FlowRule is taken only
        // when Cores[0] is a Combustor and is null otherwise.
        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            ActiveInStage = IsActive,
            Sequence = Sequence,
            FlowRule = Cores.Length > 0 && Cores[0] is Combustor combustor ? combustor.PersistedFlowRule : null,
        };
    }

    public override void ApplySaveData(ModuleBase.SaveDataBase saveData, ModuleStateList states) 
    {
        SaveData sd = (SaveData)saveData;

        IsActive = sd.ActiveInStage;
        // A saved Sequence of 0 keeps the current value; zero is also the value an omitted
        // attribute loads as.
        if (sd.Sequence != 0)
            Sequence = sd.Sequence;

        // The single saved flow rule is written to every combustor, and a null rule overwrites
        // theirs with null.
        foreach (var core in Cores)
        {
            if (core is Combustor combustor)
                combustor.PersistedFlowRule = sd.FlowRule;
        }
    }
    
    [XmlType(TypeName = "EngineController")]
    public new class SaveData : ModuleBase.SaveDataBase
    {
        [XmlAttribute("ActiveInStage")]
        public bool ActiveInStage;

        [XmlAttribute]
        public int Sequence;

        [XmlElement]
        public FlowRule? FlowRule;

        /// <summary>
        /// XmlSerializer calls these ShouldSerialize methods, so a zero Sequence and a null
        /// FlowRule are left out of the saved XML.
        /// </summary>
        public bool ShouldSerializeSequence() => Sequence != 0;
        public bool ShouldSerializeFlowRule() => FlowRule is not null;

        public override void OnDataLoad(Mod mod)
        {
        }
    }
}

public struct EngineControllerState
{
    /// <summary>
    /// Indicates if the propellant is available. Enables engine ignition.
    /// </summary>
    public required bool IsPropellantAvailable;

    /// <summary>
    /// The throttling percentage of the engine. A final result of 1.0 is 100%.
    /// </summary>
    public required float CommandThrottle;

    /// <summary>
    /// The length of time to burn. 
    /// </summary>
    public required double CommandBurnTime;

    public required UniverseTime CommandTime;

    public required bool WasActive;

    /// <summary>
    /// Returns a state with no propellant, no command and not active, stamped with the given time;
    /// CreateStates stamps it with UniverseTime.BeginningOfTime.
    /// </summary>
    public static EngineControllerState Zero(UniverseTime commandTime) => new()
    {
        IsPropellantAvailable = false,
        CommandThrottle = 0f,
        CommandBurnTime = 0d,
        CommandTime = commandTime,
        WasActive = false,
    };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RocketCoreCommand GetCoreCommand()
    {
        return new RocketCoreCommand
        {
            Throttle = CommandThrottle,
            BurnTime = CommandBurnTime,
            LastCommandTime = CommandTime,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsNonzero() => CommandThrottle > 0.0f || CommandBurnTime > 0d;
}

public struct RocketControllerData
{
    public required float3 ThrustMax;
    public required float MassFlowRateMax;
    public required float MinimumThrottle;

    public static readonly RocketControllerData Zero = new()
    {
        ThrustMax = float3.Zero,
        MassFlowRateMax = 0f,
        MinimumThrottle = 0f,
    };

    /// <summary>
    /// Sums thrust vectors and mass flow over all nozzles of all cores. MinimumThrottle starts at 1
    /// and ends as the smallest core minimum. An empty span yields zero thrust, zero flow and
    /// MinimumThrottle 1.
    /// </summary>
    public static RocketControllerData ComputeFromCores(ReadOnlySpan<RocketCore> cores, float3 centerMassAsmb, float ambientPressure, float throttle) 
    {
        var data = default(RocketControllerData);
        data.MinimumThrottle = 1f;
        foreach (var core in cores)
        {
            // The throttle is clamped into each core's own range; for example, 0.2 against a core
            // minimum of 0.4 is evaluated at 0.4.
            var conditions = core.ComputeConditions(Math.Clamp(throttle, core.MinimumThrottle, 1f));
            data.MinimumThrottle = Math.Min(data.MinimumThrottle, core.MinimumThrottle);
            foreach (var nozzle in core.Rocket.Nozzles)
            {
                var asmb2VehicleAsmb = nozzle.Parent.Asmb2VehicleAsmb;
                var quatAsmb2VehicleAsmb = floatQuat.Pack(ref asmb2VehicleAsmb);
                var performance = nozzle.ComputePerformance(in conditions, ambientPressure);
                float totalThrust = performance.GetTotalThrust();
                // Thrust acts opposite the exhaust direction. That direction is rotated from the
                // nozzle parent's assembly frame into the vehicle assembly frame before it is
                // scaled by the total thrust.
                float3 worldThrust = totalThrust * Float3Ex.Transform(-nozzle.ExhaustDirectionAsmb, quatAsmb2VehicleAsmb);

                data.ThrustMax += worldThrust;
                data.MassFlowRateMax += performance.MassFlowRate;
            }
        }

        return data;
    }
}

public struct RocketCoreConditions
{
    public required GasProperties Gas;
    public required GasConditions Core;
    public required GasConditions Exit;

    /// <summary>
    /// Gamma is 1.0 to prevent division by zero.
    /// </summary>
    public static readonly RocketCoreConditions Zero = new()
    {
        Gas = new() { Gamma = 1.0f, SpecificGasConstant = 8.314463f },
        Core = GasConditions.Zero,
        Exit = GasConditions.Zero,
    };
}

public struct RocketActiveTimeRecord
{
    public bool WasActiveLastFrame;
    public double StartupTime;
    public double ShutdownTime;

    public void RecordStart(double inTime)
    {
        // Starting clears any earlier ShutdownTime, while RecordShutdown leaves WasActiveLastFrame
        // unchanged; only Reset clears that flag.
        WasActiveLastFrame = true;
        StartupTime = inTime;
        ShutdownTime = 0;
    }

    public void RecordShutdown(double inTime)
    {
        ShutdownTime = inTime;
    }

    public void Reset()
    {
        WasActiveLastFrame = false;
        StartupTime = 0;
        ShutdownTime = 0;
    }
}
