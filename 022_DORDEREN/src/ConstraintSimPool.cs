/*
 * Recycles ConstraintSim instances: Rent pops a pooled sim under a lock or builds a new one, and
 * Return keeps a sim only if TryResetForPool succeeds and fewer than eight are pooled, disposing
 * it otherwise.
 */
using System.Collections.Generic;

namespace DORDEREN;

public sealed class ConstraintSimPool
    {
    private const int MAX_POOLED_SIMS = 8;
    private readonly Stack<ConstraintSim> _pool = new();

    public ConstraintSim Rent()
        {
        lock (_pool)
            {
            if (_pool.TryPop(out var pooled))
                return pooled;
            }

        return new ConstraintSim();
        }

    public void Return(ConstraintSim sim)
        {
        if (!sim.TryResetForPool())
            {
            sim.Dispose();
            return;
            }

        lock (_pool)
            {
            if (_pool.Count < MAX_POOLED_SIMS)
                {
                _pool.Push(sim);
                return;
                }
            }

        sim.Dispose();
        }
    }
