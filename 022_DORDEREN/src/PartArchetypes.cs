using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance.Buffers;
using MathNet.Numerics;

namespace DORDEREN;

/// <summary>
/// Lazily caches one template <see cref="Part"/> tree for tooltip queries without retaining per-template trees.
/// </summary>
public sealed class PartArchetypes : IDisposable
{
    /// <summary>
    /// ISA sea-level ambient pressure in pascals used as the reference point for the "Sea level" row.
    /// </summary>
    private const float SEA_LEVEL_PRESSURE = 101325f;

    /// <summary>
    /// Glyph sequence rendered before a non-final branch in the tooltip tree.
    /// </summary>
    private const string TREE_BRANCH_GLYPH = "\n├─ ";

    /// <summary>
    /// Glyph sequence rendered before the final branch in the tooltip tree.
    /// </summary>
    private const string TREE_BRANCH_LAST_GLYPH = "\n└─ ";

    /// <summary>
    /// Template associated with the currently cached part tree, or <see langword="null"/> when no archetype is loaded.
    /// </summary>
    private PartTemplate? _template;

    /// <summary>
    /// Single transient <see cref="Part"/> tree matching <see cref="_template"/>, or <see langword="null"/> when no archetype is loaded.
    /// </summary>
    private Part? _part;

    /// <summary>
    /// Returns the transient <see cref="Part"/> tree for <paramref name="template"/>, rebuilding the cached tree when the template changes.
    /// </summary>
    /// <param name="template">Template whose part tree to expose.</param>
    /// <returns>The cached <see cref="Part"/> tree for <paramref name="template"/>.</returns>
    public Part FindOrBuild(PartTemplate template)
    {
        // The cache hit is by reference, not by Id. A different template instance with the same Id
        // still rebuilds, and a cached template with no tree also rebuilds.
        if (ReferenceEquals(_template, template) && _part is { } cached) return cached;

        // Only one tree is kept at a time, so the previous tree is disposed before the new one is
        // built.
        Clear();
        var part = new Part(template.Id, template, parent: null);
        // Derived values such as the rolled-up mass properties must be initialised before any
        // Append method reads them.
        part.Tree.ReinitializeDerivedValues();
        // The cache is filled only after construction succeeds. If the constructor or
        // reinitialisation throws, the cache stays empty and the next call retries.
        _template = template;
        _part = part;
        return part;
    }

    /// <summary>
    /// Drops the currently cached archetype. The next <see cref="FindOrBuild(PartTemplate)"/> call rebuilds from scratch.
    /// </summary>
    public void Clear()
    {
        // The old tree is disposed before its reference is dropped, so it is not left live once
        // the cache moves on.
        _part?.Tree.Dispose();
        _part = null;
        _template = null;
    }

    /// <inheritdoc />
    public void Dispose() => Clear();

    /// <summary>
    /// Iterates <see cref="ModLibrary.AllParts"/>, eagerly builds each top-level root, and logs an error for any exception encountered during construction.
    /// </summary>
    public static void WarnOnMalformedParts()
    {
        foreach (var template in ModLibrary.AllParts.GetList())
        {
            // Sub-part templates are skipped, and only top-level templates are constructed as
            // roots here.
            if (template.IsSubPart) continue;

            try
            {
                var part = new Part(template.Id, template, parent: null);
                part.Tree.ReinitializeDerivedValues();
                part.Tree.Dispose();
            }
            catch (Exception ex)
            {
                // A failing template is logged and the loop moves on, so one malformed part does
                // not stop checks of the rest.
                DefaultCategory.Log.Error($"Part '{template.Id}' fails during construction:");
                DefaultCategory.Log.Error(ex);
            }
        }
    }

    /// <summary>
    /// Appends the tooltip body for <paramref name="template"/>. Reads only from parts module templates and the host <see cref="Part"/> CoM and mass.
    /// </summary>
    /// <param name="template">Template whose tooltip to render.</param>
    /// <param name="sb">Destination tooltip buffer the renderer seeds.</param>
    public void AppendTooltip(PartTemplate template, ref Core.SpanBuilder sb)
    {
        // Asking for a different template disposes the tree cached for the previous one.
        var part = FindOrBuild(template);

        sb.Append(template.DisplayName);

        // The call order below sets the order of the tooltip lines.
        AppendMass(part, ref sb);
        AppendVolume(part, ref sb);
        AppendPowerGenerated(part, ref sb);
        AppendCharge(part, ref sb);
        AppendPowerConsumed(part, ref sb);
        AppendThrust(part, ref sb);
        AppendTankRoleAffinity(part, ref sb);
        AppendDecouplerForce(part, ref sb);
    }

