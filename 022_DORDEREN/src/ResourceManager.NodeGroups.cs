namespace DORDEREN;

public partial class ResourceManager
{
    /// <summary>
    /// Takes up to <paramref name="remaining"/> kilograms of one substance phase from one flow
    /// level. As in the simulated drain, the request is split evenly over the level's tanks that
    /// hold the phase; a disabled or emptied tank's share is not given to the others but stays in
    /// <paramref name="remaining"/> for the next level.
    /// </summary>
    private void ConsumeNodeGroup(Span<MoleState> moleStates, Tank[]? group, SubstancePhase substancePhase,
        ref float amountChanged, ref float remaining)
    {
        if (group is null || remaining <= 0f)
            return;

        var contributing = 0;
        foreach (var tank in group)
        {
            if (tank is not null && tank.TryGetMole(substancePhase, out _))
                contributing++;
        }

        if (contributing == 0)
            return;

        // Example: 6 kg over three tanks holding the phase, one of them empty, asks 2 kg of each;
        // 4 kg is taken here and 2 kg carries on to the next level.
        var share = remaining / contributing;
        foreach (var tank in group)
        {
            if (tank is null || IsEntryBlocked(tank))
                continue;
            if (!tank.TryGetMoleAndNewState(substancePhase, moleStates, out var mole))
                continue;

            var taken = mole.Module.ConsumeStored(ref mole.State, share);
            amountChanged += taken;
            remaining -= taken;
        }
    }

    /// <summary>
    /// Puts up to <paramref name="remaining"/> kilograms of one substance phase into one flow
    /// level, split evenly over the level's tanks that hold the phase. A tank takes no more than
    /// its free capacity; what a full tank cannot take carries on to the next level.
    /// </summary>
    private static void ProduceNodeGroup(Span<MoleState> moleStates, Tank[]? group, SubstancePhase substancePhase,
        ref float remaining, ref float producedAmount)
    {
        if (group is null || remaining <= 0f)
            return;

        var receiving = 0;
        foreach (var tank in group)
        {
            if (tank is not null && tank.TryGetMole(substancePhase, out _))
                receiving++;
        }

        if (receiving == 0)
            return;

        var share = remaining / receiving;
        foreach (var tank in group)
        {
            if (tank is null || !tank.TryGetMoleAndNewState(substancePhase, moleStates, out var mole))
                continue;

            var stored = mole.Module.ProduceStored(ref mole.State, share);
            producedAmount += stored;
            remaining -= stored;
        }
    }

    /// <summary>
    /// Whether one flow level can feed the consumer: a tank of the level whose propellant use is
    /// enabled still holds mass of one of the mix's reactants. Reactants kept in separate tanks
    /// sit on different levels, so one level need not hold the whole mix.
    /// </summary>
    private bool FindReactantsNodeGroup(ReadOnlySpan<MoleState> moleStates, Tank[]? group)
    {
        if (group is null)
            return false;

        foreach (var reactant in Mix.Reactants)
        {
            if (reactant.MassFraction <= 0f)
                continue;

            foreach (var tank in group)
            {
                if (tank is null || IsEntryBlocked(tank))
                    continue;
                if (tank.TryGetMoleAndState(reactant.SubstancePhase, moleStates, out var mole) && mole.State.Mass > float.Epsilon)
                    return true;
            }
        }

        return false;
    }
}
