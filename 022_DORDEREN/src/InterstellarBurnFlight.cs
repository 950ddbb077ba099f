namespace DORDEREN;

/// <summary>
/// Interstellar-drive bookkeeping for a sequence of finite-burn phases. The flight's
/// supply stays constant while phases are planned; the planned spend is applied
/// only when <see cref="Flown"/> commits it, in proportion to the mass actually used.
/// Hydrogen scooped while coasting since the previous burn's cutoff is credited to
/// the next burn.
/// </summary>
public struct InterstellarBurnFlight {
    /// <summary>
    /// The drive is copied in at construction and passed by reference to the plan, never changed
    /// here.
    /// </summary>
    private readonly InterstellarDrive _drive;
    private double _antimatter;
    private double _hydrogen;
    /// <summary>
    /// Free tank room for hydrogen; scooping and burning move mass between this and _hydrogen.
    /// </summary>
    private double _hydrogenSpace;
    // Supply consumed by the phases planned so far (this attempt, uncommitted).
    private double _plannedAntimatter;
    private double _plannedHydrogen;
    private UniverseTime? _coastFrom;
    private double _coastSpeed;
    /// <summary>
    /// Planned coast scoop, held until Flown lands it so a re-planned attempt does not credit it
    /// twice.
    /// </summary>
    private double _scoopedBeforeBurn;

    public InterstellarBurnFlight(in InterstellarSupply supply) {
        _drive = supply.Drive;
        _antimatter = supply.Antimatter;
        _hydrogen = supply.Hydrogen;
        _hydrogenSpace = supply.HydrogenSpace;
    }

    public int Phases(
        PatchedConic patch,
        UniverseTime start,
        double seconds,
        double mass,
        FiniteBurnStop? stop,
        Span<FiniteBurnPhase> phases
    ) {
        var body = patch.PrimaryBody;

        // Ambient interstellar gas density, zero outside the gas.
        var density = MagneticScoop.IsInInterstellarGas(body) ? Universe.CurrentSystem?.InterstellarGasDensity ?? 0d : 0d;

        // Hydrogen scooped while coasting since the last burn's cutoff.
        if (_coastFrom is { } cutoff && start > cutoff) {
            // Recomputed on every Phases call, so repeated planning of the same burn replaces
            // rather than adds.
            _scoopedBeforeBurn = InterstellarBurnPlan.CoastCollection(
                in _drive,
                density,
                _coastSpeed,
                (start - cutoff).Seconds(),
                _hydrogenSpace
            );
        }
        else {
            _scoopedBeforeBurn = 0;
        }

        // The scoop adds to vehicle mass before the burn; it is also offered to the plan as extra
        // hydrogen below.
        mass += _scoopedBeforeBurn;

        // Speed at the burn start, relative to the stop's reference body when there is one.
        var velocity = patch.Orbit.GetStateVectorsAt(start).VelocityCci;

        // Without a stop the inertial speed is used and the plan speeds up; with one, the burn
        // brakes against the stop's reference body.
        if (stop is { } finite) {
            Orbit.CciToCci(
                start,
                body,
                patch.Orbit.GetStateVectorsAt(start).PositionCci,
                velocity,
                finite.RelativeTo,
                out _,
                out velocity,
                out _
            );
        }

        return InterstellarBurnPlan.FlightPhases(
            in _drive,
            mass,
            velocity.Length(),
            speedingUp: !stop.HasValue,
            seconds,
            _antimatter,
            _hydrogen + _scoopedBeforeBurn,
            density,
            phases,
            out _plannedAntimatter,
            out _plannedHydrogen
        );
    }

    /// <summary>
    /// Commits the spend of a flown burn: the preceding coast's scoop lands in the
    /// tanks, and the supply planned for the burn is debited in proportion to the
    /// mass actually used.
    /// </summary>
    public void Flown(double massUsed, in FiniteBurnResult last) {
        // The scoop is committed first so the hydrogen debit below sees the filled tanks.
        _hydrogen += _scoopedBeforeBurn;
        _hydrogenSpace -= _scoopedBeforeBurn;
        _scoopedBeforeBurn = 0;

        var planned = _plannedAntimatter + _plannedHydrogen;
        // Clamped so overrun or negative use never debits more than planned; with nothing planned
        // the ratio is zero. Example: 40 of 100 planned gives 0.4 of each component.
        var ratio = planned > 0 ? Math.Clamp(massUsed / planned, 0d, 1d) : 0;

        _antimatter -= ratio * _plannedAntimatter;
        _hydrogen -= ratio * _plannedHydrogen;
        // Burned hydrogen frees tank room for later scooping.
        _hydrogenSpace += ratio * _plannedHydrogen;

        // Starts the next coast so the following Phases call can credit its scoop.
        _coastFrom = last.Cutoff;
        _coastSpeed = last.VelocityCci.Length();
    }
}
