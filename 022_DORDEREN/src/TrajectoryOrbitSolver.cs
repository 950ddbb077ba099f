/*
 * Describes one closest approach (Encounter) to another orbiter, and bundles the inputs for
 * refining such an approach (PatchCalcData). An Encounter stores only the body's hash and resolves
 * the body from the current system on every Body access, including drawing, equality and hashing.
 * PatchCalcData is built from either a patched conic with an encounter or two orbits with a catch
 * candidate; both set a 0.0001 tolerance and a 100-iteration cap.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public readonly struct Encounter(IOrbiter body, UniverseTime gameTime, double closestDistance, TrueAnomaly taMainOrbit) : IEquatable<Encounter>
{
    /// <summary>
    /// Only the hash is kept; Body looks it up each time, and the as cast gives null if the found
    /// object is not an IOrbiter.
    /// </summary>
    private readonly KeyHash _astronomicalHash = body.Hash;

    /// <summary>
    /// The game time of this encounter
    /// </summary>
    public readonly UniverseTime GameTime = gameTime;
    public readonly double ClosestDistance = closestDistance;
    public readonly TrueAnomaly TaMainOrbit = taMainOrbit;

    /// <summary>
    /// The target body or surface point for this transit.
    /// </summary>
    public IOrbiter Body => Universe.CurrentSystem.Get(_astronomicalHash) as IOrbiter;

    /// <summary>
    /// Ascending sort orders, for example 5 km before 12 km, or the earlier time first.
    /// </summary>
    public static readonly Comparison<Encounter> ByClosestDistance = (a, b) => a.ClosestDistance.CompareTo(b.ClosestDistance);
    public static readonly Comparison<Encounter> ByClosestTime = (a, b) => a.GameTime.CompareTo(b.GameTime);

    /// <summary>
    /// Compact per-item info for one <see cref="Encounter"/>, wrapped in a collapsing-header.
    /// When expanded, draws Time Of Approach / Time To / Closest Distance in a fixed
    /// label-width-18 <see cref="ImGuiHelper.DrawTextWidget"/> column layout.
    /// </summary>
    public void DrawEncounterInfo()
    {
        // ImGui treats the text after ### as the ID, so the label stays readable while body and
        // time keep two approaches to one body apart.
        ImString encounterHeaderId = $"Closest Approach to {Body.Id}###Encounter-{Body.Id}{GameTime.Seconds()}";
        if (!ImGui.CollapsingHeader(encounterHeaderId, ImGuiTreeNodeFlags.DefaultOpen))
            return;

        // One buffer serves all three rows; each row is drawn before the next value is formatted
        // into it.
        Span<char> dateBuffer = stackalloc char[128];
        ImGuiHelper.DrawTextWidget("Time Of Approach", TimeSpanReference.ToNearest(GameTime, dateBuffer), 18);
        // For an approach at 500 s with 200 s elapsed, this shows 300 s.
        ImGuiHelper.DrawTextWidget("Time To", TimeSpanReference.ToNearest(GameTime - Universe.GetElapsedTime(), dateBuffer), 18);
        ImGuiHelper.DrawTextWidget("Closest Distance", DistanceReference.ToNearest(ClosestDistance, dateBuffer), 18);
    }

    public bool Equals(Encounter other) => Body.Hash.Equals(other.Body.Hash) && GameTime.Equals(other.GameTime) && ClosestDistance.Equals(other.ClosestDistance) && TaMainOrbit.Equals(other.TaMainOrbit);

    public override bool Equals(object obj) => obj is Encounter other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Body.Id, GameTime, ClosestDistance, TaMainOrbit);
}

public struct PatchCalcData()
{
    public KeyHash IdHash;
    public IParentBody FirstBody = null;
    public IParentBody SecondBody = null;
    public Orbit FirstOrbit = null;
    public Orbit SecondOrbit = null;
    public UniverseTime StartTime;
    public UniverseTime EndTime;
    public UniverseTime ClosestTime;
    public UniverseTime StartDelta;
    public double Threshold;
    public int MaxIterations;
    public byte4 OrbitLineColor;

    /// <summary>
    /// EndTime is left at its default. A patch starting at 1000 s with the approach at 1600 s gives
    /// StartDelta 600 s.
    /// </summary>
    public PatchCalcData(PatchedConic patch, IParentBody secondBody, Encounter result) : this()
    {
        IdHash = patch.IdHash;
        SecondBody = secondBody;
        StartTime = patch.StartTime;
        ClosestTime = result.GameTime;
        StartDelta = result.GameTime - StartTime; // distance between patch start and closest approach
        Threshold = 0.0001;
        MaxIterations = 100;
    }

    /// <summary>
    /// No patch exists here, so IdHash is zero. StartDelta is half the window, so 100 s to 300 s
    /// gives 100 s.
    /// </summary>
    public PatchCalcData(Orbit firstOrbit, Orbit secondOrbit, CatchCandidate result) : this()
    {
        IdHash = KeyHash.Zero;
        FirstOrbit = firstOrbit;
        SecondOrbit = secondOrbit;
        StartTime = result.StartTime;
        EndTime = result.EndTime;
        ClosestTime = result.GameTime;
        StartDelta = (result.EndTime - result.StartTime) / 2;
        Threshold = 0.0001;
        MaxIterations = 100;
    }
}
