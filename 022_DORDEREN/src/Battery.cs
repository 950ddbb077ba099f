/*
 * Battery storage. Each battery entry in a part template becomes a Battery module holding that
 * entry's capacity and status-light flag. The module keeps only the capacity. The charge of each
 * instance lives in a BatteryState held by the state list, and every charge method takes that
 * state by reference. GetSaveData finds this module's state by index and saves its charge.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Core;

namespace DORDEREN;

public class BatteryTemplate : IDataReference
{
    [XmlElement] public EnergyReference MaximumCapacity = new(0.0);
    [XmlAttribute] public bool HasStatusLight = false;

    public virtual void OnDataLoad(Mod mod)
    {
        MaximumCapacity.OnDataLoad(mod);
    }

    public bool IsValid() => MaximumCapacity.IsValid();
}

public struct BatteryState
{
    /// <summary>
    /// Empty means zero charge; CreateStates refills it straight away.
    /// </summary>
    public static BatteryState Empty => new() { Charge = Joules.Zero };
    public Joules Charge;

    public readonly void DrawStateInfo()
    {
        // The text is formatted into a 128-char stack buffer, so drawing allocates nothing on the
        // heap.
        Span<char> charBuffer = stackalloc char[128];

        ImGuiHelper.BeginColumns(2, false);
        var builder = new SpanBuilder(charBuffer);
        EnergyReference.ToNearestElectrical(Charge, ref builder);
        ImGuiHelper.Draw2ColumnTextWidget("Charge", builder);
        ImGuiHelper.EndColumns();
    }
}

public class Battery : ModuleStateful<Battery, BatteryState, EmptyStruct, EmptyStruct>
{
    public static readonly float4 ElectricityColor = new float4(0.9608f , 0.8706f , 0.4314f, 1); 

    [XmlType(TypeName = "BatteryData")]
    public new class SaveData : ModuleBase.SaveDataBase
    {
        [XmlElement("Charge")]
        public EnergyReference Charge = new();

        public override void OnDataLoad(Mod mod)
        {
            Charge.OnDataLoad(mod);
        }
    }

    public required Joules MaximumCapacity;
    public required bool HasStatusLight;

    private Battery(string templateId) : base(templateId) { }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        foreach (var component in template.Batteries)
        {
            var battery = new Battery(template.Id)
            {
                Parent = part,
                MaximumCapacity = new Joules((float)(double)component.MaximumCapacity),
                HasStatusLight = component.HasStatusLight,
            };

            part.Modules.Add(battery);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void CreateStates(out BatteryState state, out EmptyStruct fxState)
    {
        state = BatteryState.Empty;

        Refill(ref state);

        fxState = new EmptyStruct();
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Joules FilledFraction(BatteryState state)
    {
        return state.Charge / MaximumCapacity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Refill(ref BatteryState state)
    {
        state.Charge = MaximumCapacity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Joules ConsumeCharge(ref BatteryState state, Joules consumeCharge)
    {
        // Takes the requested amount when enough is stored. Otherwise it drains to zero and
        // returns what was there. Example: 30 stored and 50 asked returns 30 and leaves 0.
        if (state.Charge >= consumeCharge)
        {
            state.Charge -= consumeCharge;
            return consumeCharge;
        }
        else
        {
            var charge = state.Charge;
            state.Charge = Joules.Zero;
            return charge;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Joules ProduceCharge(ref BatteryState state, Joules produceCharge)
    {
        // Stores at most the free capacity and returns the amount accepted. Example: capacity 100
        // with 90 stored and 25 offered returns 10 and leaves the battery full at 100.
        var maxCharge = MaximumCapacity;
        var capacity = maxCharge - state.Charge;

        if (capacity >= produceCharge)
        {
            state.Charge += produceCharge;
            return produceCharge;
        }
        else
        {
            state.Charge = maxCharge;
            return capacity;
        }
    }

    /// <summary>
    /// Both lines reuse one 128-char stack buffer, so the builder is recreated before the second
    /// value is written.
    /// </summary>
    public void DrawStateInfo(in BatteryState state)
    {
        Span<char> charBuffer = stackalloc char[128];

        var builder = new SpanBuilder(charBuffer);
        EnergyReference.ToNearestElectrical(MaximumCapacity, ref builder);
        ImGuiHelper.DrawTextWidget("Battery Capacity:", builder);
        builder = new SpanBuilder(charBuffer);
        EnergyReference.ToNearestElectrical(state.Charge, ref builder);
        ImGuiHelper.DrawTextWidget("Charge Stored:", builder);
    }

    public override ModuleBase.SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        // Nothing is saved when there is no state list for batteries.
        if (!TryGetFrom(states, out var list))
            return null;

        var data = new SaveData()
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId
        };

        // StatesIdx selects this module's slot in the state list.
        var state = list.States[StatesIdx];
        data.Charge = new EnergyReference(state.Charge);

        return data;
    }
}
