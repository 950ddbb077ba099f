/*
 * Substance store: computes vehicle mass properties from mole states, sums mole masses, refills or
 * depletes all moles, and exposes its full part.
 */
namespace DORDEREN;

public interface ISubstanceStore
{
    OffsetMassProperties ComputeMassPropertiesVehicleAsmb(ReadOnlySpan<MoleState> moleStates);
    float SumMoleMass(ReadOnlySpan<float> massByMoleStateIndex);
    void RefillAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles);
    void DepleteAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles);
    Part FullPart { get; }
}
