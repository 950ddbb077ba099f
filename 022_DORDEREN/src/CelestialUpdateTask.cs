/*
 * Computes one celestial's state vectors for the next sim time as a job, plus spaced orbit points
 * when its orbit is missing them, and stages the results for a later read. The cycle is Prepare
 * with a sim step, Run once, then read NewStateVectors and take the points with
 * ReleaseOrbitPoints. Reset, or the next Prepare, disposes any points that were not taken.
 */
using Ellatix.Concurrency.Jobs;
using CommunityToolkit.HighPerformance.Buffers;
using System;

namespace DORDEREN;

public class CelestialUpdateTask : IJob
{
    private readonly Celestial _readOnlyCelestial;
    private SimStep _simStep;
    public StateVectors? NewStateVectors = null;
    private MemoryOwner<OrbitPointCce> _newOrbitPoints = null;

    public CelestialUpdateTask(Celestial readOnlyCelestial)
    {
        _readOnlyCelestial = readOnlyCelestial;
        Reset();
    }

    ~CelestialUpdateTask()
    {
        _newOrbitPoints?.Dispose();
    }

    public void Prepare(SimStep simStep)
    {
        Reset();
        _simStep = simStep;
    }

    public void Reset()
    {
        IsResultsReady = false;
        _simStep = default;

        NewStateVectors = null;

        _newOrbitPoints?.Dispose();
        _newOrbitPoints = null;
    }

    private void DoWorkAndStageResults()
    {
        // A zero or negative step produces nothing, yet Run still marks the results as ready while
        // NewStateVectors stays null.
        if (_simStep.DeltaTime <= 0.0)
            return;

        var timeNow = _simStep.NextTime;
        var orbit = _readOnlyCelestial.Orbit;

        NewStateVectors = orbit.GetStateVectorsAt(timeNow);

        if (orbit.IsMissingPoints())
            _newOrbitPoints = UpdateTaskUtils.GenerateSpacedPoints(orbit);
    }

    /// <summary>
    /// Transfers ownership to the caller, who must dispose the points; returns Empty instead of
    /// null when nothing was generated.
    /// </summary>
    public MemoryOwner<OrbitPointCce> ReleaseOrbitPoints()
    {
        var result = _newOrbitPoints;
        _newOrbitPoints = null;
        return result ?? MemoryOwner<OrbitPointCce>.Empty;
    }

    public void Run()
    {
        // Throws when the previous results were not cleared by Prepare or Reset.
        if (IsResultsReady)
            throw new Exception("CelestialUpdateTask should only be run after being prepared");

        DoWorkAndStageResults();
        IsResultsReady = true;
    }

    public bool IsResultsReady { get; private set; }
    public bool HasOrbitPoints => _newOrbitPoints != null;
}
