/*
 * Drives an odometer-style gauge readout: a target integer is split into per-digit targets, and
 * each frame every digit rolls toward its target around a 0-9 dial, while a fractional state per
 * digit gives the in-between position to draw. SetTarget and its variants choose what to show.
 * Animate advances the digits and rebuilds Current. GetCurrent, GetTarget and GetState expose each
 * digit for rendering. PackValue and PackTime fold a large number or a duration into a mantissa
 * followed by one magnitude digit, so it fits in a fixed digit count. All per-digit arrays use
 * index 0 for the most significant digit.
 */
using System;

namespace DORDEREN;

public class DigitRoller : GaugeData
{
    /// <summary>
    /// Each digit gets a fixed random offset within plus or minus this amount, added in GetState so
    /// the rows do not sit perfectly aligned.
    /// </summary>
    private const float OFFSET_MAGNITUDE = 0.02f;

    private readonly bool                  _unitDigit;
    private          bool                  _isNegative = false;
    private const    float                 SPEED       = 5.0f;
    private readonly int                   _maxValue;
    public readonly  int                   Digits;
    private          int[]                 _currentDigits;
    /// <summary>
    /// Signed fractional roll position of each digit; when its magnitude reaches 1, Animate turns
    /// it into whole digit steps.
    /// </summary>
    private          float[]               _currentStates;
    private          float[]               _offsets;
    private          int[]                 _targetDigits;
    public           bool                  IsDisabled;
    /// <summary>
    /// PackValue divides by 1000 at most this many times, so the magnitude digit it writes is 0 to
    /// 3.
    /// </summary>
    private const    int                   MAX_MAGNITUDE      = 3; // 10^9
    /// <summary>
    /// Limit on PackTime's unit index, where seconds, minutes, hours, days, months and years are
    /// indices 0 to 5.
    /// </summary>
    private const    int                   MAX_TIME_MAGNITUDE = 6;
    public           int                   Current { get; private set; }
    public           int                   Target { get; private set; }

    public DigitRoller(int digits, bool unitDigit = false)
    {
        Digits         = digits;
        _currentStates = new float[digits];
        _offsets       = new float[digits];
        _currentDigits = new int[digits];
        _targetDigits  = new int[digits];
        _maxValue      = (int)Math.Pow(10, digits) - 1;
        _unitDigit     = unitDigit;
        for (var i = 0; i < digits; i++)
            _offsets[i] = (float)(Random.Shared.NextDouble() * OFFSET_MAGNITUDE * 2 - OFFSET_MAGNITUDE);
        GaugeData.Register(this);
    }

    public int GetTarget(int digit) => _targetDigits[digit];

    public int GetCurrent(int digit) => _currentDigits[digit];

    /// <summary>
    /// Position used for drawing: the fractional roll state plus this digit's fixed offset.
    /// </summary>
    public float GetState(int digit) => _currentStates[digit] + _offsets[digit];

    /// <summary>
    /// Picks +1 or -1 for the shorter way round a 0-9 dial. For example, 8 to 1 is 3 steps forward
    /// and 7 back, so the result is +1. Returns 0 when both ways are equal, which holds when cur
    /// equals tgt or when they are 5 apart.
    /// </summary>
    private static int ShortestDir10(int cur, int tgt)
    {
        var dp = (tgt - cur + 10) % 10; // forward distance 0..9
        var dm = (cur - tgt + 10) % 10; // reverse distance 0..9
        if (dp == dm) return 0;         // tie (only when cur == tgt)
        return dp < dm ? +1 : -1;
    }

    /// <summary>
    /// Steps current toward target by at most maxDelta and lands exactly on target once within
    /// reach, so it never overshoots.
    /// </summary>
    private static float MoveTowards(float current, float target, float maxDelta)
    {
        var diff = target - current;
        if (Math.Abs(diff) <= maxDelta) return target;
        return current + Math.Sign(diff) * maxDelta;
    }