    /// <summary>
    /// Adds a "Mass" line when the part has positive aggregated mass.
    /// </summary>
    /// <param name="part">Part archetype whose rolled-up mass to read.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendMass(Part part, ref Core.SpanBuilder sb)
    {
        var mass = part.Tree.StaticMassPropsAsmb.Props.Mass;
        // Zero or negative mass, for example a part with no massive modules, omits the line.
        if (mass <= 0f) return;
        sb.Append("\nMass: ");
        MassReference.ToNearest(mass, ref sb);
    }

    /// <summary>
    /// Adds a "Volume" line covering cumulative <see cref="Tank.StorageVolume"/>, when positive.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendVolume(Part part, ref Core.SpanBuilder sb)
    {
        // Volume is summed over every tank. For example, tanks of 0.5 and 1.5 give 2.0.
        float volume = 0;
        var tanks = part.Tree.Tanks.Modules;
        for (var i = 0; i < tanks.Length; i++)
        {
            var tank = tanks[i];
            volume += tank.StorageVolume;
        }
        if (volume <= 0) return;
        sb.Append("\nVolume: ");
        VolumeReference.ToNearest(volume, ref sb);
    }

    /// <summary>
    /// Adds a "Power Generated" line covering producing <see cref="Generator"/> / <see cref="SolarPanel"/> snapshots, when positive.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendPowerGenerated(Part part, ref Core.SpanBuilder sb)
    {
        double average = 0;
        var generators = part.Tree.Generators.Modules;
        for (var i = 0; i < generators.Length; i++)
        {
            var g = generators[i];
            average += g.Produced.Value();
        }
        var panels = part.Tree.SolarPanels.Modules;
        for (var i = 0; i < panels.Length; i++)
        {
            var p = panels[i];
            average += p.Produced.Value();
        }
        // Generator and solar panel output are added into one total, and a non-positive total
        // omits the line.
        if (average <= 0) return;
        sb.Append("\nPower Generated: ");
        PowerReference.ToNearest(average, ref sb);
    }

    /// <summary>
    /// Adds one "Battery Capacity" line per <see cref="Battery"/>, sized against Maximum Capacity.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendCharge(Part part, ref Core.SpanBuilder sb)
    {
        var batteries = part.Tree.Batteries.Modules;
        for (var i = 0; i < batteries.Length; i++)
        {
            var battery = batteries[i];
            // Each battery gets its own line with no total, and a zero-capacity battery is still
            // listed.
            sb.Append("\nBattery Capacity: ");
            EnergyReference.ToNearestElectrical(battery.MaximumCapacity, ref sb);
        }
    }

    /// <summary>
    /// Adds a "Power Used" line covering <see cref="PowerConsumer.Consumed"/> from every power consumer on the part.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendPowerConsumed(Part part, ref Core.SpanBuilder sb)
    {
        double average = 0;
        var consumers = part.Tree.PowerConsumers.Modules;
        for (var i = 0; i < consumers.Length; i++)
        {
            var c = consumers[i];
            average += c.Consumed.Value();
        }
        if (average <= 0) return;
        sb.Append("\nPower Used: ");
        PowerReference.ToNearest(average, ref sb);
    }

    /// <summary>
    /// Adds one indented "Engine" block summed over every <see cref="EngineController"/> and one "Per Thruster" block for the strongest <see cref="ThrusterController"/> core on the part.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendThrust(Part part, ref Core.SpanBuilder sb)
    {
        var allCores = part.Tree.RocketCores.Modules;
        // A part with no rocket cores skips both blocks and never rents a buffer.
        if (allCores.IsEmpty) return;

        // ~10 cores per part is rare; rent from a pool instead.
        using var buffer = SpanOwner<RocketCore>.Allocate(allCores.Length);

        // Vacuum thrust decides whether the block appears. A block can therefore show zero
        // sea-level thrust when only vacuum thrust is positive.
        var engine = ComputeEnginePerformance(part, 0f);
        if (engine.Thrust > 0f)
        {
            // Vacuum figures are passed first and sea-level second, matching the AppendThrustBlock
            // parameters.
            AppendThrustBlock("Engine", engine, ComputeEnginePerformance(part, SEA_LEVEL_PRESSURE), ref sb);
            AppendPropellantBranch(GatherCores<EngineController>(part, buffer.Span), ref sb);
        }

        var thruster = ComputeThrusterPerformance(part, 0f);
        if (thruster.Thrust > 0f)
        {
            AppendThrustBlock("Per Thruster", thruster, ComputeThrusterPerformance(part, SEA_LEVEL_PRESSURE), ref sb);
            AppendPropellantBranch(GatherCores<ThrusterController>(part, buffer.Span), ref sb);
        }
    }

