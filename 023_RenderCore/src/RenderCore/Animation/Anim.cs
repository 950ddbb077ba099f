using System.Collections.Generic;
using Ellatix.Collections;
using Ellatix.Numerics;

namespace RenderCore.Animation;

/// <summary>
/// One animated target: parallel key times and values, with times ascending as the binary search
/// requires. Duration needs at least one key.
/// </summary>
public readonly struct AnimTimeline<T> : IDisposable where T : unmanaged
{
    public float Duration => KeyTimes[^1];

    public readonly NativeList<float> KeyTimes;
    public readonly NativeList<T> KeyValues;

    public readonly int TargetIndex;

    public AnimTimeline(int targetIndex, int capacity, bool preFill = false)
    {
        TargetIndex = targetIndex;
        KeyTimes = new NativeList<float>(capacity);
        KeyValues = new NativeList<T>(capacity);

        if (preFill)
        {
            // Only the counts are set here; the key contents are not written.
            KeyTimes.Count = capacity;
            KeyValues.Count = capacity;
        }
    }

    public void AddSpans(ReadOnlySpan<float> times, ReadOnlySpan<T> values)
    {
        // Keeps the two lists parallel.
        if (times.Length != values.Length) throw new Exception("Key times / values mismatch!");
        KeyTimes.AddRange(times);
        KeyValues.AddRange(values);
    }

    public void Dispose()
    {
        KeyTimes.Dispose();
        KeyValues.Dispose();
    }
}

public class SkeletalAnimClip : IDisposable
{
    public readonly List<AnimTimeline<float3>> TranslationAnims = new();
    public readonly List<AnimTimeline<floatQuat>> RotationAnims = new();
    public readonly List<AnimTimeline<float3>> ScaleAnims = new();

    public float Length;

    /// <summary>
    /// Sampling period for cyclic clips, must not be used as animation length.
    /// Cyclic clip means that last key frame is linked to first with the same time interval as between other
    /// key frames.
    /// </summary>
    public float LoopPeriod;

    private const float TIME_TOLERANCE = 1e-4f;

    //A seam pairing at or above this angle is an abrupt cut between two different poses rather
    //than a sloppy authored close.
    private const float SEAM_POP_DEGREES = 5f;

    /// <summary>
    /// Re-derives Length and LoopPeriod from the current key times and key values.
    /// </summary>
    public void ComputeTiming()
    {
        // Length is the latest key time over all channels, or 0 when there are no keys.
        Length = 0;
        foreach (var timeline in TranslationAnims)
            Length = float.Max(Length, ChannelEnd(timeline.KeyTimes));
        foreach (var timeline in RotationAnims)
            Length = float.Max(Length, ChannelEnd(timeline.KeyTimes));
        foreach (var timeline in ScaleAnims)
            Length = float.Max(Length, ChannelEnd(timeline.KeyTimes));

        //looped anim = last pose === first pose. Just use key x[i+1]-x[i] (depending, where sampling starts)
        //otherwise add one more interval just for the loop (if we know it).
        LoopPeriod = IsLoopClosed() ? Length : Length + ResolveKeyInterval();
    }

    //Final key time of a channel is its end; an empty channel does not stretch the clip
    private static float ChannelEnd(NativeList<float> keyTimes)
    {
        var n = (int)keyTimes.Count;
        return n > 0 ? keyTimes[^1] : 0f;
    }

    /// <summary>
    /// Detects whether the clip wraps around cleanly at Length --- i.e. the first and last
    /// rotation key of every bone agree, so looping period equals Length (closed loop).
    /// </summary>
    private bool IsLoopClosed()
    {
        foreach (var timeline in RotationAnims)
        {
            var n = (int)timeline.KeyValues.Count;
            // A single key has no seam to check.
            if (n < 2) continue;

            //Different poses at the seam = abrupt cut = not a loop
            if (SeamDegrees(timeline.KeyValues[^1], timeline.KeyValues[0]) > SEAM_POP_DEGREES)
                return false;
        }

        return true;
    }