    /// <summary>
    /// Advances every digit by dt seconds. The state moves by dt * SPEED for each remaining step,
    /// so a digit far from its target rolls faster than one close to it. When the state's magnitude
    /// reaches 1, the digit takes whole steps but never passes its target.
    /// </summary>
    public override void Animate(double dt)
    {
        // +1 when the shown magnitude must grow, -1 when it must shrink, 0 when equal; it breaks
        // 5-apart ties on non-unit digits so they roll the same way.
        var averageDirection = Math.Sign(Math.Abs(Target) - Math.Abs(Current));
        var speedThisFrame   = (float)(dt * SPEED);

        for (int i = Digits - 1; i >= 0; --i)
        {
            var digitI        = Math.Abs(_currentDigits[i]);
            var targetDigitI  = Math.Abs(_targetDigits[i]);
            var currentStateI = _currentStates[i];

            // A frame of a second or more lands on the target at once and clears the state.
            if (dt >= 1.0) // snap straight to the target
            {
                digitI        = targetDigitI;
                currentStateI = 0;
            }
            else if (digitI != targetDigitI)
            {
                var isUnitDigit = i == Digits - 1;

                // 1) Decide travel direction
                var wrapDirection = ShortestDir10(digitI, targetDigitI);
                // With the unit-digit option set, the last digit breaks a 5-apart tie by moving
                // forward.
                if (_unitDigit && isUnitDigit)
                {
                    // Always advance the unit digit by at least 1 while moving
                    if (wrapDirection == 0) wrapDirection = 1;
                }
                else
                {
                    // For all original non-unit digits, if tie, use overall average direction
                    if (wrapDirection == 0) wrapDirection = (averageDirection != 0) ? averageDirection : 1;
                    // Otherwise wrapDirection already set by ShortestDir10
                }

                // 2) Number of "wrap" steps available if we keep going in wrapDirection
                var stepsForward = (targetDigitI - digitI + 10) % 10;
                var stepsReverse = (digitI - targetDigitI + 10) % 10;
                // Counts steps along the chosen way; for 2 to 7 with direction +1 that is (7 - 2 +
                // 10) % 10 = 5.
                var wrapSteps    = (wrapDirection > 0) ? stepsForward : stepsReverse; // in 1..9

                // 3) Advance the state animator
                var deltaThisFrame = speedThisFrame * wrapDirection;
                // Together with the following line, the state gains speedThisFrame * wrapDirection
                // * wrapSteps. At 60 frames per second SPEED 5 gives about 0.083 per step, so a
                // digit 6 steps away gains about 0.5 per frame.
                currentStateI += deltaThisFrame;

                // Total steps allowed this frame while continuing in the same direction
                if (wrapSteps > 1) currentStateI += deltaThisFrame * (wrapSteps - 1);

                // 4) Convert whole steps on current tick (only if direction still matches the shortest to target)
                if (Math.Abs(currentStateI) >= 1f)
                {
                    var wholeSteps = (int)Math.Floor(Math.Abs(currentStateI));

                    // Recheck distances after potential state mutation above
                    stepsForward = (targetDigitI - digitI + 10) % 10;
                    stepsReverse = (digitI - targetDigitI + 10) % 10;
                    wrapSteps    = (wrapDirection > 0) ? stepsForward : stepsReverse;

                    // Don't create overshoot:
                    var apply = Math.Min(wholeSteps, wrapSteps);
                    if (apply > 0)
                    {
                        // Adding 100 keeps the sum non-negative before the modulo when stepping
                        // backward: 1 - 3 + 100 = 98, giving 8.
                        digitI = (digitI + wrapDirection * apply + 100) % 10; // wrap-safe
                        // Removes the steps just taken from the state and keeps the signed
                        // remainder.
                        currentStateI -= wrapDirection * apply;
                    }

                    // If we reached the target, reset the animator
                    var reached = (digitI == targetDigitI);
                    if (reached)
                    {
                        // Arrival clears the state so the digit rests square.
                        currentStateI = 0f;
                    }
                    // If extra budget remains (wholeSteps > apply), keep the fractional remainder for smooth micro-motion
                    else if (wholeSteps > apply)
                    {
                        // Keep only the fractional part in the animator; the next loop will step when it crosses 1.
                        var absV   = Math.Abs(currentStateI);
                        var frac   = absV - (float)Math.Floor(absV);
                        var keepV  = wrapDirection * frac;
                        if (keepV > 0.999f) keepV = 0.999f;
                        if (keepV < -0.999f) keepV = -0.999f;
                        currentStateI = keepV;
                    }
                }
            }
            else
            {
                // When already aligned, gently settle state toward 0
                currentStateI = MoveTowards(currentStateI, 0f, speedThisFrame);
            }

            _currentDigits[i] = digitI;
            _currentStates[i] = currentStateI;
        }

        // Rebuilds Current from the digits, most significant first. Current has no sign; the sign
        // of the target is reported by IsNegative.
        var result = 0;
        for (var i = 0; i < Digits; ++i)
            result = result * 10 + _currentDigits[i];

        Current = result;
    }

    public bool IsNegative() => _isNegative;

