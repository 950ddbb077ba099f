using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using BepuUtilities;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Core;

namespace DORDEREN;

public partial class SolidGrainSegment :
    Module<SolidGrainSegment>,
    IDisposable,
    ISubstanceStore,
    IRescale,
    IInertMass
{
    #region State

    public required GrainGeometry Geometry;

    readonly SolidGrainSegmentTemplate _template;

    /// <summary>
    /// Live editor override of the cast library's per-design grain
    /// geometry. <see langword="null"/> means no override; the cast
    /// library's value drives geometry. When non-null, callers should
    /// prefer this over <see cref="Geometry"/>. Save data round-trips
    /// the override on ship blueprints.
    /// </summary>
    public GrainGeometry ManualGeometry;

    #endregion

    #region InertMass

    /// <summary>
    /// Inner radius of the casing (where grain hot-burning face sits).
    /// Cached from <c>OuterRadius - WallThickness</c>; rescaled by
    /// the part-scale <c>Scale</c> factor on edit.
    /// </summary>
    public required float CasingInnerRadius;
    /// <summary>
    /// Cached authored-grain length (m). Rescaled by the part scale.
    /// </summary>
    public required float Length;
    /// <summary>
    /// Grain-filled internal volume (m³). Rescaled by the part-scale
    /// <c>Volume</c> factor; consumed when computing initial grain mass.
    /// </summary>
    public required float GrainVolume;
    /// <summary>
    /// Part-local location (m, Asmb frame). Offsets grain mass properties
    /// from the part origin to match the casing's authored center.
    /// Rescaled by the part scale on edit.
    /// </summary>
    public required float3 LocationAsmb;
    /// <summary>
    /// Specific inertia (m²/kg) of the grain to be added to part inert mass over time.
    /// </summary>
    public required Symmetric3x3 GrainMassSpecificInertiaPartAsmb;
    /// <summary>
    /// Grain mass (kg) of part of the grain that is permanently not
    /// burnable, i.e. its mass includes the balance weights and the
    /// lowest part of the tapered grain endstop.
    /// </summary>
    public float UnburnableGrainMass;

    /// <summary>
    /// Casing inert mass properties, rescaled to the part scale.
    /// Location lives on the template (<see cref="SolidGrainSegmentTemplate.LocationAsmb"/>);
    /// no per-instance mutation is needed.
    /// </summary>
    public OffsetMassProperties ComputeInertMassPropertiesAsmb(in ScaleFactors scale)
    {
        var authored = _template.ComputeAuthoredCasingPropertiesAsmb();
        return InertMass.Rescale(in authored, in scale);
    }

    #endregion

    #region IRescale

    public void SetScale(in ScaleFactors scale)
    {
        // Lengths scale by the linear factor and volume by the volume factor. The specific inertia
        // (m²/kg) scales by the area factor. All values are recomputed from the authored template,
        // so repeated calls do not compound.
        CasingInnerRadius = _template.ComputeAuthoredInnerRadius() * (float)scale.Scale;
        Length = (float)_template.Length * (float)scale.Scale;
        GrainVolume = _template.ComputeAuthoredGrainVolume() * (float)scale.Volume;
        LocationAsmb = scale.ScaleOffset((float3)_template.LocationAsmb);
        GrainMassSpecificInertiaPartAsmb =
            _template.ComputeAuthoredGrainSpecificInertiaAsmb().Scale((float)scale.Area);
    }

    #endregion

    #region Runtime lifecycle (added "During Game")

    /// <summary>
    /// Per-instance linked Mole. Owns the propellant phase and mass;
    /// hydraulics drains it via <c>Molecular.RemoveActiveMass</c>.
    /// </summary>
    public Mole Grain;

    public SolidMotor Motor;

    #endregion

    public Part FullPart => Parent.FullPart;

    /// <summary>
    /// Hydraulics: SolidMotor sums active grain mass via this.
    /// </summary>
    public float SumMoleMass(ReadOnlySpan<float> massByMoleStateIndex) =>
        Grain is null ? 0.0f : massByMoleStateIndex[Grain.StatesIdx];

    protected SolidGrainSegment(string templateId, SolidGrainSegmentTemplate template)
        : base(templateId)
    {
        _template = template;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var templateData in template.Components)
        {
            // Only components whose template data carries a Grain element become segments.
            if (templateData is not TemplateData { Grain: { } grain } data)
                continue;

            // These start at the authored (unscaled) size, and SetScale replaces them once a scale
            // is applied.
            var segment = new SolidGrainSegment(data.Id, grain)
            {
                Parent = part,
                Geometry = GrainGeometryLibrary.Default,
                CasingInnerRadius = grain.ComputeAuthoredInnerRadius(),
                Length = (float)grain.Length,
                GrainVolume = grain.ComputeAuthoredGrainVolume(),
                LocationAsmb = (float3)grain.LocationAsmb,
                GrainMassSpecificInertiaPartAsmb = grain.ComputeAuthoredGrainSpecificInertiaAsmb(),
            };
            part.Modules.Add(segment);
        }
    }

    #region Public lifecycle helpers

    /// <summary>
    /// Set/replace the propellant + geometry. Cache initial grain mass
    /// and trigger a Mole refill so the engine has mass to burn.
    /// </summary>
    public void ConfigureFor(Solid propellant, GrainGeometry geometry, bool refillOnChange)
    {
        // A null propellant keeps the current one, so callers can change only geometry or just
        // trigger a refill.
        propellant ??= Propellant; // handle calls that specify what to refill
        // Change is detected before Geometry is overwritten. Geometry compares by reference and
        // propellant by Hash, so an equal but distinct geometry object still counts as a change.
        var wasChanged = !ReferenceEquals(Geometry, geometry)
            || propellant?.Hash != Propellant?.Hash;
        Geometry = geometry;
        // An existing Mole keeps its identity and only has its phase swapped. A new Mole is made
        // only when there is none and a propellant is given, so both null leaves Grain null.
        if (Grain is { } grain)
        {
            if (propellant is not null) grain.SubstancePhase = propellant;
        }
        else if (propellant is not null)
        {
            // The new Mole has a mass fraction of 1.0 and fills GrainVolume at the current scale.
            var mole = new Mole(propellant, 1.0f, GrainVolume) { Parent = Parent };
            mole.AddNewTo(Parent);
            Grain = mole;
        }
        // Refill runs only when something changed and the caller asked for it, so repeating the
        // same configuration keeps the burned state.
        if (wasChanged && refillOnChange)
            Refill();
    }

    /// <summary>
    /// Propellant substance phase of the linked grain Mole.
    /// </summary>
    public Solid Propellant => Grain?.SubstancePhase as Solid;

    // Separate from casing mass because grain propellant takes priority,
    // so it can get tapped down to <c><see cref="UnburnableGrainMass"/></c>.
    public float InitialGrainMass => Propellant?.ComputeMass(GrainVolume) ?? 0.0f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeGrainDepth(float grainMass)
    {
        var propellant = Propellant;
        if (propellant is null) return 0.0f;
        // Burned volume comes from the mass already spent. It is clamped at zero, so a mass above
        // InitialGrainMass (for example after a refill) maps back to the initial port area and not
        // to a smaller one.
        var burnedVolume = MathF.Max(InitialGrainMass - grainMass, 0.0f) / propellant.StorageDensity;
        var innerArea = CasingInnerRadius * CasingInnerRadius;
        // The port area is held in units of the inner radius squared, so burned volume is divided
        // by Length·R². Example: R = 0.5 m, Length = 4 m, 0.2 m³ burned adds 0.2 / (4 · 0.25) =
        // 0.2 to the LUT's initial port area.
        var currentArea = Geometry.Lut.InitialPortArea + burnedVolume / (Length * innerArea);
        // The result is in LUT depth units. ComputeBurningArea passes it straight to Lookup, and
        // DrawStateInfo divides it by MaxDepth.
        return Geometry.Lut.DepthFromPortArea(currentArea);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeBurningArea(float grainMass)
    {
        // An empty or overdrawn grain reports no burning surface, and no LUT lookup is made.
        if (grainMass <= 0.0f) return 0.0f;
        Geometry.Lut.Lookup(
            ComputeGrainDepth(grainMass),
            out var aProp,
            out _);
        // aProp scales with R·Length to give m². Example: aProp = 4, R = 0.5, Length = 4 gives 8
        // m² of burning surface.
        return aProp * CasingInnerRadius * Length;
    }

    /// <summary>
    /// Inverse of <see cref="ComputeGrainDepth"/>: given a current burn
    /// depth, return the remaining grain mass (kg). Used by the unified
    /// drain loop to convert committed burn volume into an absolute mass
    /// setpoint.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeGrainMassAtDepth(float depth)
    {
        var propellant = Propellant;
        if (propellant is null) return 0.0f;
        var nMax = Geometry.Lut.MaxDepth;
        // The depth here is divided by the casing inner radius to get the LUT's depth units. It is
        // clamped to [0, MaxDepth] so Lookup never sees a depth outside its table.
        var normDepth = Math.Clamp(depth / CasingInnerRadius, 0.0f, nMax);
        Geometry.Lut.Lookup(normDepth, out _, out var aTotal);
        // The change in LUT total area times R² gives cross-section (m²), and times Length gives
        // the burned volume (m³). Example: a change of 0.2 with R = 0.5 and Length = 4 gives 0.2
        // m³.
        var burnedArea = (aTotal - Geometry.Lut.InitialPortArea) * CasingInnerRadius * CasingInnerRadius * Length;
        // Clamped at zero, so a depth past burnout yields no negative mass.
        return MathF.Max(InitialGrainMass - propellant.StorageDensity * burnedArea, 0.0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ComputeBurningAreaAtDepth(float depth)
    {
        var normDepth = depth / CasingInnerRadius;
        // At or past the LUT's maximum depth the grain is burned out, so the burning area is zero.
        if (normDepth >= Geometry.Lut.MaxDepth) return 0.0f;
        Geometry.Lut.Lookup(normDepth, out var aProp, out _);
        return aProp * CasingInnerRadius * Length;
    }

    /// <summary>
    /// Compute part's additional inert mass due to grain mass at current state, in part coordinates (Asmb frame, at current scale)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public OffsetMassProperties ComputeMassPropertiesPartAsmb(ReadOnlySpan<MoleState> moleStates)
    {
        var grainMass = Grain is { } grain ? moleStates[grain.StatesIdx].Mass : 0.0f;
        return new OffsetMassProperties
        {
            Offset = LocationAsmb,
            Props = new()
            {
                Mass = grainMass,
                Inertia = GrainMassSpecificInertiaPartAsmb.Scale(grainMass),
            },
        };
    }

    /// <summary>
    /// Compute part's additional inert mass due to grain mass at current state, in vehicle coordinates (Asmb frame, at current scale)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public OffsetMassProperties ComputeMassPropertiesVehicleAsmb(ReadOnlySpan<MoleState> moleStates)
    {
        var partResult = ComputeMassPropertiesPartAsmb(moleStates);
        var part2Vehicle = Parent.Asmb2VehicleAsmb;
        // The vector is rotated into the vehicle frame first, and the part position is added
        // after. Adding the position before the rotation would turn it with the part.
        var vehicleResult = partResult.Transform(part2Vehicle.Pack()); // direction changes, across part - vehicle interface
        vehicleResult.Offset += Parent.PositionVehicleAsmb.Pack();
        return vehicleResult;
    }

    #endregion

    #region Save data

    /// <summary>
    /// Saves only the per-instance grain Mole for in-progress motors.
    /// Template reference already covers the geometry to reconstruct
    /// the Module.
    /// </summary>
    public override ModuleBase.SaveDataBase GetSaveData(
        ref uint localRunningId,
        ModuleStateList states)
    {
        MoleResourceData moleData = null;
        // The Mole is saved only when a grain exists and the state list holds Mole states.
        if (Grain is { } grain
            && ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(states, out var grainStates))
        {
            moleData = new MoleResourceData
            {
                SubstancePhaseId = grain.SubstancePhase.Id,
                Mass = new(grainStates.States[grain.StatesIdx].Mass),
                MassFraction = new(1.0),
            };
        }
        // Returning null writes nothing for an untouched segment with no grain state.
        if (moleData is null && ManualGeometry is null)
            return null;

        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            Mole = moleData,
            Grain = ManualGeometry?.Id ?? "",
        };
    }

    [XmlType(TypeName = nameof(SolidGrainSegment))]
    public class TemplateData : TemplateDataBase
    {
        [XmlElement("Grain")]
        public SolidGrainSegmentTemplate Grain;

        public override void OnDataLoad(Mod mod)
        {
            Grain?.OnDataLoad(mod);
        }
    }

    [XmlType(TypeName = nameof(SolidGrainSegment) + "Data")]
    public class SaveData : SaveDataBase
    {
        [XmlElement("Mole")]
        public MoleResourceData Mole;

        [XmlAttribute("Grain")] public string Grain = "";
        public bool ShouldSerializeGrain() => Grain.Length > 0;

        public override void OnDataLoad(Mod mod)
        {
            Mole?.OnDataLoad(mod);
        }
    }

    #endregion

    #region Cross-tick fill-bar UI (design-time do not use during game)

    /// <summary>
    /// Propellant fill fraction using same rounding as <see cref="SumMoleMass"/>.
    /// </summary>
    public float FilledFraction(ReadOnlySpan<MoleState> moleStates)
    {
        // The denominator is the burnable mass only. Zero or negative burnable mass returns 0 and
        // avoids a division by zero.
        var denominator = InitialGrainMass - UnburnableGrainMass;
        if (denominator <= 0.0f) return 0.0f;
        var grainMass = Grain is { } grain
            ? moleStates[grain.StatesIdx].Mass
            : 0.0f;

        // Mass at or below the unburnable part shows as empty, and mass above the initial mass
        // shows as full.
        return Math.Clamp((grainMass - UnburnableGrainMass) / denominator, 0.0f, 1.0f);
    }

    /// <summary>
    /// Drawn once per tick during asembly (editor or simulation preview) or whenever user clicks. Not per-frame.
    /// </summary>
    public void DrawFillBar(ReadOnlySpan<MoleState> moleStates)
    {
        // 128 chars on the stack hold the formatted mass text without a heap allocation.
        Span<char> propellantMassText = stackalloc char[128];
        var grainMass = Grain is { } grain
            ? moleStates[grain.StatesIdx].Mass
            : 0.0f;
        SpanBuilder sb = new(propellantMassText);
        MassReference.ToNearest(grainMass, ref sb, 1);
        ImGuiHelper.ColoredFillBar(
            FilledFraction(moleStates),
            Propellant?.Substance.UiColor,
            (Propellant?.Name).AsSpan(),
            sb
        );
        if (Propellant is { } p)
        {
            SubstanceLibrary.DrawSubstanceTooltip(p.Substance);
        }
    }

    public void DrawStateInfo(ReadOnlySpan<MoleState> moleStates)
    {
        Span<char> valueText = stackalloc char[128];

        var grainMass = Grain is { } grain
            ? moleStates[grain.StatesIdx].Mass
            : 0.0f;
        var depth = ComputeGrainDepth(grainMass);
        ImGuiHelper.DrawTextWidget("Thrust Profile:", Geometry.Name, 18);

        if (Geometry.Shape.Length > 0)
            ImGuiHelper.DrawTextWidget("Grain Shape:", Geometry.Shape, 18);

        ImGuiHelper.DrawTextWidget("Propellant:",
            Propellant?.Name ?? "None (no motor)", 18);

        DrawFillBar(moleStates);

        SpanBuilder sb = new(valueText);
        MassReference.ToNearest(grainMass, ref sb, 2);
        ImGuiHelper.DrawTextWidget("Grain Mass:", sb, 18);
        ImGuiHelper.DrawTextWidget("Grain Burned:",
            $"{(depth / Geometry.Lut.MaxDepth * 100.0f):N1} %%", 18);
        sb = new(valueText);
        AreaReference.ToNearest(ComputeBurningArea(grainMass), ref sb);
        ImGuiHelper.DrawTextWidget("Burning Area:", sb, 18);
    }

    #endregion
}
