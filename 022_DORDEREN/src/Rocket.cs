/*
 * Models rocket engines as a Rocket that pairs one core with its nozzles, and an abstract core
 * that turns controller commands into throttle and burn timers. UpdateRockets runs in a fixed
 * order each step. First, cores read propellant availability from the mole states and apply their
 * controller's command. Next, engine and thruster controllers learn whether any of their cores has
 * propellant. Last, each nozzle reads its rocket's core state, gimbal rotation and the ambient
 * pressure. Cores bind their propellant feed connectors once the full part is built, and core
 * state tracks burn time, a minimum pulse and one-step start and stop flags.
 */
using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
    public class Rocket : Module<Rocket>, IDisposable
    {
        public required RocketCore Core;
        public required RocketNozzle[] Nozzles;

        /// <summary>
        /// Sum of every nozzle's mass flow rate under full-throttle conditions, set by
        /// RefreshMaxMassFlowRate; it is zero when there are no nozzles.
        /// </summary>
        public float MaxMassFlowRate;

        public Rocket(string templateId) : base(templateId) { }

        public override void OnFullPartCreated()
        {
            if (Nozzles.Length == 0)
                DefaultCategory.Log.Warning($"Rocket '{TemplateId}' on part '{Parent.Id}' has core '{Core.TemplateId}' but no nozzles; it will produce no thrust");

            // Full power is the core's conditions at throttle 1, which form the basis for the
            // maximum flow.
            var fullPower = Core.ComputeConditions(1.0f);
            RefreshMaxMassFlowRate(in fullPower);
        }

        public void RefreshMaxMassFlowRate(in RocketCoreConditions fullPower)
        {
            var combined = 0.0f;
            foreach (var nozzle in Nozzles)
                combined += nozzle.ComputePerformance(in fullPower, 0.0f).MassFlowRate;
            MaxMassFlowRate = combined;
        }

        public void RefreshExhaustFx()
        {
            // Exhaust limits come from the core's design conditions rather than the current
            // throttle; each nozzle receives the design gas density at its exhaust state and that
            // exhaust temperature.
            var designConditions = Core.ComputeDesignConditions();
            foreach (var nozzle in Nozzles)
            {
                var nozzlePerf = nozzle.ComputePerformance(in designConditions, 0.0f);
                nozzle.MaxExhaustDensity = designConditions.Gas.ComputeDensity(nozzlePerf.Exhaust);
                nozzle.MaxExhaustTemperature = nozzlePerf.Exhaust.Temperature;
            }
        }

        /// <summary>
        /// One step of every engine: each core checks its propellant and follows its active
        /// controller's command; each nozzle then takes its core's conditions, its gimbal's
        /// deflection and the ambient pressure. Controllers learn whether their cores have
        /// propellant.
        /// </summary>
        public static void UpdateRockets(in ModuleUpdateContext context)
        {
            // Cores, nozzles and moles are all required, and the step does nothing when any of the
            // three is missing.
            if (!RocketCore.TryGetOrCreateFrom(context.Updaters, out var cores)
                || !RocketNozzle.TryGetOrCreateFrom(context.Updaters, out var nozzles)
                || !Mole.TryGetOrCreateFrom(context.Updaters, out var moles))
                return;

            // Controllers and gimbals are optional; a null list makes the matching command arm or
            // gimbal lookup fall through.
            EngineController.TryGetOrCreateFrom(context.Updaters, out var engines);
            ThrusterController.TryGetOrCreateFrom(context.Updaters, out var thrusters);
            Gimbal.TryGetOrCreateFrom(context.Updaters, out var gimbals);
            var moleStates = moles.GetReadOnlyStates();

            var anyFiring = false;
            foreach (var core in cores.Modules)
            {
                ref var state = ref cores.GetNewState(core);
                // Availability is settled before the command is applied, with the state's
                // IsNonzero result passed as the burning flag.
                state.IsPropellantAvailable = core.ComputePropellantAvailable(moleStates, state.IsNonzero());
                // A command comes only from an active engine or thruster controller whose list is
                // present; anything else, a null controller included, gives
                // RocketCoreCommand.Zero.
                var command = core.Controller switch
                {
                    EngineController { IsActive: true } engine when engines is not null =>
                        engines.GetReadOnlyStates()[engine.StatesIdx].GetCoreCommand(),
                    ThrusterController { IsActive: true } thruster when thrusters is not null =>
                        thrusters.GetReadOnlyStates()[thruster.StatesIdx].GetCoreCommand(),
                    _ => RocketCoreCommand.Zero,
                };
                core.UpdateState(context.DeltaTime, ref state, command, moleStates);
                // IsAnyFiring becomes true when at least one core ends the step with positive
                // throttle.
                anyFiring |= state.Throttle > 0f;
            }
            cores.GlobalState.IsAnyFiring = anyFiring;

            var coreStates = cores.GetReadOnlyStates();
            if (engines is not null)
            {
                foreach (var engine in engines.Modules)
                    engines.GetNewState(engine).IsPropellantAvailable = AnyPropellant(engine.Cores, coreStates);
            }
            if (thrusters is not null)
            {
                foreach (var thruster in thrusters.Modules)
                    thrusters.GetNewState(thruster).IsPropellantAvailable = AnyPropellant(thruster.Cores, coreStates);
            }

            // Ambient pressure is read once from the environment and shared by all nozzles.
            var ambientPressure = context.States.Environment.AtmosphericPressure;
            foreach (var nozzle in nozzles.Modules)
            {
                // Nozzles that belong to no rocket are skipped.
                if (nozzle.Rocket is not { } rocket)
                    continue;

                ref readonly var coreState = ref coreStates[rocket.Core.StatesIdx];
                // A gimbal rotation is passed only when the nozzle's part has a gimbal and gimbal
                // states exist; otherwise the nozzle receives null.
                doubleQuat? gimbal2Asmb = nozzle.Parent.GimbalAsmb is { } gimbal && gimbals is not null
                    ? gimbals.GetReadOnlyStates()[gimbal.StatesIdx].Gimbal2Asmb
                    : null;
                ref var nozzleState = ref nozzles.GetNewState(nozzle);
                // The nozzle's performance is updated before its plume data, and both read the
                // same core state and ambient pressure.
                nozzle.UpdateState(in coreState, gimbal2Asmb, ambientPressure, ref nozzleState);
                nozzle.UpdatePlumeData(in coreState, ref nozzleState, ambientPressure);
            }
        }

        /// <summary>
        /// A controller has propellant if any one of its cores reports it; a controller with no
        /// cores gets false.
        /// </summary>
        private static bool AnyPropellant(RocketCore[] cores, ReadOnlySpan<RocketCoreState> coreStates)
        {
            foreach (var core in cores)
            {
                if (coreStates[core.StatesIdx].IsPropellantAvailable)
                    return true;
            }
            return false;
        }

        public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
        {
            foreach (var rocketTemplate in template.Rockets)
            {
                // Each rocket template yields one module, which is added to the part.
                var rocket = rocketTemplate.Create(part);
                part.Modules.Add(rocket);
            }
        }
    }

    public abstract class RocketCore : ModuleStateful<RocketCore, RocketCoreState, RocketCoreGlobalState, EmptyStruct>
    {
        /// <summary>
        /// How long a core keeps firing, in the same units as dt, once it starts from idle, even
        /// when its commanded burn time is shorter.
        /// </summary>
        public required float MinimumPulseTime;
        /// <summary>
        /// Lowest positive throttle; positive commands below it are raised to it.
        /// </summary>
        public required float MinimumThrottle;
        public required Reaction Reaction;

        /// <summary>
        /// A null Rocket or Controller means no Rocket names this core or no controller drives it,
        /// and OnFullPartCreated logs a warning for each case.
        /// </summary>
        public Rocket Rocket = null;
        public IActivate Controller = null;

        // The tank connectors this core draws propellant from, bound once on the built full part
        // from the part's resolved feeds. Empty when unresolved.
        public Part.Connector[] FeedConnectors = Array.Empty<Part.Connector>();

        public abstract float MaxChamberPressure { get; }

        public RocketCore(string templateId) : base(templateId) { }

        public override void OnFullPartCreated()
        {
            // Feeds are bound before the checks, so a core missing a Rocket or controller still
            // gets its connectors.
            BindFeedPoints(Parent.FullPart);

            if (Rocket == null)
                DefaultCategory.Log.Warning($"Rocket core '{TemplateId}' on part '{Parent.Id}' is referenced by no Rocket (no Rocket names it as its Core); it will produce no thrust");
            else if (Controller == null)
                DefaultCategory.Log.Warning($"Rocket core '{TemplateId}' on part '{Parent.Id}' has no controller driving its Rocket '{Rocket.TemplateId}' (no RocketEngineController/RocketThrusterController references it); it cannot be activated");
        }

        // Binds this core's propellant feed connectors from the full part's resolved feeds.
        protected virtual void BindFeedPoints(Part fullPart)
        {
            var feeds = FindResolvedFeeds(fullPart);
            if (feeds == null)
                return;
            FeedConnectors = BindFeedConnectors(fullPart, feeds);
        }

        // The resolved feeds naming this core, or null if none resolved.
        protected ResolvedConsumerFeeds FindResolvedFeeds(Part fullPart)
        {
            // The full part itself matches an empty sub-part id, while a sub-part matches by its
            // own Id.
            var subPartId = ReferenceEquals(Parent, fullPart) ? "" : Parent.Id;
            foreach (var resolved in fullPart.Template.ConsumerFeeds)
                if (resolved.ConsumerId == TemplateId && resolved.SubPartId == subPartId)
                    return resolved;
            // The first matching resolved feed is used; with none, a warning naming the part or
            // sub-part is logged and null leaves FeedConnectors empty.
            var where = subPartId.Length > 0 ? $"sub-part '{subPartId}' of part '{fullPart.Id}'" : $"part '{fullPart.Id}'";
            DefaultCategory.Log.Warning($"Rocket core '{TemplateId}' on {where} bound no propellant feeds; its FeedsFrom wiring did not resolve, so it will reach no propellant");
            return null;
        }

        // Binds each resolved feed's connector on the full part.
        protected static Part.Connector[] BindFeedConnectors(Part fullPart, ResolvedConsumerFeeds feeds)
        {
            // An empty id list returns the shared empty array instead of allocating one.
            if (feeds.ConnectorIds.Length == 0)
                return Array.Empty<Part.Connector>();
            var connectors = new Part.Connector[feeds.ConnectorIds.Length];
            for (var i = 0; i < connectors.Length; i++)
                connectors[i] = fullPart.GetConnectorInstance(feeds.ConnectorIds[i]);
            return connectors;
        }

        /// <summary>
        /// Finds a container module of type T by template id, on the full part when subPartId is
        /// empty or else on the first sub-part with that Id; throws when either the sub-part or the
        /// container is missing.
        /// </summary>
        protected T FindFeedContainer<T>(Part fullPart, string subPartId, string containerId) where T : Module<T>, IDisposable
        {
            var host = fullPart;
            if (subPartId.Length > 0)
            {
                host = null;
                foreach (var subPart in fullPart.SubParts)
                    if (subPart.Id == subPartId)
                    {
                        host = subPart;
                        break;
                    }
                if (host == null)
                    throw new Exception($"Rocket core {TemplateId} on {fullPart.Id} has no sub-part '{subPartId}'");
            }

            var containers = host.Modules.Get<T>();
            for (var i = 0; i < containers.Length; i++)
            {
                var container = containers[i];
                if (container.TemplateId == containerId)
                    return container;
            }
            throw new Exception($"Rocket core {TemplateId} on {fullPart.Id} feeds from unknown container '{containerId}'");
        }

        public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
        {
            foreach (var rocketTemplate in template.RocketCores)
            {
                var rocket = rocketTemplate.Create(part);
                part.Modules.Add(rocket);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void CreateStates(out RocketCoreState state, out EmptyStruct fxState)
        {
            // New cores start from Zero, with no propellant, no throttle and cleared timers.
            state = RocketCoreState.Zero;
            fxState = default;
        }

        public abstract RocketCoreConditions ComputeConditions(float throttle);
        public abstract RocketCoreConditions ComputeDesignConditions();

        public abstract bool ComputePropellantAvailable(ReadOnlySpan<MoleState> moleStates, bool isBurning);
        public abstract void ConsumePropellant(Span<MoleState> moleStates, float mass);

        public abstract bool TryPrepareDrain(CoreDrainState slot, in DrainContext ctx);
        public abstract bool TryAccumulateDrain(CoreDrainState slot, in DrainContext ctx);

        /// <summary>
        /// Advances a core by dt in order: normalize the command, count down both timers, then
        /// start, hold or stop the burn. A command counts as new only when its LastCommandTime is
        /// later than the last one stored.
        /// </summary>
        public virtual void UpdateState(double dt, ref RocketCoreState state, RocketCoreCommand command, ReadOnlySpan<MoleState> moleStates)
        {
            // Math.Clamp throws when MinimumThrottle is above 1. A positive command throttle is
            // raised to at least MinimumThrottle, while a throttle of 0 or less stays 0. For
            // example, a minimum of 0.2 turns 0.1 into 0.2.
            command.Throttle = command.Throttle <= 0.0f ? 0.0f : Math.Clamp(command.Throttle, MinimumThrottle, 1.0f);
            // Negative burn times become zero.
            command.BurnTime = Math.Max(command.BurnTime, 0.0f);

            state.ActivatedThisFrame = false;
            state.DeactivatedThisFrame = false;

            var prevThrottle = state.Throttle;

            // A command lacking either throttle or burn time becomes a full stop. If it is new, it
            // clears the remaining burn time, but an unfinished minimum pulse keeps the previous
            // throttle.
            if (command.Throttle <= 0.0f || command.BurnTime <= 0.0f)
            {
                command.Throttle = 0.0f;
                command.BurnTime = 0.0f;
            }

            // Time stamps rather than values mark a command as new, so repeating the same command
            // each step does not restart the burn; the stored time is replaced by the command's
            // every step.
            var commandIsNew = command.LastCommandTime > state.LastCommandTime;
            state.LastCommandTime = command.LastCommandTime;

            // Timers count down before isBurning is read, so 0.3 remaining with a dt of 0.5 clamps
            // to 0 and counts as idle.
            state.ThrustTimeRemaining = Math.Max(0.0, state.ThrustTimeRemaining - dt);
            state.MinThrustTimeRemaining = Math.Max(0.0, state.MinThrustTimeRemaining - dt);

            var isBurning = state.ThrustTimeRemaining > 0.0 || state.MinThrustTimeRemaining > 0.0;

            // Without propellant the core shuts off and both timers are cleared, whatever the
            // command says.
            if (!state.IsPropellantAvailable)
            {
                state.Throttle = 0.0f;
                state.ThrustTimeRemaining = 0.0f;
                state.MinThrustTimeRemaining = 0.0f;
            }
            else
            {
                if (commandIsNew)
                {
                    state.ThrustTimeRemaining = command.BurnTime;

                    if (command.BurnTime > 0.0f)
                    {
                        // The minimum pulse and the activation flag apply only when starting from
                        // idle; a new command during a burn replaces the burn time and throttle
                        // without restarting the pulse.
                        if (!isBurning)
                        {
                            state.MinThrustTimeRemaining = MinimumPulseTime;
                            state.ActivatedThisFrame = true;
                        }

                        state.Throttle = command.Throttle;
                    }
                }

                // Throttle holds until both timers run out, so a minimum pulse of 0.5 with a burn
                // time of 0.1 fires for 0.5.
                if (state.ThrustTimeRemaining <= 0.0f && state.MinThrustTimeRemaining <= 0.0f)
                {
                    state.Throttle = 0.0f;
                }
            }

            // Deactivation is the change from positive to non-positive throttle within this call,
            // and conditions are recomputed from the final throttle.
            state.DeactivatedThisFrame = prevThrottle > 0.0f && state.Throttle <= 0.0f;
            state.Conditions = ComputeConditions(state.Throttle);
        }

        public override void Dispose() { }
    }

    public struct RocketCoreCommand
    {
        public required float Throttle;
        public required double BurnTime;
        public required UniverseTime LastCommandTime;

        public static RocketCoreCommand Zero => new()
        {
            Throttle = 0.0f,
            BurnTime = 0.0,
            LastCommandTime = UniverseTime.BeginningOfTime,
        };

        /// <summary>
        /// Counts as nonzero only when throttle and burn time are both positive.
        /// </summary>
        public readonly bool IsNonzero() => Throttle > 0.0f && BurnTime > 0.0;
    }

    public struct RocketCoreState
    {
        public required RocketCoreConditions Conditions;
        public required bool IsPropellantAvailable;

        public required float Throttle;
        public required double ThrustTimeRemaining;
        public required double MinThrustTimeRemaining;

        public required float MassFlowRate;

        public required bool ActivatedThisFrame;
        public required bool DeactivatedThisFrame;

        public required UniverseTime LastCommandTime;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool IsNonzero() => Throttle > 0.0f || ThrustTimeRemaining > 0.0 || MinThrustTimeRemaining > 0.0 || ActivatedThisFrame || DeactivatedThisFrame;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly double GetActualThrustTime()
        {
            // The effective remaining burn is the longer of the two timers, so 0.1 and 0.4 give
            // 0.4.
            return Math.Max(ThrustTimeRemaining, MinThrustTimeRemaining);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ClearAll()
        {
            // Resets every field, including LastCommandTime, so any command with a later time
            // counts as new.
            this = Zero;
        }

        /// <summary>
        /// Debug rows for throttle as a percentage, mass flow rate, and the core's exit and chamber
        /// pressure and temperature.
        /// </summary>
        public readonly void DrawStateInfo()
        {
            Span<char> chars = stackalloc char[128];

            ImGuiHelper.BeginColumns(columnCount: 2);

            ImGuiHelper.Draw2ColumnTextWidget("Throttle", (Throttle * 100.0f).ToString("N1") + " %%");

            var builder = new Core.SpanBuilder(chars);
            MassRateReference.ToNearest(MassFlowRate, ref builder);
            ImGuiHelper.Draw2ColumnTextWidget("Mass Flow Rate", builder);

            builder = new Core.SpanBuilder(chars);
            PressureReference.ToNearest(Conditions.Exit.Pressure, ref builder);
            ImGuiHelper.Draw2ColumnTextWidget("Exit Pressure", builder);

            builder = new Core.SpanBuilder(chars);
            TemperatureReference.ToNearest(Conditions.Exit.Temperature, ref builder);
            ImGuiHelper.Draw2ColumnTextWidget("Exit Temperature", builder);

            builder = new Core.SpanBuilder(chars);
            PressureReference.ToNearest(Conditions.Core.Pressure, ref builder);
            ImGuiHelper.Draw2ColumnTextWidget("Chamber Pressure", builder);

            builder = new Core.SpanBuilder(chars);
            TemperatureReference.ToNearest(Conditions.Core.Temperature, ref builder);
            ImGuiHelper.Draw2ColumnTextWidget("Chamber Temperature", builder);

            ImGuiHelper.EndColumns();
        }

        /// <summary>
        /// LastCommandTime starts at BeginningOfTime so that the first command with a later time is
        /// treated as new.
        /// </summary>
        public static readonly RocketCoreState Zero = new()
        {
            Conditions = RocketCoreConditions.Zero,
            IsPropellantAvailable = false,
            Throttle = 0.0f,
            ThrustTimeRemaining = 0.0,
            MinThrustTimeRemaining = 0.0,
            MassFlowRate = 0.0f,
            ActivatedThisFrame = false,
            DeactivatedThisFrame = false,
            LastCommandTime = UniverseTime.BeginningOfTime,
        };
    }
}