    /// <summary>
    /// Appends a single indented block of four sub-rows (Thrust SL, Thrust Vac, Isp SL, Isp Vac).
    /// </summary>
    /// <param name="title">Block header (e.g. <c>"Engine"</c>, <c>"Per Thruster"</c>).</param>
    /// <param name="vacuum">Vacuum thrust [N] and propellant mass flow [kg/s].</param>
    /// <param name="seaLevel">Sea-level thrust [N] and propellant mass flow [kg/s].</param>
    /// <param name="sb">Destination tooltip buffer.</param>
    private static void AppendThrustBlock(ReadOnlySpan<char> title, (float Thrust, float MassFlow) vacuum, (float Thrust, float MassFlow) seaLevel, ref Core.SpanBuilder sb)
    {
        sb.Append('\n');
        sb.Append(title);
        sb.Append(TREE_BRANCH_GLYPH);
        sb.Append("Thrust (SL): ");
        ForceReference.ToNearest(seaLevel.Thrust, ref sb);
        sb.Append(TREE_BRANCH_GLYPH);
        sb.Append("Thrust (Vac): ");
        ForceReference.ToNearest(vacuum.Thrust, ref sb);
        sb.Append(TREE_BRANCH_GLYPH);
        sb.Append("Isp (SL): ");
        // For example, 1000 N at 0.1 kg/s gives 1000 / (0.1 · 9.80665) ≈ 1019.72 s.
        sb.Append(ComputeIsp(seaLevel), "F2");
        sb.Append(" s");
        sb.Append(TREE_BRANCH_GLYPH);
        sb.Append("Isp (Vac): ");
        sb.Append(ComputeIsp(vacuum), "F2");
        sb.Append(" s");
    }

    /// <summary>
    /// Computes specific impulse <c>Thrust / (massFlow · g₀)</c>, returning zero when mass flow is non-positive.
    /// </summary>
    /// <param name="performance">Thrust [N] and propellant mass flow [kg/s].</param>
    /// <returns>Specific impulse [s].</returns>
    private static float ComputeIsp((float Thrust, float MassFlow) performance) => performance.MassFlow > 0f ? performance.Thrust / (performance.MassFlow * (float)Constants.STANDARD_GRAVITY) : 0f;

    /// <summary>
    /// Sums <see cref="RocketControllerData.ThrustMax"/> and <see cref="RocketControllerData.MassFlowRateMax"/> across every <see cref="EngineController"/>, evaluated at the given ambient pressure.
    /// </summary>
    /// <param name="part">Part whose engine controllers to sum.</param>
    /// <param name="ambientPressure">Ambient pressure in pascals; <c>0</c> for vacuum, <see cref="SEA_LEVEL_PRESSURE"/> for ISA sea level.</param>
    /// <returns>Total thrust [N] and propellant mass flow [kg/s] across the part's engine controllers.</returns>
    private static (float Thrust, float MassFlow) ComputeEnginePerformance(Part part, float ambientPressure)
    {
        float thrust = 0f, massFlow = 0f;
        // The mass-properties offset is handed to ComputeFromCores as the local origin offset for
        // every controller.
        var localOriginOffset = part.Tree.StaticMassPropsAsmb.Offset;
        var engines = part.Tree.Modules.Get<EngineController>();
        for (var i = 0; i < engines.Length; i++)
        {
            var controller = engines[i];
            var data = RocketControllerData.ComputeFromCores(controller.Cores, localOriginOffset, ambientPressure, 1f);
            // The magnitudes of each controller's thrust are added, so controllers pointing in
            // different directions never cancel. Two controllers of 500 N each give 1000 N.
            thrust += data.ThrustMax.Length();
            massFlow += data.MassFlowRateMax;
        }
        return (thrust, massFlow);
    }

    /// <summary>
    /// Returns the strongest single core across every <see cref="ThrusterController"/> on the part, evaluated at the given ambient pressure.
    /// </summary>
    /// <param name="part">Part whose thrusters to inspect.</param>
    /// <param name="ambientPressure">Ambient pressure in pascals; <c>0</c> for vacuum, <see cref="SEA_LEVEL_PRESSURE"/> for ISA sea level.</param>
    /// <returns>Thrust of the highest-thrust core [N] and its propellant mass flow [kg/s]; zero when the part has no thrusters.</returns>
    private static (float Thrust, float MassFlow) ComputeThrusterPerformance(Part part, float ambientPressure)
    {
        float peakThrust = 0f, massFlow = 0f;
        var localOriginOffset = part.Tree.StaticMassPropsAsmb.Offset;
        var thrusters = part.Tree.Modules.Get<ThrusterController>();
        for (var i = 0; i < thrusters.Length; i++)
        {
            var controller = thrusters[i];
            var cores = controller.Cores.AsSpan();
            for (var row = 0; row < cores.Length; row++)
            {
                // Cores without a Rocket are skipped and cannot set the peak.
                if (cores[row].Rocket is null) continue;
                // A one-element slice evaluates each core on its own rather than as part of its
                // controller's group.
                var data = RocketControllerData.ComputeFromCores(cores.Slice(row, 1), localOriginOffset, ambientPressure, 1f);
                var clusterThrust = data.ThrustMax.Length();
                // The strict comparison keeps the first core found on a tie. Mass flow is taken
                // from that same core, so Isp pairs thrust and flow from one core.
                if (clusterThrust <= peakThrust) continue;
                peakThrust = clusterThrust;
                massFlow = data.MassFlowRateMax;
            }
        }
        return (peakThrust, massFlow);
    }

