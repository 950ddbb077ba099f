namespace DORDEREN
{
    /// <summary>
    /// Added at most once per full part, and only when one of its subparts has a dynamic model
    /// module.
    /// </summary>
    public class FxTemperature : ModuleStateful<FxTemperature, FxTemperatureState, EmptyStruct, EmptyStruct>
    {
        public const float EMISSIVITY_TIME_CONSTANT = 15f;
        public const float FROST_MELT_TIME_CONSTANT = 8f;

        public const float COOLDOWN_EPSILON = 0.01f;

        /// <summary>Time (seconds) of continuous deposition until the thin film saturates.</summary>
        public const float THIN_FILM_SATURATION_TIME = 100f;

        /// <summary>time (seconds) to fully develop a heavy deposit from zero.</summary>
        public const float FROST_BUILD_TIME = 60f;

        /// <summary>time (seconds) to fully shed a heavy deposit to zero.</summary>
        public const float FROST_THAW_TIME = 30f;

        /// <summary>Airstream speed (m/s) at/below which the airstream sheds nothing.</summary>
        public const float FROST_THAW_VELOCITY_MIN = 2f;

        /// <summary>Airstream speed (m/s) at/above which the airstream thaw is at its fastest.</summary>
        public const float FROST_THAW_VELOCITY_MAX = 7f;

        public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
        {
            // Subpart templates never create the module; only the full part's template does.
            if (template.IsSubPart) return;
            bool radiative = false;
            foreach (Part subPart in part.SubParts)
                if (!subPart.Modules.Get<PartModelDynamicModule>().IsEmpty) { radiative = true; break; }

            Part fullPart = part.FullPart;
            // The null check keeps a second module off the same full part.
            if (!radiative || fullPart.FxTemperature != null) return;
            FxTemperature module = new() { Parent = fullPart };
            fullPart.FxTemperature = module;
            fullPart.Modules.Add<FxTemperature>(module);
        }

        /// <summary>
        /// Each full part's glow follows the hottest firing nozzle of its subtree with the emissivity
        /// time constant, and the thin film builds while any of them fires until it saturates.
        /// </summary>
        public static void UpdateModules(in ModuleUpdateContext context)
        {
            if (!TryGetOrCreateFrom(context.Updaters, out var temperatures)
                || !RocketNozzle.TryGetOrCreateFrom(context.Updaters, out var nozzles))
                return;

            var nozzleStates = nozzles.GetReadOnlyStates();
            var dt = (float)context.DeltaTime;
            foreach (var module in temperatures.Modules)
            {
                var firing = 0f;
                foreach (var nozzle in module.Parent.FullPart.SubtreeModules.Get<RocketNozzle>())
                {
                    ref readonly var nozzleState = ref nozzleStates[nozzle.StatesIdx];
                    if (nozzleState.ThrustTime > 0.0)
                        firing = float.Max(firing, nozzleState.ThrustFraction);
                }

                ref var state = ref temperatures.GetNewState(module);
                state.EmissivityFraction += (firing - state.EmissivityFraction) * (1f - float.Exp(-dt / EMISSIVITY_TIME_CONSTANT));
                if (firing > 0f)
                    state.ThinFilmFraction = float.Min(1f, state.ThinFilmFraction + dt / THIN_FILM_SATURATION_TIME);
            }
        }

        public override void CreateStates(out FxTemperatureState state, out EmptyStruct fxState)
        {
            // The state starts with no emissivity and no thin film.
            state = FxTemperatureState.Zero;
            fxState = new EmptyStruct();
        }
    }

    public struct FxTemperatureState
    {
        /// <summary>
        /// Both members are required, so every construction, including Zero, sets them.
        /// </summary>
        public required float EmissivityFraction;
        public required float ThinFilmFraction;

        public static readonly FxTemperatureState Zero = new()
        {
            EmissivityFraction = 0f,
            ThinFilmFraction = 0f
        };
    }
}
