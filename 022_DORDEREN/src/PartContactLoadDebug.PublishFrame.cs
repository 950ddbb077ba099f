using BepuPhysics;

namespace DORDEREN;

public static partial class PartContactLoadDebug
{
    /// <summary>
    /// Builds this frame's rows and vehicle checks from the sim's contact accumulators and the
    /// notes taken during the step, then swaps them in for the window to draw. Runs on the physics
    /// side while the window is open.
    /// </summary>
    public static void PublishFrame(ConstraintSim sim)
    {
        if (_resetPeaksRequested)
        {
            _resetPeaksRequested = false;
            _peaks.Clear();
            _worstSteps.Clear();
            _speedAtWorstStep.Clear();
        }

        _building.Clear();
        _buildingChecks.Clear();

        foreach (KeyValuePair<BodyHandle, VehicleUpdateState> entry in sim.HandleToState)
        {
            int body = entry.Key.Value;
            VehicleUpdateState state = entry.Value;
            string id = state.Id;

            Span<Part> parts = state.BepuHandles.ContactParts;
            Span<double> accumulators = state.BepuHandles.ContactAccumulators;
            bool inContact = false;
            double measured = 0.0;

            for (int i = 0; i < parts.Length; i++)
            {
                Part part = parts[i];
                if (part is null)
                {
                    continue;
                }

                double pascals = PartStructuralLimits.AccumulatedPressure(accumulators[i]);
                bool touched = _notesThisFrame.TryGetValue(part, out ContactNote note);
                inContact |= touched;

                // A new peak keeps the contact geometry it was reached with.
                _peaks.TryGetValue(part, out PeakSample peak);
                if (pascals > peak.Pascals)
                {
                    peak = new PeakSample(pascals, note.AreaSquareMetres, note.DepthShare, note.ContactingChildren);
                    _peaks[part] = peak;
                }

                // As the header reads: peak pressure over the reference contact time and area.
                measured += peak.Pascals * PartStructuralLimits.ReferenceContactSeconds * peak.AreaSquareMetres;

                _building.Add(new Row(id, part, pascals, peak.Pascals, peak.AreaSquareMetres,
                    peak.DepthShare, peak.ContactingChildren, touched, part.CrashTolerancePascals,
                    StructuralDensity(part)));
            }

            (bool armed, double speed) = _arming.GetValueOrDefault(body);
            // The approach speed follows the body while it is free and holds at the last free
            // value through a contact, which is the speed the hit came in at.
            if (!inContact)
            {
                _approachSpeeds[body] = speed;
            }

            double approach = _approachSpeeds.GetValueOrDefault(body);
            double massKg = state.GetReadOnlyProps().TotalMassPropsAsmb.Props.Mass;
            _buildingChecks.Add(new VehicleCheck(id, massKg, approach, measured, massKg * approach,
                inContact, _stepImpulses.GetValueOrDefault(body), _worstSteps.GetValueOrDefault(body),
                armed, speed));
        }

        _notesThisFrame.Clear();

        lock (_sync)
        {
            (_published, _building) = (_building, _published);
            (_publishedChecks, _buildingChecks) = (_buildingChecks, _publishedChecks);
        }
    }
}
