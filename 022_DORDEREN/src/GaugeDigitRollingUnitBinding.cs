using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Base class for rolling digital gauge bindings. Owns the shared pack/roller logic
/// so subclasses only need to supply the <see cref="UnitMode"/>.
/// </summary>
public abstract class GaugeDigitRollingUnitBinding : GaugeValueBinding
{
    protected abstract uint UnitMode { get; }

    /// <summary>
    /// The unit mode occupies bits 0-2, and the roll state is shifted in above them, so UnitMode
    /// must stay within 0..7 or it overlaps the state bits.
    /// </summary>
    public override uint2 PackData()
    {
        uint word0 = 0;
        word0 |= UnitMode;

        if (SourceMissing)
        {
            // With no source, the state bits and digit are both zero, leaving only the unit mode.
            return new uint2(word0, 0);
        }

        var roller = GetRoller();
        if (roller.IsDisabled)
        {
            // A disabled roller discards the unit mode and sends mode 4 alone.
            word0 = 0;
            word0 |= 4u;
            return new uint2(word0, 0);
        }

        int current = roller.GetCurrent(Index);
        int target = roller.GetTarget(Index);
        float state = roller.GetState(Index);

        // A settled digit, or a near-zero state, is snapped to 0 so it packs to the exact
        // midpoint.
        if (current == target || System.MathF.Abs(state) < 0.001f)
        {
            state = 0.0f;
        }

        // Maps state from -1..1 onto 0..65535. -1 gives 0, +1 gives 65535, and 0 gives 32767.5,
        // which rounds to even as 32768.
        var packed = (ushort)System.MathF.Round(
            System.Math.Clamp(state * 0.5f + 0.5f, 0.0f, 1.0f) * ushort.MaxValue);
        word0 |= (packed & 65535u) << 3;

        uint word1 = 0;
        // Only the low 16 bits of the current digit are kept, so a negative value arrives as its
        // two's-complement low half.
        word1 |= (uint)(current & 65535);
        return new uint2(word0, word1);
    }
}