    /// <summary>
    /// Packs a value as mantissa * 10 + magnitude, where each magnitude step is a division by 1000.
    /// For example, 2,500,000 with length 4 is above 1,000,000, so it becomes 2500 with magnitude 1
    /// and returns 25001. Absolute values below 1 return 0. Values not above minCompressAt are
    /// never divided. The mantissa is clamped to [minimum, 10^length - 1].
    /// </summary>
    public static int PackValue(double value, int length, int minCompressAt = 1000000, int minimum = 0)
    {
        if (Math.Abs(value) < 1.0) return 0;

        var maxVal = (int)Math.Pow(10, length) - 1;
        var mag    = 0;
        while (value > minCompressAt && mag < MAX_MAGNITUDE)
        {
            value /= 1000;
            mag++;
        }

        var mantissa = (int)Math.Round(value);
        mantissa = Math.Clamp(mantissa, minimum, maxVal);

        return (mantissa * 10) + mag;
    }

    /// <summary>
    /// One unit step for PackTime: Base is how many of this unit make the next one, and Threshold
    /// is the amount in this unit at which the value moves up.
    /// </summary>
    private readonly struct TimeFormat(string name, int baseValue, int thresholdValue)
    {
        public readonly string Name      = name;
        public readonly int    Base      = baseValue;
        public readonly int    Threshold = thresholdValue;

        public TimeFormat(string name, int value) : this(name, value, value) { }
    }

    private static readonly TimeFormat[] TimeBases =
    [
        new TimeFormat("minute", 60, 240),
        new TimeFormat("hour", 60, 120),
        new TimeFormat("day", 24, 48),
        new TimeFormat("month", 30, 72),
        new TimeFormat("year", 12, 24),
    ];

    /// <summary>
    /// Packs a duration as mantissa * 10 + unit index + 1, so the last digit runs from 1 for
    /// seconds to 6 for years, and NaN returns 0. For example, 300 seconds reaches the 240
    /// threshold and becomes 5 minutes at index 1. That stays below the 120 threshold for hours, so
    /// the result is 5 * 10 + 2 = 52.
    /// </summary>
    public static int PackTime(double seconds, int length, int minimum = 0)
    {
        if (double.IsNaN(seconds)) return 0;

        var     maxVal     = (int)Math.Pow(10, length) - 1;
        var     magnitude  = 0;
        double  timeInUnit = seconds;
        while (magnitude < MAX_TIME_MAGNITUDE)
        {
            if (magnitude < TimeBases.Length && timeInUnit >= TimeBases[magnitude].Threshold)
            {
                timeInUnit /= TimeBases[magnitude].Base;
                magnitude++;
            }
            else
                break;
        }
        
        // The tiny bias lets a quotient a hair under a whole number floor to that number.
        var mantissa = (int)Math.Floor(timeInUnit + 0.000001);
        
        // If the biased floor reaches the current unit's threshold, the value becomes 1 of the
        // next unit; index 5, years, has no further unit and skips this.
        if (magnitude < MAX_TIME_MAGNITUDE - 1)
        {
            var minToDisplayForOverflow = TimeBases[magnitude].Threshold;
            if (mantissa >= minToDisplayForOverflow)
            {
                mantissa = 1;
                magnitude++;
            }
        }
        
        mantissa = Math.Clamp(mantissa, minimum, maxVal);

        return mantissa * 10 + (magnitude + 1);
    }

    public void SetTarget(int value)
    {
        // The sign is taken before clamping; the digits below store magnitudes only.
        _isNegative = value < 0;
        value       = Math.Clamp(value, -_maxValue, _maxValue);
        Target      = value;
        var remainingValue = Target;
        for (var i = Digits - 1; i >= 0; --i)
        {
            // Abs is needed because the C# remainder keeps the dividend's sign; with three digits,
            // -42 yields digits 0, 4, 2.
            _targetDigits[i] =  Math.Abs(remainingValue % 10);
            remainingValue   /= 10;
        }
    }

    public void SetTargetNotNegative(int value)
    {
        // A negative input marks the gauge disabled but still becomes the target.
        IsDisabled = value < 0;
        SetTarget(value);
    }

    public void SetTargetNotZero(int value)
    {
        IsDisabled = value == 0;
        SetTarget(value);
    }

    public void SetTimeTarget(double seconds)
    {
        // NaN or negative durations disable the gauge and target PackTime(0), which is 1: a zero
        // mantissa with the seconds unit digit.
        if (double.IsNaN(seconds) || seconds < 0)
        {
            IsDisabled = true; 
            SetTarget(PackTime(0, Digits - 1, 0));
        }
        else
        {
            IsDisabled = false;
            // Digits - 1 is the mantissa length, which leaves the last digit for the unit.
            SetTarget(PackTime(seconds, Digits - 1, 0)); 
        }
    }

    public void PackTarget(double value, int decimals, UnitMask fullMask)
    {
        // NaN and infinities become 0 before reaching UnitPacking.Pack.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            SetTarget(0);
            return;
        }

        var packed = UnitPacking.Pack(value, decimals, fullMask, Digits, 0);
        SetTarget(packed);
    }
}
