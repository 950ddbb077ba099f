using System;

namespace DORDEREN;

/// <summary>
/// Represents parts with a sequence order.
/// </summary>
public interface ISequenced : IActivate
{
    /// <summary>
    /// The first sequence.
    /// </summary>
    public const int FirstSequence = 1;

    /// <summary>
    /// 1-based sequence value. Lowest index starts first.
    /// </summary>
    int Sequence { get; set; }

    /// <summary>
    /// Changes the affiliation to another sequence.
    /// </summary>
    /// <param name="sequence">The new sequence.</param>
    public void MoveToSequence(int sequence) => Sequence = Math.Max(FirstSequence, sequence);
}
