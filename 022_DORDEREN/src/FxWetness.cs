/*
 * Tracks how wet a vehicle is as one fraction stored in module state. CreateComponents adds one
 * FxWetness module to the full part, but only when a subpart has a model module and the full part
 * has no FxWetness yet. On each update, UpdateModules sets every module's new state to 1 when the
 * vehicle's bounding sphere reaches below the ocean radius. Otherwise it lowers the state toward
 * 0.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class FxWetness : ModuleStateful<FxWetness, FxWetnessState, EmptyStruct, EmptyStruct>
{
    public const float WETNESS_DRY_TIME = 60f;

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        if (template.IsSubPart)
            return;

        var hasModels = false;
        foreach (var subPart in part.SubParts)
        {
            if (!subPart.Modules.Get<PartModelModule>().IsEmpty ||
                !subPart.Modules.Get<PartModelDynamicModule>().IsEmpty)
            {
                hasModels = true;
                break;
            }
        }

        var fullPart = part.FullPart;
        // The IsEmpty check on the full part means a repeat call for the same full part adds no
        // second module.
        if (!hasModels || !fullPart.Modules.Get<FxWetness>().IsEmpty)
            return;

        var module = new FxWetness() { Parent = fullPart };
        fullPart.Modules.Add(module);
    }

    /// <summary>
    /// A vehicle reaching into the ocean is soaked at once; out of it, its parts dry linearly over
    /// <see cref="WETNESS_DRY_TIME"/>.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        if (!TryGetOrCreateFrom(context.Updaters, out var wetnesses) || wetnesses.NumModules <= 0)
            return;

        ref readonly var environment = ref context.States.Environment;
        var distanceFromCenter = (context.States.Origin.PositionBub + context.States.Kinematic.PositionPhys).Length();
        // The vehicle counts as in water when the near edge of its bounding sphere lies inside the
        // ocean radius; an ocean radius of 0 or less means no ocean. Example: distance 1005,
        // sphere radius 10 and ocean radius 1000 give 995 < 1000, so the vehicle is wet.
        var inWater = environment.OceanRadius > 0.0
            && distanceFromCenter - context.States.Props.BoundingSphereRadiusBody < environment.OceanRadius;
        // This is the amount removed per update. A DeltaTime of 0.5 s gives 0.5 / 60 ≈ 0.0083, so
        // a fully wet part is dry after 60 s.
        var drying = (float)(context.DeltaTime / WETNESS_DRY_TIME);
        foreach (var module in wetnesses.Modules)
        {
            ref var state = ref wetnesses.GetNewState(module);
            // Leaving the water starts drying from wherever the fraction stands. The clamp keeps
            // it from going below 0.
            state.WetnessFraction = inWater ? 1f : float.Max(0f, state.WetnessFraction - drying);
        }
    }

    public override void CreateStates(out FxWetnessState state, out EmptyStruct fxState)
    {
        state = FxWetnessState.Zero;
        fxState = default;
    }
}

[PoolType<FxWetness, FxWetnessState, EmptyStruct, EmptyStruct>]
public struct FxWetnessState
{
    public static readonly FxWetnessState Zero = new()
    {
        WetnessFraction = 0
    };
    
    public required float WetnessFraction;
}
