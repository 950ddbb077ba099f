using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Stable identity for a ladder anchor. Names a part on a host vehicle by content key and instance id.
/// </summary>
public struct LadderAnchorId
{
    /// <summary>
    /// A default id has Valid false, so the hash and instance id are meaningful only once Valid is
    /// set.
    /// </summary>
    public KeyHash HostVehicleHash;
    public uint HostPartInstanceId;
    public bool Valid;
}

/// <summary>
/// One sample of a ladder rail, in the host body frame.
/// </summary>
public struct LadderNode
{
    /// <summary>
    /// Position and normal share the host body frame.
    /// </summary>
    public float3 PositionHostBody;
    public float3 NormalHostBody;
}

/// <summary>
/// Time is a double while ParkTime is a float.
/// </summary>
public struct LadderParkFacts
{
    public bool OnLadder;
    public bool AnyPlayerInput;
    public bool PendingAttach;
    public bool ForceRelease;
    public bool HostQuiescent;
    public bool AnchorResolved;
    public double Time;
    public float ParkTime;
}

/// <summary>
/// Inputs the ladder state machine samples once per fixed tick.
/// </summary>
public struct LadderWorkerInputs
{
    /// <summary>Candidate anchor for a grab.</summary>
    public LadderAnchorId GrabCandidate;

    /// <summary>Node index on the candidate's rail.</summary>
    public int GrabCandidateNodeIndex;

    /// <summary>The rail the kitten is attached to, or invalid when freefloating.</summary>
    public LadderAnchorId CurrentChain;

    /// <summary>A handoff target staged for the next resolve pass.</summary>
    public LadderAnchorId PendingAttach;

    /// <summary>Normalized rail progress of the staged handoff.</summary>
    public float PendingAttachRailT;

    /// <summary>Low chain anchor found by the resolve pass, with its node index.</summary>
    public LadderAnchorId HandoffLow;
    /// <summary>
    /// This index belongs to HandoffLow and refers to a node on that anchor's rail.
    /// </summary>
    public int HandoffLowNodeIndex;

    /// <summary>High chain anchor found by the resolve pass, with its node index.</summary>
    public LadderAnchorId HandoffHigh;
    /// <summary>
    /// This index belongs to HandoffHigh.
    /// </summary>
    public int HandoffHighNodeIndex;

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool ForceRelease;
}