    //Angular distance between two unit quaternions, degrees clamps at 0 to 180
    private static float SeamDegrees(floatQuat a, floatQuat b)
    {
        // The absolute value makes q and -q count as equal. The Min guards Acos against a dot
        // product that rounding pushes above 1. For example, dot 0.999 gives ≈ 5.13°, just above
        // the 5° limit.
        var d = float.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W);
        return float.RadiansToDegrees(2f * float.Acos(float.Min(1f, d)));
    }

    /// <summary>
    /// Interval of the last key pair in the channel which touches the clip end. Used to stretch
    /// open loops.
    /// </summary>
    private float ResolveKeyInterval()
    {
        // The qualifying channel with the most keys wins, and ties keep the first one seen. If
        // none qualifies, 0 is returned and LoopPeriod equals Length.
        var bestKeyCount = 0;
        float interval = 0;

        foreach (var timeline in TranslationAnims)
            ConsiderKeyInterval(timeline.KeyTimes, Length, ref bestKeyCount, ref interval);

        foreach (var timeline in RotationAnims)
            ConsiderKeyInterval(timeline.KeyTimes, Length, ref bestKeyCount, ref interval);

        foreach (var timeline in ScaleAnims)
            ConsiderKeyInterval(timeline.KeyTimes, Length, ref bestKeyCount, ref interval);

        return interval;
    }

    //Only key pairs ending at the clip end count. A channel which stops short ends with a
    //static hold, so its trailing interval is not a real loop step.
    private static void ConsiderKeyInterval(
        NativeList<float> keyTimes,
        float length,
        ref int bestKeyCount,
        ref float interval)
    {
        var keyCount = (int)keyTimes.Count;
        if (keyCount <= bestKeyCount || keyCount < 2) return;
        // For example, with Length 2.0, a channel ending at 1.9999 still counts.
        if (keyTimes[^1] < length - TIME_TOLERANCE) return;

        bestKeyCount = keyCount;
        interval = keyTimes[^1] - keyTimes[^2];
    }

    /// <summary>
    /// Stepped sampling with no interpolation. Times before the first key hold key 0, and times
    /// after the last key hold the last key. Each TargetIndex must be within output.
    /// </summary>
    public void SampleStepped(float time, Span<TransformTRS> output)
    {
        foreach (var timeline in TranslationAnims)
        {
            var key = AnimExtensions.SearchKeyAtTime(timeline.KeyTimes.AsSpan(), time);
            output[timeline.TargetIndex].Translation = timeline.KeyValues[key];
        }

        foreach (var timeline in RotationAnims)
        {
            var key = AnimExtensions.SearchKeyAtTime(timeline.KeyTimes.AsSpan(), time);
            output[timeline.TargetIndex].Rotation = timeline.KeyValues[key];
        }

        foreach (var timeline in ScaleAnims)
        {
            var key = AnimExtensions.SearchKeyAtTime(timeline.KeyTimes.AsSpan(), time);
            output[timeline.TargetIndex].Scale = timeline.KeyValues[key];
        }
    }

    public void Sample(float time, Span<TransformTRS> output)
    {
        foreach (var timeline in TranslationAnims)
        {
            var factor = timeline.KeyTimes.AsSpan().ResolveCyclicKeys(time, LoopPeriod, out var key, out var nextKey);

            output[timeline.TargetIndex].Translation = float3.Lerp(timeline.KeyValues[key],
                timeline.KeyValues[nextKey], factor);
        }

        foreach (var timeline in RotationAnims)
        {
            var factor = timeline.KeyTimes.AsSpan().ResolveCyclicKeys(time, LoopPeriod, out var key, out var nextKey);

            output[timeline.TargetIndex].Rotation = floatQuat.Lerp(timeline.KeyValues[key], timeline.KeyValues[nextKey], factor);
        }

        foreach (var timeline in ScaleAnims)
        {
            var factor = timeline.KeyTimes.AsSpan().ResolveCyclicKeys(time, LoopPeriod, out var key, out var nextKey);

            output[timeline.TargetIndex].Scale =
                float3.Lerp(timeline.KeyValues[key], timeline.KeyValues[nextKey], factor);
        }
    }

    public void SampleRotations(float time, Span<TransformTRS> output)
    {
        foreach (var timeline in RotationAnims)
        {
            var factor = timeline.KeyTimes.AsSpan().ResolveCyclicKeys(time, LoopPeriod, out var key, out var nextKey);

            output[timeline.TargetIndex].Rotation = floatQuat.Lerp(timeline.KeyValues[key], timeline.KeyValues[nextKey], factor);
        }
    }

    public void Dispose()
    {
        foreach (var timeline in TranslationAnims) timeline.Dispose();

        foreach (var timeline in RotationAnims) timeline.Dispose();

        foreach (var timeline in ScaleAnims) timeline.Dispose();
    }
}

public static class AnimExtensions
{
    /// <summary>
    /// Finds the <paramref name="key"/> and <paramref name="nextKey"/> for cyclic sampling such that last key links to
    /// first key with the same time interval as between other key frames.
    /// </summary>
    public static float ResolveCyclicKeys(
        this Span<float> keyTimes, float time, float period, out int key, out int nextKey)
    {
        int keyCount = keyTimes.Length;

        // At least one key is required.
        var start = keyTimes[0];
        var end = keyTimes[keyCount - 1];

        // Time is inside the key range, so this is ordinary interpolation between neighbours.
        if (keyCount > 1 && time >= start && time < end)
        {
            key = keyTimes.SearchKeyAtTime(time);
            nextKey = key + 1;

            var interval = keyTimes[nextKey] - keyTimes[key];
            // Duplicate key times give factor 0 instead of a division by zero.
            return interval > 0 ? (time - keyTimes[key]) / interval : 0;
        }

        //we go between the last and first key
        key = keyCount - 1;
        // Outside the key range, the wrap segment runs from the last key back to the first.
        nextKey = 0;

        // With keys from 0 to 1.9 and period 2, the wrap segment lasts 0.1, and time 1.95 gives
        // factor 0.5. A closed loop starting at 0 has duration 0 and holds the last key. Time
        // beyond the period is clamped to 1, not wrapped.
        var duration = period - end + start;
        if (duration <= 0) return 0;

        var rest = time >= end ? time - end : period - end + time;
        return float.Clamp(rest / duration, 0, 1);
    }

    /// <summary>
    /// Finds such <paramref name="key"/> that <paramref name="time"/> at <paramref name="key"/> is not bigger than
    /// requested <paramref name="time"/>. But <paramref name="key"/> + 1 has time that is bigger than requested
    /// <paramref name="time"/>.
    /// </summary>
    public static int SearchKeyAtTime(this Span<float> keyTimes, float time)
    {
        int keyCount = keyTimes.Length;

        // Starting at 1 means the result is never below 0. Times before the first key map to key
        // 0, and times at or after the last key map to the last key.
        int left = 1;
        int right = keyCount - 1;
        int key = keyCount - 1;

        while (left <= right)
        {
            int mid = (left + right) >> 1;
            if (keyTimes[mid] > time)
            {
                key = mid - 1;
                right = mid - 1;
            }
            else
            {
                left = mid + 1;
            }
        }

        return key;
    }
}
