/*
 * Holds a part's substances as moles and moves them between tanks. CreateComponents builds one
 * Tank per tank template on a part. ConfigureFor turns a reactant mix into one mole per storable
 * reactant, and those moles carry the masses. Each mole is a module of its own: its mass sits in
 * the tree-wide MoleState list at the mole's StatesIdx, so every query here takes that span.
 * Transfers pass liquid from Out tanks to In tanks only while a battery holds charge, and an empty
 * In tank can be queued to adopt an Out tank's mix. The file also rescales the tank from its
 * template and picks particle spawn points on the part's mesh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Ellatix.Numerics;
using DORDEREN.Rendering.Particles;
using Microsoft.Extensions.Logging;
using RenderCore;
using static System.Math;
using double3 = Ellatix.Numerics.double3;
using float3 = Ellatix.Numerics.float3;
using float4x4 = Ellatix.Numerics.float4x4;
using Mat3 = BepuUtilities.Symmetric3x3;

namespace DORDEREN;

#region Core

public partial class Tank : Module<Tank>, IDisposable, ISubstanceStore, IRescale, IInertMass
{
    /// <summary>
    /// Mass properties of tank structure only, no substance mass, in the part reference frame.
    /// </summary>
    public required OffsetMassProperties StructurePartAsmb;
    /// <summary>
    /// Mass-specific inertia of substance content (for 1 kg at TankAmount=1) relative to tank centroid, in the part reference frame.
    /// </summary>
    public required Mat3 StorageMassSpecificInertiaPartAsmb;
    /// <summary>
    /// Volume of stored substances of TankAmount=1. (Although the tank itself may have a different volume, that is not physically reachable by substances.)
    /// This is effectively the dimensionless-ized volume of the tank.
    /// </summary>
    public required float StorageVolume;

    /// <summary>
    /// Moles, in order of MMW ascending. (We did have it in order of MMW descending, but we reversed it for the sake of SOA layout.)
    /// </summary>
    public required List<Mole> Moles;

    /// <summary>
    /// Kept so that SetScale and ComputeInertMassPropertiesAsmb always start from the unscaled
    /// template values, which keeps repeated scaling from compounding.
    /// </summary>
    private readonly AsmbTankTemplate _template;
    public required ConsumerRole RoleAffinity;

    /// <summary>
    /// Set by Assign, AdoptTransferMix and ApplySaveData. It is null after Assign(null).
    /// </summary>
    public ReactantMix AssignedMix;
    public bool IsManuallyAssigned;

    public TankTransferMode TransferMode;

    /// <summary>
    /// Gates whether an Out tank may act as a transfer source. It is saved inverted as
    /// PropellantUseDisabled, so the default of true writes no attribute.
    /// </summary>
    public bool PropellantUseEnabled = true;
    public readonly List<(ResourceManager Consumer, int Index)> AvailableConsumers = [];

    // Particle emitters per sub-part: Volumetric venting, solid CO2, insulation frost (gas and liquid combined).
    public List<EmitterRef> VolumetricIceEmitters = new(4);
    public List<EmitterRef> SolidIceEmitters = new(4);
    public List<EmitterRef> InsulationEmitters = new(4);
    /// <summary>
    /// Both flags are cleared together with the emitter lists in ResetParticles.
    /// </summary>
    public bool IceEmittersSpawned;
    public bool InsulationEmittersSpawned;
    /// <summary>
    /// Entries are nullable transforms. CreateComponents gives the list only a capacity;
    /// PopulateParticleSpawnTransforms replaces it with sampled transforms.
    /// </summary>
    public List<float4x4?>? ParticleSpawnTransforms;

    /// <summary>
    /// Instances are made through CreateComponents, which fills the required fields with the
    /// template's unscaled properties.
    /// </summary>
    protected Tank(string templateId, AsmbTankTemplate template) : base(templateId)
    {
        _template = template;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        // Template modules that are not Tank template data, or that have no tank template, are
        // skipped. Each remaining one adds one Tank with an empty mole list, so the tank holds
        // nothing until a mix is configured.
        foreach (ModuleBase.TemplateDataBase module in template.Components)
        {
            if (module is not TemplateData data)
                continue;

            if (data.Tank is not { } tankTemplate)
                continue;

            var properties = tankTemplate.GetTankPropertiesAsmb();
            var component = new Tank(data.Id, tankTemplate)
            {
                Parent = part,
                StructurePartAsmb = properties.Structure,
                StorageMassSpecificInertiaPartAsmb = properties.StorageMassSpecificInertia,
                StorageVolume = properties.StorageVolume,
                RoleAffinity = tankTemplate.RoleAffinity,
                Moles = [],
            };
            part.Modules.Add(component);
            // The cast truncates StorageVolume for the capacity, so 3.7 gives 3. This sets only a
            // capacity; the list stays empty.
            component.ParticleSpawnTransforms = new List<float4x4?>((int)component.StorageVolume);
        }
    }

    /// <summary>Returns true if at least one battery on the vehicle has non-zero charge.</summary>
    public static bool HasTransferPower(PartTree tree)
    {
        // Each battery's charge is read from the shared state array at its StatesIdx. The first
        // battery with positive charge ends the search.
        var batteryStates = tree.Batteries.States;
        var batteries = tree.Modules.Get<Battery>();
        for (int i = 0; i < batteries.Length; i++)
        {
            var battery = batteries[i];
            if (batteryStates[battery.StatesIdx].Charge > 0)
                return true;
        }
        return false;
    }

    /// <summary>True when no battery has charge and some Out enabled tank has transferable substance for an In tank.</summary>
    public static bool IsTransferBlockedOnPower(PartTree tree)
    {
        // Only an unpowered vehicle can report this block.
        if (HasTransferPower(tree))
            return false;

        var tanks = tree.Modules.Get<Tank>();
        if (tanks.IsEmpty)
            return false;
        var moleStates = tree.Moles.States;

        // The source filter matches the one in UpdateTransfers: Out mode, propellant use enabled,
        // part window open.
        foreach (ref readonly var source in tanks)
        {
            if (source.TransferMode != TankTransferMode.Out || !source.PropellantUseEnabled || !source.Parent.FullPart.IsPartWindowOpen)
                continue;

            if (HasTransferablePair(source, tanks, moleStates))
                return true;
        }
        return false;
    }

    /// <summary>True when an In tank exists while some other active tank holding substance has propellant use disabled.</summary>
    public static bool IsTransferBlockedOnDisabledDonor(PartTree tree)
    {
        var tanks = tree.Modules.Get<Tank>();
        if (tanks.IsEmpty)
            return false;
        // Both flags are needed. For example, one In tank plus one disabled Out tank holding 5 kg
        // gives true, while the disabled tank alone gives false. Tanks in None mode and tanks
        // whose window is closed are ignored.
        bool donorBlocked = false;
        bool receiverExists = false;
        var moleStates = tree.Moles.States;

        foreach (ref readonly var tank in tanks)
        {
            if (tank.TransferMode == TankTransferMode.None || !tank.Parent.FullPart.IsPartWindowOpen)
                continue;

            if (tank.TransferMode == TankTransferMode.In)
                receiverExists = true;
            else if (!tank.PropellantUseEnabled && tank.ComputeSubstanceMass(moleStates) > 0)
                donorBlocked = true;
        }
        return donorBlocked && receiverExists;
    }

    /// <summary>O(moles_in_source * tanks)</summary>
    private static bool HasTransferablePair(Tank source, ReadOnlySpan<Tank> tanks, ReadOnlySpan<MoleState> moleStates)
    {
        // Only liquid moles with positive mass can be donated.
        foreach (var molecule in source.Moles)
        {
            if (!molecule.IsLiquid || moleStates[molecule.StatesIdx].Mass <= 0)
                continue;

            foreach (var destination in tanks)
            {
                if (destination.TransferMode != TankTransferMode.In)
                    continue;

                if (!destination.TryGetMole(molecule.SubstancePhase.Hash, out var vacancyTarget))
                    continue;

                // A destination counts while its mole is below the mass its container volume
                // holds. With a 100 kg capacity, 99.9 kg qualifies and 100 kg does not.
                if (moleStates[vacancyTarget.StatesIdx].Mass < vacancyTarget.GetStoredMass(vacancyTarget.ContainerVolume))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Queues adoption of the contents of the first non-empty Out tank when this In tank is empty and doesn't already hold that mix.</summary>
    public void RequestTransferMixAdoption(ReadOnlySpan<MoleState> moleStates)
    {
        // Only an empty In tank looks for a mix to adopt.
        if (TransferMode != TankTransferMode.In)
            return;

        if (ComputeSubstanceMass(moleStates) > 0)
            return;

        // Tanks are scanned in module order. The first enabled, non-empty Out tank that yields a
        // mix decides the outcome: if this tank already holds that mix's reactants nothing is
        // queued, otherwise one request is queued and the scan stops.
        var tanks = Parent.Tree.Modules.Get<Tank>();
        for (int i = 0; i < tanks.Length; i++)
        {
            ref readonly var candidate = ref tanks[i];
            if (candidate.TransferMode != TankTransferMode.Out || !candidate.PropellantUseEnabled)
                continue;
            if (candidate.ComputeSubstanceMass(moleStates) <= 0)
                continue;

            var mix = candidate.CurrentContentsAsMix();
            if (mix is null)
                continue;
            if (HoldsAllReactants(mix))
                return;

            // The request is queued here rather than applied; AdoptTransferMix does the
            // reconfiguration.
            InputEvents.TankMixAdoptBuffer.Add(new InputEvents.TankMixAdoptData { Tank = this, Mix = mix });
            break;
        }
    }

    /// <summary>Reconfigures this empty In tank for the given mix as a manual assignment.</summary>
    public void AdoptTransferMix(ReactantMix mix)
    {
        // The checks are repeated when the request is applied, so a queued request is dropped if
        // the tank has since gained substance or already holds the mix.
        if (TransferMode != TankTransferMode.In || HoldsAllReactants(mix) || ComputeSubstanceMass(Parent.Tree.Moles.States) > 0)
            return;

        // The tank is empty here, so the kept fill ratio is 0 and ConfigureFor scales each new
        // mole's mass to zero. Deplete then runs Mole.Deplete on each new mole.
        ConfigureFor(mix, keepFillRatio: true);
        AssignedMix = mix;
        IsManuallyAssigned = true;
        Deplete(Parent.Tree.Moles);
    }

    public override ModuleBase.SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // No save data is produced when the states hold no mole state list.
        if (!ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(states, out var moleStates))
            return null;

        var data = new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            RoleAffinity = RoleAffinity,
            Manual = IsManuallyAssigned,
            PropellantUseDisabled = !PropellantUseEnabled,
        };

        var stateSpan = moleStates.States;
        foreach (var mole in Moles)
        {
            // The saved mass is the mole's current state mass widened to double. The mass fraction
            // comes from the configured mole, not from the current masses.
            var molData = new MoleResourceData
            {
                SubstancePhaseId = mole.SubstancePhase.Id,
                Mass = new((double)stateSpan[mole.StatesIdx].Mass),
                MassFraction = new((double)mole.MassFraction),
            };

            data.Moles.Add(molData);
        }

        return data;
    }

    /// <summary>
    /// Takes back what GetSaveData wrote: the role, the assignment and the propellant switch, and
    /// the saved moles as the tank's mix, each mole at its saved mass.
    /// </summary>
    public override void ApplySaveData(ModuleBase.SaveDataBase saveData, ModuleStateList states)
    {
        var data = (SaveData)saveData;
        // The role is overwritten only when one was saved; otherwise the template's role stays.
        if (data.RoleAffinity is { } roleAffinity)
            RoleAffinity = roleAffinity;
        IsManuallyAssigned = data.Manual;
        PropellantUseEnabled = !data.PropellantUseDisabled;
        // With no saved moles, the tank keeps its current moles, and AssignedMix is left
        // untouched.
        if (data.Moles.Count == 0)
            return;

        // The mix is rebuilt from the saved mass fractions, so its composition matches the one
        // saved.
        var reactants = new Reactant[data.Moles.Count];
        for (int i = 0; i < reactants.Length; i++)
        {
            var phase = SubstanceLibrary.GetSubstancePhaseOrThrow(KeyHash.Make(data.Moles[i].SubstancePhaseId), data.Moles[i].SubstancePhaseId);
            reactants[i] = new Reactant { Hash = phase.Hash, MassFraction = (float)(double)data.Moles[i].MassFraction, SubstancePhase = phase };
        }

        AssignedMix = new ReactantMix(reactants);
        // ConfigureFor recreates the moles and gives them template masses. The saved masses can
        // only be written afterwards, onto the new moles. A saved reactant with no storage density
        // (neither Liquid nor Solid) gets no mole, so its mass is not restored.
        ConfigureFor(AssignedMix, keepFillRatio: false);
        if (!ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(states, out var moleStates))
            return;

        foreach (var mole in Moles)
        {
            foreach (var moleData in data.Moles)
            {
                // Matching is by phase id. If the same id was saved twice, the later entry's mass
                // wins.
                if (moleData.SubstancePhaseId == mole.SubstancePhase.Id)
                    moleStates.GetModuleAndAllMutableStatesForInitialization(mole).State.Mass = (float)(double)moleData.Mass;
            }
        }
    }

    public ReactantMix? CurrentContentsAsMix()
    {
        // Built from each mole's configured mass fraction, not its current mass, so a nearly empty
        // tank yields the same mix as a full one.
        if (Moles.Count == 0)
            return null;

        Reactant[] reactants = new Reactant[Moles.Count];
        for (int i = 0; i < Moles.Count; i++)
        {
            var mole = Moles[i];
            reactants[i] = new Reactant
            {
                Hash = mole.SubstancePhase.Hash,
                MassFraction = mole.MassFraction,
                SubstancePhase = mole.SubstancePhase,
            };
        }

        return new ReactantMix(reactants);
    }

    /// <summary>Amount of substance transferred per unit power per unit volume per second. Multiply by unit volume to get total Kact transfer rate. Units are TankAmount/VolumeDimensionless/Sec.</summary>
    public const float TRANSFER_RATE = 0.1f;
    /// <summary>Power required per unit volume per second per unit amount transferred. Multiply by unit volume to get total Kact power draw.</summary>
    public static readonly Watts TRANSFER_POWER = new(20);
    /// <summary>Tolerance in mass fraction (0-1 scale) for whether a mole is considered "present".</summary>
    private const float MIX_FRACTION_TOLERANCE = 0.001f;

    /// <summary>
    /// The handle is created once and the emitter's spawn rate and particle size are copied at that
    /// moment as baselines.
    /// </summary>
    public readonly struct EmitterRef(ParticleEmitter<ParticleUpdateData, ParticleRenderData> emitter)
    {
        public readonly ParticleEmitter<ParticleUpdateData, ParticleRenderData>.Handle Handle = emitter.CreateHandle();
        public readonly float BaseSpawnRate = emitter.SpawnRate;
        public readonly float2 BaseSize = emitter.ParticleInfo.Size;
    }

    [XmlType(TypeName = "Tank")]
    public class TemplateData : ModuleBase.TemplateDataBase
    {
        /// <summary>
        /// The element name selects the concrete template type: CylindricalTank or SphericalTank.
        /// </summary>
        [XmlElement("CylindricalTank", typeof(CylindricalTankTemplate))]
        [XmlElement("SphericalTank", typeof(SphericalTankTemplate))]
        public AsmbTankTemplate? Tank;

        public override void OnDataLoad(Mod mod)
        {
            Tank?.OnDataLoad(mod);
        }
    }

    [XmlType(TypeName = "TankData")]
    public class SaveData : ModuleBase.SaveDataBase
    {
        [XmlElement] public ConsumerRole? RoleAffinity;
        [XmlAttribute, DefaultValue(false)] public bool Manual;
        [XmlAttribute, DefaultValue(false)] public bool PropellantUseDisabled;

        [XmlElement("Mole")]
        public List<MoleResourceData> Moles = [];

        public override void OnDataLoad(Mod mod)
        {
            // If Moles is null, the comparison with a null count is false and the loop does
            // nothing.
            for (int i = 0; i < Moles?.Count; i++)
                Moles[i].OnDataLoad(mod);
        }
    }
}

#endregion

#region Rescaling

partial class Tank
{
    /// <summary>
    /// Both explicit interface members forward to the public methods below.
    /// </summary>
    void IRescale.SetScale(in ScaleFactors scale) => SetScale(in scale);
    OffsetMassProperties IInertMass.ComputeInertMassPropertiesAsmb(in ScaleFactors scale) => ComputeInertMassPropertiesAsmb(in scale);

    public OffsetMassProperties ComputeInertMassPropertiesAsmb(in ScaleFactors scale)
    {
        // Recomputed from the template on every call and independent of the stored
        // StructurePartAsmb.
        var properties = _template.GetTankPropertiesAsmb();
        return InertMass.Rescale(properties.Structure, scale);
    }

    /// <summary>
    /// Recalculates this tank's properties based on the given geometry scales.
    /// </summary>
    public void SetScale(in ScaleFactors scale)
    {
        var properties = _template.GetTankPropertiesAsmb();

        // The volume factor scales storage volume and structure mass. The area factor scales the
        // per-kilogram substance inertia, since inertia per unit mass grows with length squared.
        // The inertia factor scales structure inertia. At a uniform scale of 2, volume grows 8
        // times and per-kilogram inertia 4 times.
        var x = scale.Volume;
        var y = scale.Area;
        var z = scale.Inertia;

        // Moles that already exist keep the container volumes ConfigureFor gave them; only a later
        // ConfigureFor uses the new StorageVolume.
        StorageVolume = properties.StorageVolume * float.CreateSaturating(x);
        StorageMassSpecificInertiaPartAsmb = properties.StorageMassSpecificInertia.Scale(float.CreateSaturating(y));
        StructurePartAsmb = new OffsetMassProperties
        {
            Offset = scale.ScaleOffset(properties.Structure.Offset),
            Props = new()
            {
                Mass = properties.Structure.Props.Mass * float.CreateSaturating(x),
                Inertia = properties.Structure.Props.Inertia.Scale(float.CreateSaturating(z)),
            },
        };
    }
}

#endregion

#region Queries

partial class Tank
{
    /// <summary>
    /// For example, 1.5 of substance volume in a StorageVolume of 2 gives 0.75. A StorageVolume of
    /// zero makes the float division return infinity or NaN.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public float FilledFraction(ReadOnlySpan<MoleState> moleStates) => ComputeSubstanceVolume(moleStates) / StorageVolume;

    /// <summary>
    /// Sums only this tank's moles, reading each mole's slot of the shared span.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public float ComputeSubstanceMass(ReadOnlySpan<MoleState> moleStates)
    {
        float sum = 0f;
        foreach (var mole in Moles)
            sum += moleStates[mole.StatesIdx].Mass;

        return sum;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public float ComputeSubstanceVolume(ReadOnlySpan<MoleState> moleStates)
    {
        float sum = 0f;
        foreach (var mole in Moles)
            sum += mole.GetStoredVolume(moleStates[mole.StatesIdx].Mass);

        return sum;
    }

    /// <summary>
    /// Substance only, placed at the structure's offset. The inertia is the 1 kg inertia scaled by
    /// the mass, so 10 kg gives ten times the matrix.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public OffsetMassProperties ComputeMassPropertiesPartAsmb(ReadOnlySpan<MoleState> moleStates)
    {
        var substanceMass = ComputeSubstanceMass(moleStates);
        return new()
        {
            Offset = StructurePartAsmb.Offset,
            Props = new()
            {
                Mass = substanceMass,
                Inertia = StorageMassSpecificInertiaPartAsmb.Scale(substanceMass),
            },
        };
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public OffsetMassProperties ComputeMassPropertiesVehicleAsmb(ReadOnlySpan<MoleState> moleStates)
    {
        var propsAsmb = ComputeMassPropertiesPartAsmb(moleStates);
        // The part-frame properties are first transformed by the part's assembly-to-vehicle
        // matrix, and then the part's position is added to the offset.
        var propsVehicle = propsAsmb.Transform(Parent.Asmb2VehicleAsmb.Pack());
        propsVehicle.Offset += Parent.PositionVehicleAsmb.Pack();
        return propsVehicle;
    }

    public Part FullPart => Parent.FullPart;

    /// <summary>
    /// Reads any per-state float array indexed by StatesIdx, not only MoleState masses.
    /// </summary>
    public float SumMoleMass(ReadOnlySpan<float> massByMoleStateIndex)
    {
        float sum = 0;
        foreach (var mole in Moles)
            sum += massByMoleStateIndex[mole.StatesIdx];

        return sum;
    }

    /// <summary>
    /// Goes negative when the contents exceed StorageVolume.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public float ComputeVolumeAvailable(ReadOnlySpan<MoleState> moleStates) => StorageVolume - ComputeSubstanceVolume(moleStates);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMole(SubstancePhase phase, [NotNullWhen(true)] out Mole? mole) => TryGetMole(phase.Hash, out mole);

    /// <summary>
    /// A linear scan that returns the first mole whose phase hash matches, or null when none does.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMole(KeyHash substancePhaseHash, [NotNullWhen(true)] out Mole? mole)
    {
        foreach (var m in Moles)
        {
            if (m.SubstancePhase.Hash == substancePhaseHash)
            {
                mole = m;
                return true;
            }
        }
        mole = null;
        return false;
    }

    /// <summary>Whether this tank holds any reactant from the mix (for transfer eligibility, not equality).</summary>
    public bool ContainsAny(ReactantMix mix)
    {
        // Phase presence alone decides this; mass fractions and the tolerance are ignored.
        var reactants = mix.Reactants;
        foreach (var r in reactants)
            if (TryGetMole(r.SubstancePhase, out _))
                return true;

        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMoleAndState(SubstancePhase phase, ReadOnlySpan<MoleState> moleStates, out ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList.ModuleAndStateRef mole) => TryGetMoleAndState(phase.Hash, moleStates, out mole);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMoleAndNewState(SubstancePhase phase, Span<MoleState> moleStates, out ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateUpdater.ModuleAndNewStateRef mole) => TryGetMoleAndNewState(phase.Hash, moleStates, out mole);
}

#endregion

#region Manipulating contents

partial class Tank
{
    public void RemoveAllMoles()
    {
        // Each mole is detached from the part, last first, and then the list is cleared.
        for (int i = Moles.Count - 1; i >= 0; i--)
            Moles[i].RemoveFrom(Parent);
        Moles.Clear();
    }

    /// <summary>Assigns a mix. Manual assign always updates and deactivates autopick. Autopick no-ops if already holding it.</summary>
    public bool Assign(ReactantMix? mix, bool isManual)
    {
        // The flag and AssignedMix are updated on every call, even when the contents stay the
        // same. A null mix removes the moles and returns true only if there were moles to remove.
        IsManuallyAssigned = isManual;
        if (mix is null)
        {
            AssignedMix = null;
            if (Moles.Count == 0)
                return false;
            RemoveAllMoles();
            return true;
        }
        // HoldsMix is evaluated on the old contents before AssignedMix changes.
        var oldHoldsMix = HoldsMix(mix);
        AssignedMix = mix;
        // Autopick stops here when the mix is already held.
        if (!isManual & oldHoldsMix)
            return false;
        // A manual assign of an already-held mix keeps the existing moles and their masses. The
        // return value is true only when the contents were rebuilt.
        if (oldHoldsMix && Moles.Count != 0)
            return false;
        // The rebuilt moles do not keep the old fill ratio.
        ConfigureFor(mix, keepFillRatio: false);
        return true;
    }

    /// <summary>
    /// The mole is registered on the part before it joins the list, and it gets its state slot
    /// through AddNewTo.
    /// </summary>
    private void AddMole(Mole mole)
    {
        mole.AddNewTo(Parent);
        Moles.Add(mole);
    }
}

#endregion

#region Particles

partial class Tank
{
    /// <summary>Kills all live emitters and clears the emitter lists.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void ResetParticles()
    {
        // An emitter that no longer resolves through its handle is skipped.
        foreach (var emitter in VolumetricIceEmitters)
            emitter.Handle.TryGet()?.Kill();
        foreach (var emitter in SolidIceEmitters)
            emitter.Handle.TryGet()?.Kill();
        foreach (var emitter in InsulationEmitters)
            emitter.Handle.TryGet()?.Kill();

        IceEmittersSpawned = false;
        InsulationEmittersSpawned = false;
        VolumetricIceEmitters.Clear();
        SolidIceEmitters.Clear();
        InsulationEmitters.Clear();
    }

    /// <summary>
    /// Collects mesh triangles from every sub-part in the vehicle assembly frame, then draws count
    /// points weighted by area. If no sub-part or no triangle qualifies, the existing transforms
    /// are left as they were.
    /// </summary>
    public void PopulateParticleSpawnTransforms(int count)
    {
        var subParts = Parent.FullPart.SubParts;
        if (subParts.Length == 0)
            return;

        List<float3> trisA = [];
        List<float3> trisB = [];
        List<float3> trisC = [];
        List<float> prefixSums = [];
        var totalArea = 0f;

        // Each sub-part uses only its first mesh view; one without indices, triangles or positions
        // adds nothing.
        foreach (ref readonly var sub in subParts)
        {
            var meshViewModules = sub.Modules.Get<MeshViewModule>();
            if (meshViewModules.IsEmpty) continue;

            var partMesh = meshViewModules[0].MeshView.HostMesh;
            var indices = partMesh.IndexBuffer;
            if (indices is null) continue;

            var idx = indices.AsSpan<int>();
            if (idx.Length < 3) continue;

            var positions = partMesh.GetVertexSpan<float3>(RenderCore.MeshAttribute.Position);
            if (positions.IsEmpty) continue;

            var matrixAsmb2VehicleAsmb = sub.MatrixAsmb2VehicleAsmb;
            var m = float4x4.Pack(ref matrixAsmb2VehicleAsmb);
            var triCount = idx.Length / 3;
            for (int i = 0; i < triCount; i++)
            {
                var a = positions[idx[i * 3 + 0]].Transform(m);
                var b = positions[idx[i * 3 + 1]].Transform(m);
                var c = positions[idx[i * 3 + 2]].Transform(m);
                // The cross product's length is twice the triangle's area, so zero-area triangles
                // are dropped.
                var normal = float3.Cross(b - a, c - a);
                var area = normal.Length() * 0.5f;
                if (area <= 0) continue;

                var centroid = (a + b + c) * (1f / 3f);
                // Dividing by twice the area divides by the cross product's length, which gives
                // the unit normal. Its direction follows the index winding.
                var unitNormal = normal / (area * 2f);
                // Keeps triangles whose normal points away from the vehicle assembly origin as
                // seen from their centroid. It also drops those whose normal's X component exceeds
                // 0.7 in size.
                if (float3.Dot(unitNormal, centroid) <= 0) continue;
                if (Abs(unitNormal.X) > 0.7f) continue;

                // prefixSums[i] holds the total area of triangles 0..i, which the search below
                // relies on.
                totalArea += area;
                trisA.Add(a); trisB.Add(b); trisC.Add(c);
                prefixSums.Add(totalArea);
            }
        }

        if (trisA.Count == 0 || totalArea <= 0) return;

        ParticleSpawnTransforms = new List<float4x4?>(count);
        for (int i = 0; i < count; i++)
        {
            // NextSingle is below 1, so target stays below totalArea and the search lands on a
            // valid index.
            var target = float.CreateSaturating(System.Random.Shared.NextSingle()) * totalArea;
            var lo = 0;
            var hi = prefixSums.Count - 1;
            // Finds the first triangle whose prefix sum is not below target. With sums [2,5,6] and
            // target 4.5: mid=1, 5 is not below 4.5 so hi=1; then mid=0, 2 is below 4.5 so lo=1,
            // which picks the triangle of area 3.
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (prefixSums[mid] < target) lo = mid + 1;
                else hi = mid;
            }

            var tA = trisA[lo];
            var tB = trisB[lo];
            var tC = trisC[lo];
            // Taking the square root of the first random number spreads points uniformly over the
            // triangle instead of clustering them at vertex A.
            var w = float.Sqrt(float.CreateSaturating(System.Random.Shared.NextSingle()));
            var r2 = float.CreateSaturating(System.Random.Shared.NextSingle());
            var position = tA * (1f - w) + tB * (w * (1f - r2)) + tC * (w * r2);
            var normal = float3.Normalize(float3.Cross(tB - tA, tC - tA));
            // The rotation uses the angle between the normal and +Y, about their cross product.
            // When the axis is near zero (normal along +Y or -Y), only the translation is used.
            var angle = Acos(Clamp(float3.Dot(normal, float3.UnitY), -1f, 1f));
            var axis = float3.Cross(normal, float3.UnitY);
            var rot = axis.Unpack().IsNearlyZero(2.220446049250313E-16) ? float4x4.CreateFromQuaternion(floatQuat.Identity) * float4x4.CreateTranslation(position) : float4x4.CreateFromQuaternion(QuaternionEx.CreateFromAxisAngle(axis.Unpack(), angle).Pack()) * float4x4.CreateTranslation(position);
            // The second row is then overwritten with the normal in every case, including the case
            // where the normal points along -Y.
            rot.M21 = normal.X;
            rot.M22 = normal.Y;
            rot.M23 = normal.Z;
            ParticleSpawnTransforms.Add(rot);
        }
    }
}

#endregion

#region Contents

partial class Tank
{
    /// <summary>
    /// The returned state is a ref into the given span, so it is valid only while that span is.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMoleAndState(KeyHash substancePhaseHash, ReadOnlySpan<MoleState> moleStates, out ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList.ModuleAndStateRef mole)
    {
        if (!TryGetMole(substancePhaseHash, out var found))
        {
            mole = default;
            return false;
        }

        mole = new() { Module = found, State = ref moleStates[found.StatesIdx] };
        return true;
    }

    /// <summary>
    /// Same lookup, but the ref points into a writable span of new states.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryGetMoleAndNewState(KeyHash substancePhaseHash, Span<MoleState> moleStates, out ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateUpdater.ModuleAndNewStateRef mole)
    {
        if (!TryGetMole(substancePhaseHash, out var found))
        {
            mole = default;
            return false;
        }

        mole = new() { Module = found, State = ref moleStates[found.StatesIdx] };
        return true;
    }

    /// <summary>Whether every reactant of the mix with a meaningful share has a mole here.</summary>
    public bool HoldsAllReactants(ReactantMix mix)
    {
        // Reactants at or below the 0.001 tolerance need no mole, and extra moles in the tank are
        // allowed.
        foreach (var reactant in mix.Reactants)
        {
            if (reactant.MassFraction > MIX_FRACTION_TOLERANCE && !TryGetMole(reactant.SubstancePhase, out _))
                return false;
        }
        return true;
    }

    /// <summary>Whether the tank holds exactly the mix's reactants, with no mole of its own besides.</summary>
    public bool HoldsMix(ReactantMix mix)
    {
        if (!HoldsAllReactants(mix))
            return false;

        // The reverse check ignores the tolerance, so a mole for a reactant at 0.0005 still counts
        // as part of the mix.
        foreach (var mole in Moles)
        {
            var inMix = false;
            foreach (var reactant in mix.Reactants)
                inMix |= reactant.SubstancePhase.Hash == mole.SubstancePhase.Hash;
            if (!inMix)
                return false;
        }
        return true;
    }

    /// <summary>Whether every substance of the mix is held here, in whatever phase.</summary>
    public bool HoldsMixSubstances(ReactantMix mix)
    {
        // Matches on the substance hash rather than the phase hash, so a liquid and a solid of one
        // substance count as the same. Neither the tolerance nor extra moles are checked.
        foreach (var reactant in mix.Reactants)
        {
            var held = false;
            foreach (var mole in Moles)
                held |= mole.SubstancePhase.Substance.Hash == reactant.SubstancePhase.Substance.Hash;
            if (!held)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces the contents with one mole per storable reactant of the mix, each given the share
    /// of the storage volume its mass fraction takes at its density. New moles start full, or at
    /// the tank's previous fill when <paramref name="keepFillRatio"/> is set.
    /// </summary>
    public void ConfigureFor(ReactantMix mix, bool keepFillRatio)
    {
        var tree = Parent.Tree;
        // The fill ratio must be read before RemoveAllMoles, because it comes from the old moles'
        // states.
        var fillRatio = keepFillRatio && ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(tree.States, out var oldStates)
            ? FilledFraction(oldStates.States)
            : 1f;
        RemoveAllMoles();

        // A reactant's specific volume is its mass fraction divided by its storage density. With
        // fractions 0.8 and 0.2, densities 1000 and 500, and StorageVolume 3, the sum is 0.0012
        // and the moles get volumes 2 and 1.
        var specificVolumeSum = 0f;
        foreach (var reactant in mix.Reactants)
            specificVolumeSum += SpecificVolume(reactant);
        // When no reactant is storable, the tank is left empty, since the old moles are already
        // removed.
        if (specificVolumeSum <= 0f)
            return;

        foreach (var reactant in mix.Reactants)
        {
            var specificVolume = SpecificVolume(reactant);
            if (specificVolume <= 0f)
                continue;

            AddMole(new Mole(reactant.SubstancePhase, reactant.MassFraction, StorageVolume * specificVolume / specificVolumeSum) { Parent = Parent });
        }

        // The states are fetched again because AddMole registered new slots. With an old fill of
        // 0.4, each new mole's mass is multiplied by 0.4. A fill of 1 or more scales nothing.
        if (fillRatio < 1f && ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(tree.States, out var newStates))
        {
            foreach (var mole in Moles)
                newStates.GetModuleAndAllMutableStatesForInitialization(mole).State.Mass *= fillRatio;
        }

        static float SpecificVolume(in Reactant reactant) => reactant.SubstancePhase switch
        {
            Liquid liquid => reactant.MassFraction / liquid.StorageDensity,
            Solid solid => reactant.MassFraction / solid.StorageDensity,
            _ => 0f,
        };
    }

    /// <summary>
    /// Both this method and Deplete act on each mole's slot through the initialization accessor.
    /// </summary>
    public void RefillAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles)
    {
        foreach (var mole in Moles)
            mole.Refill(ref moles.GetModuleAndAllMutableStatesForInitialization(mole).State);
    }

    /// <summary>
    /// An alias of Deplete.
    /// </summary>
    public void DepleteAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles) => Deplete(moles);

    public void Deplete(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles)
    {
        foreach (var mole in Moles)
            mole.Deplete(ref moles.GetModuleAndAllMutableStatesForInitialization(mole).State);
    }

    /// <summary>
    /// One fill bar per mole, in the substance's colour, under the tank's own header.
    /// </summary>
    public void DrawStateInfo(ReadOnlySpan<MoleState> moleStates, ulong tankId, ulong partInstanceId, ImGuiTreeNodeFlags sectionFlags)
    {
        // One 128-character stack buffer is reused for every mole's mass text.
        Span<char> massText = stackalloc char[128];
        foreach (var mole in Moles)
        {
            var state = moleStates[mole.StatesIdx];
            SpanBuilder sb = new(massText);
            MassReference.ToNearest(state.Mass, ref sb, 1);
            ImGuiHelper.ColoredFillBar(mole.FilledFraction(in state), mole.SubstancePhase.Substance.UiColor,
                mole.SubstancePhase.Name.AsSpan(), sb);
            mole.DrawStateInfo(in state);
        }
    }

    /// <summary>
    /// Manual transfers while there is power: each Out tank with propellant use enabled hands its
    /// liquids to the In tanks that hold the same phase, each source moving at most
    /// <see cref="TRANSFER_RATE"/> of its storage volume per second.
    /// </summary>
    public static void UpdateTransfers(in ModuleUpdateContext context)
    {
        // Power is checked on the tree of the first tank. No Mole updater means nothing to move.
        var tanks = context.Modules.Get<Tank>();
        if (tanks.IsEmpty || !HasTransferPower(tanks[0].Parent.Tree)
            || !Mole.TryGetOrCreateFrom(context.Updaters, out var moles))
            return;

        // Writable states are requested only at the first actual move, so a frame with no eligible
        // pair leaves them untouched.
        Span<MoleState> moleStates = default;
        foreach (var source in tanks)
        {
            if (source.TransferMode != TankTransferMode.Out || !source.PropellantUseEnabled || !source.Parent.FullPart.IsPartWindowOpen)
                continue;

            foreach (var molecule in source.Moles)
            {
                if (!molecule.IsLiquid)
                    continue;

                // The budget is the mass that fills StorageVolume times 0.1 times DeltaTime of
                // volume. For StorageVolume 2 and DeltaTime 0.05, that is 0.01 volume, converted
                // to mass for this liquid.
                var budget = molecule.GetStoredMass(source.StorageVolume * TRANSFER_RATE * (float)context.DeltaTime);
                foreach (var destination in tanks)
                {
                    if (budget <= 0f)
                        break;
                    if (destination.TransferMode != TankTransferMode.In || !destination.Parent.FullPart.IsPartWindowOpen
                        || !destination.TryGetMole(molecule.SubstancePhase.Hash, out var target))
                        continue;

                    if (moleStates.IsEmpty)
                        moleStates = moles.GetNewStates();
                    // The source gives up to the budget, the destination takes what fits, and the
                    // remainder goes back, so the source never loses more than was accepted.
                    var moved = molecule.ConsumeStored(ref moleStates[molecule.StatesIdx], budget);
                    var accepted = target.ProduceStored(ref moleStates[target.StatesIdx], moved);
                    // What the destination could not take goes back to the source.
                    molecule.ProduceStored(ref moleStates[molecule.StatesIdx], moved - accepted);
                    // Only accepted mass uses up the budget. With 5 kg, a destination taking 2
                    // leaves 3 for the next; once the budget reaches 0, the loop stops.
                    budget -= accepted;
                }
            }
        }
    }
}

#endregion
