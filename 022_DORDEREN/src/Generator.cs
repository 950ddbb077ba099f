/*
 * Builds one Generator module for each generator entry on a part's template and links each to the
 * first EngineController already on that part. Each update then marks a generator active,
 * producing its full rating, when any core of that engine has throttle above zero. Each generator
 * owns a PowerManager that RecreateManager replaces and Dispose releases. The draw methods show
 * the manager's flow overlay and the state as text.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// An electrical power generator.
/// </summary>
public class Generator :
    ModuleStateful<Generator, GeneratorState, EmptyStruct, EmptyStruct>,
    IFlowManagerHost
{
    public required string Id;

    public required Watts Produced;

    /// <summary>InstanceId of the <see cref="EngineController"/> on the same part at construction. Zero if none.</summary>
    public ulong EngineInstanceId;

    /// <summary> The power manager for managing power supply/demand. </summary>
    public required PowerManager PowerManager;

    public void RecreateManager(PartTree tree)
    {
        // ShowFlow is read before disposal so the display toggle carries over to the new manager
        // built for the same part.
        var showFlow = PowerManager.ShowFlow;

        PowerManager.Dispose();
        PowerManager = new(Parent);
        PowerManager.ShowFlow = showFlow;
    }

    public void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) =>
        PowerManager.OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

    void IFlowManagerHost.OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego) =>
        OnDrawUi(inViewport, in matrixVehicleAsmb2Ego);

    protected Generator(string templateId)
        : base(templateId)
    {
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        foreach (var data in template.Generators)
        {
            // Every module from this template gets the template's Id, so a part with two generator
            // entries holds two modules with the same Id.
            var module = new Generator(template.Id)
            {
                Id = template.Id,
                Parent = part,
                Produced = new Watts((float)(double)data.Produced),
                PowerManager = new(part)
            };
            // Only EngineController modules added to the part before this point are found; with
            // none, EngineInstanceId stays zero.
            var engines = part.Modules.Get<EngineController>();
            if (engines.Length > 0)
            {
                module.EngineInstanceId = engines[0].InstanceId;
            }

            part.Modules.Add(module);
        }
    }

    /// <summary>
    /// A generator produces its rating while its part's engine has a core burning.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        // If either updater set is unavailable, no generator state is written this update.
        if (!TryGetOrCreateFrom(context.Updaters, out var generators)
            || !RocketCore.TryGetOrCreateFrom(context.Updaters, out var cores))
            return;

        var coreStates = cores.GetReadOnlyStates();
        foreach (var generator in generators.Modules)
        {
            var active = false;
            if (context.Modules.TryGetById(generator.EngineInstanceId, out EngineController? engine) && engine is not null)
            {
                // Any single core is enough: throttles of 0 and 0.3 give active true.
                foreach (var core in engine.Cores)
                    active |= coreStates[core.StatesIdx].Throttle > 0f;
            }

            ref var state = ref generators.GetNewState(generator);
            state.Active = active;
            // An inactive generator reports zero watts, not its rating.
            state.Produced = active ? generator.Produced : new Watts(0f);
        }
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out GeneratorState state, out EmptyStruct fxState)
    {
        state = default;
        fxState = default;
    }

    public override void Dispose()
    {
        PowerManager?.Dispose();
    }

    public void DrawStateInfo(in GeneratorState state)
    {
        // The formatted power text is built in this stack buffer, with no heap allocation.
        Span<char> wattsBuffer = stackalloc char[128];

        ImGuiHelper.DrawTextWidget("Generator Active:"u8, state.Active ? "Yes" : "No");

        SpanBuilder builder = new(wattsBuffer);
        PowerReference.ToNearest(state.Produced.Value(), ref builder);
        ImGuiHelper.DrawTextWidget("Producing:"u8, builder);
    }
}
