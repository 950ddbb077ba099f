/*
 * Tracks the mass held in a container of a liquid or solid substance, keeping each instance's
 * changing mass in a separate MoleState that callers pass by reference. Mass and volume are
 * converted through the phase's own ComputeMass and ComputeVolume. Any other phase is not
 * storable, so its conversions and transfers give zero. CreateStates starts each container full,
 * and ConsumeStored and ProduceStored keep the mass between zero and capacity.
 * RecomputeTotalFillFraction sums every container into the shared global state, and UpdateModules
 * only clears the global ValuesUpdated flag.
 */
using Ellatix.Numerics;
using System;
using System.Runtime.CompilerServices;

namespace DORDEREN
{
    public class Mole : ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>
    {
        /// <summary>
        /// Only a Liquid or Solid phase makes the container storable; any other value, null
        /// included, falls to the default arm and converts to zero.
        /// </summary>
        public SubstancePhase SubstancePhase;
        public float MassFraction;
        /// <summary>
        /// Capacity as a volume; the phase turns it into the full mass used by Refill and
        /// ProduceStored, and RecomputeTotalFillFraction sums it as total capacity.
        /// </summary>
        public float ContainerVolume;

        public bool IsLiquid => SubstancePhase is Liquid;
        public Liquid Liquid => SubstancePhase as Liquid;
        public bool IsSolid => SubstancePhase is Solid;
        public Solid Solid => SubstancePhase as Solid;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Mole(SubstancePhase substancePhase, float massFraction, float containerVolume)
        {
            SubstancePhase = substancePhase;
            MassFraction = massFraction;
            ContainerVolume = containerVolume;
        }

        public static void UpdateModules(in ModuleUpdateContext context)
        {
            // Returns early, leaving the flag as it was, when no Mole updater exists or can be
            // created.
            if (!TryGetOrCreateFrom(context.Updaters, out var state))
                return;

            state.GlobalState.ValuesUpdated = false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetStoredMass(float volume) => SubstancePhase switch
        {
            Liquid liquid => liquid.ComputeMass(volume),
            Solid solid => solid.ComputeMass(volume),
            _ => 0.0f,
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetStoredVolume(float mass) => SubstancePhase switch
        {
            Liquid liquid => liquid.ComputeVolume(mass),
            Solid solid => solid.ComputeVolume(mass),
            _ => 0.0f,
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void CreateStates(out MoleState state, out EmptyStruct fxState)
        {
            // Starts from Empty and then fills to capacity, so every container begins full; for a
            // non-storable phase Refill writes zero mass.
            state = MoleState.Empty;
            Refill(ref state);
            fxState = default;
        }

        public bool IsStorable
        {
            get
            {
                var phase = SubstancePhase;
                return phase is Liquid || phase is Solid;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float ConsumeStored(ref MoleState state, float consumeMass)
        {
            if (!IsStorable)
                return 0.0f;
            // The whole request is met: mass 10 and a request of 4 leave 6 and return 4.
            if (state.Mass >= consumeMass)
            {
                state.Mass -= consumeMass;
                return consumeMass;
            }
            // The request exceeds the store, so what remains is returned and the mass drops to
            // zero: mass 3 and a request of 4 return 3.
            var consumed = state.Mass;
            state.Mass = 0.0f;
            return consumed;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float ProduceStored(ref MoleState state, float produceMass)
        {
            if (!IsStorable)
                return 0.0f;
            // Capacity is the mass the phase gives for the whole ContainerVolume, so free space is
            // measured in mass.
            var capacity = GetStoredMass(ContainerVolume);
            var space = capacity - state.Mass;
            if (space >= produceMass)
            {
                state.Mass += produceMass;
                return produceMass;
            }
            // Overflow case: the mass is clamped to capacity and only the free space is returned,
            // so capacity 10, mass 8 and a request of 5 return 2.
            state.Mass = capacity;
            return space;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float FilledFraction(in MoleState state) => GetStoredVolume(state.Mass) / ContainerVolume;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Refill(ref MoleState state)
        {
            state.Mass = GetStoredMass(ContainerVolume);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Deplete(ref MoleState state)
        {
            state = MoleState.Empty;
        }

        public static void RecomputeTotalFillFraction(ref MoleGlobalState globalState, ReadOnlySpan<Mole> modules, ReadOnlySpan<MoleState> states)
        {
            var totalVolume = 0.0f;
            var totalCapacity = 0.0f;
            // Each module's state is found by its StatesIdx, so states must be the span that those
            // indices point into.
            foreach (var mole in modules)
            {
                totalCapacity += mole.ContainerVolume;
                totalVolume += mole.GetStoredVolume(states[mole.StatesIdx].Mass);
            }
            // Zero total capacity, including no modules at all, reports 1 instead of dividing;
            // containers of 2 and 3 holding volumes 1 and 3 give 4/5 = 0.8.
            globalState.TotalFillFraction = totalCapacity > 0.0f ? totalVolume / totalCapacity : 1.0f;
        }

        public void DrawStateInfo(in MoleState state)
        {
            // Draws only liquids with positive mass; the negated comparison also skips a NaN mass.
            if (!IsLiquid || !(state.Mass > 0))
                return;

            // One stack buffer serves every row, with a fresh builder over the same characters
            // before each row is formatted.
            Span<char> chars = stackalloc char[128];
            var builder = new Core.SpanBuilder(chars);
            MassReference.ToNearest(state.Mass, ref builder, 2);
            ImGuiHelper.DrawTextWidget("Mass:", builder);

            builder = new Core.SpanBuilder(chars);
            TemperatureReference.ToNearest(Liquid.StorageTemperature, ref builder);
            ImGuiHelper.DrawTextWidget("Storage Temperature:", builder);

            builder = new Core.SpanBuilder(chars);
            DensityReference.ToNearest(Liquid.StorageDensity, ref builder);
            ImGuiHelper.DrawTextWidget("Density:", builder);

            builder = new Core.SpanBuilder(chars);
            VolumeReference.ToNearest(GetStoredVolume(state.Mass), ref builder);
            ImGuiHelper.DrawTextWidget("Volume:", builder);
        }
    }
}