    /// <summary>
    /// Collects every <see cref="RocketCore"/> in <paramref name="part"/> whose controller is of type <typeparamref name="TController"/> into <paramref name="buffer"/>.
    /// </summary>
    /// <typeparam name="TController">Controller type to match against <see cref="RocketCore.Controller"/>.</typeparam>
    /// <param name="part">Part whose cores to scan.</param>
    /// <param name="buffer">Destination span; its length must be at least the part's rocket core count.</param>
    /// <returns>The populated prefix of <paramref name="buffer"/>.</returns>
    private static ReadOnlySpan<RocketCore> GatherCores<TController>(Part part, Span<RocketCore> buffer) where TController : IActivate
    {
        var count = 0;
        var allCores = part.Tree.RocketCores.Modules;
        for (var i = 0; i < allCores.Length; i++)
        {
            var core = allCores[i];
            // The buffer must hold at least the part's rocket core count, or this write goes out
            // of range.
            if (core.Controller is TController) buffer[count++] = core;
        }
        return buffer[..count];
    }

    /// <summary>
    /// Appends one <c>"Propellant: …"</c> row listing each unique <see cref="Reaction.Name"/> across <paramref name="cores"/>, separated by <c>", "</c>.
    /// </summary>
    /// <param name="cores">Rocket cores contributing to the controller block.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendPropellantBranch(ReadOnlySpan<RocketCore> cores, ref Core.SpanBuilder sb)
    {
        var any = false;
        for (var i = 0; i < cores.Length; i++)
        {
            var name = cores[i].Reaction.Name;
            var duplicate = false;
            // This scans the earlier entries so each name is listed once, in order of first
            // appearance. The quadratic cost is bounded by the core count of one part.
            for (var j = 0; j < i; j++)
            {
                if (cores[j].Reaction.Name != name) continue;
                duplicate = true;
                break;
            }
            if (duplicate) continue;
            // The first unique name opens the row with the last-branch glyph and label, and later
            // names follow after ", ". No cores means no row.
            sb.Append(any ? ", " : TREE_BRANCH_LAST_GLYPH + "Propellant: ");
            sb.Append(name);
            any = true;
        }
    }

    /// <summary>
    /// Adds a "Role Affinity" line aggregating engine/thruster compatibility across any part <see cref="Tank"/>.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendTankRoleAffinity(Part part, ref Core.SpanBuilder sb)
    {
        var engineCompatible = false;
        var thrusterCompatible = false;
        var tanks = part.Tree.Tanks.Modules;
        for (var i = 0; i < tanks.Length; i++)
        {
            var tank = tanks[i];
            // A single tank can set both flags, and any one tank is enough for each role.
            if (tank.RoleAffinity.IsSet(ConsumerRole.Engine)) engineCompatible = true;
            if (tank.RoleAffinity.IsSet(ConsumerRole.Thruster)) thrusterCompatible = true;
        }

        if (!engineCompatible && !thrusterCompatible) return;
        sb.Append("\nRole Affinity: ");
        if (engineCompatible) sb.Append("Engine");
        // The separator is written only when both roles are present.
        if (engineCompatible && thrusterCompatible) sb.Append(", ");
        if (thrusterCompatible) sb.Append("Thruster");
    }

    /// <summary>
    /// Adds a "Decoupler Force" line when any <see cref="Decoupler"/> reports a positive ejection force.
    /// </summary>
    /// <param name="part">Part archetype to inspect.</param>
    /// <param name="sb">Tooltip buffer being mutated.</param>
    private static void AppendDecouplerForce(Part part, ref Core.SpanBuilder sb)
    {
        double highest = 0;
        var decouplers = part.Tree.Decouplers.Modules;
        for (var i = 0; i < decouplers.Length; i++)
        {
            var decoupler = decouplers[i];
            // The highest single force is shown, not the sum across decouplers.
            highest = Math.Max(highest, decoupler.Force);
        }

        // No decouplers, or only non-positive forces, omits the line.
        if (highest <= 0) return;
        sb.Append("\nDecoupler Force: ");
        ForceReference.ToNearest(highest, ref sb);
    }
}
