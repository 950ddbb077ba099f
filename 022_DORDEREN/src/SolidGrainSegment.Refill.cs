namespace DORDEREN;

public partial class SolidGrainSegment
{
    /// <summary>
    /// Fills the grain mole back to its full cast mass in the part tree's states. Nothing happens
    /// without a grain, or while the part is in no tree or the tree holds no mole states yet (a
    /// new mole starts full).
    /// </summary>
    public void Refill()
    {
        if (Grain is not { } grain || Parent?.Tree is not { } tree)
            return;
        if (ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.TryGetFrom(tree.States, out var moles)
            && grain.StatesIdx >= 0 && grain.StatesIdx < moles.States.Length)
            grain.Refill(ref moles.GetModuleAndAllMutableStatesForInitialization(grain).State);
    }

    /// <summary>The grain is the segment's only store: it is cast full again.</summary>
    public void RefillAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles)
    {
        if (Grain is { } grain)
            grain.Refill(ref moles.GetModuleAndAllMutableStatesForInitialization(grain).State);
    }

    /// <summary>The grain is burned away entirely.</summary>
    public void DepleteAll(ModuleStateful<Mole, MoleState, MoleGlobalState, EmptyStruct>.StateList moles)
    {
        if (Grain is { } grain)
            grain.Deplete(ref moles.GetModuleAndAllMutableStatesForInitialization(grain).State);
    }
}
