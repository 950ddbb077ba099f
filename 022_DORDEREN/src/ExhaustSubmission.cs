using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// What a combined exhaust submission recorded for its group.
/// </summary>
public struct ExhaustSubmission
{
    /// <summary>The group's visual expansion radius in meters.</summary>
    public float VisualExpansionRadius;

    /// <summary>Instance slot of the submission; -1 means no combined submission has drawn this group
    /// yet.</summary>
    public int InstanceIndex;

    /// <summary>
    /// Only the index marks the empty state, and the radius stays 0.
    /// </summary>
    public static readonly ExhaustSubmission None = new ExhaustSubmission { InstanceIndex = -1 };
}
