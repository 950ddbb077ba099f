using System.Numerics;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static class MathEx
{
    /// <summary>
    /// Float near-zero tolerance (single precision ~1e-7 for practical engineering accuracy).
    /// </summary>
    public const float FloatEqTolerance = 1.0e-6f; // Single-precision tolerance; ~7 decimal digits (sig. figs).

    /// <summary>
    /// Newton's G in m³/(kg·s²), the value IParentBody.Mu uses.
    /// </summary>
    public const double GRAVITATIONAL_CONSTANT = 6.6743e-11;

    /// <summary>
    /// Below this a length counts as zero when a direction is built from it.
    /// </summary>
    public const double NEARLY_ZERO_EPSILON = DoubleEqTolerance;

    /// <summary>
    /// Double near-zero tolerance.
    /// </summary>
    public const double DoubleEqTolerance = 1.0e-10; // double-precision tolerance; ~15 decimal  (sig figs) digits

    /// <summary>
    /// Machine epsilon for float: 1.1920929e-07.
    /// The largest relative error you can accumulate in single operations.
    /// </summary>
    public const float FloatEpsilon = 1.19209290E-07f; // 2^-23

    /// <summary>
    /// Machine epsilon for double: 2.220446049250313e-16.
    /// The largest relative error you can accumulate.
    /// </summary>
    public const double DoubleEpsilon = 2.2204460492503131E-16; // 2^-52

    /// <summary>
    /// 1.5707963267948966 rad: angle produced by <c>Math.Asin(1.0)</c> or <c>Math.Acos(0.0)</c>.
    /// This constant is exact to 17 significant digits.
    /// </summary>
    public const double HalfPi = Math.PI / 2.0; // 1.5707963267948966

    /// <summary>
    /// 1.5707963705062866 rad: <c>Math.Asin((float)1.0)</c> or <c>Math.Acos((float)0.0)</c>.
    /// Note that this is slightly larger than the exact (correctly rounded) value of π/2, which is 1.5707963267948966192.
    /// </summary>
    public const float HalfPiF = (float)(Math.PI / 2.0); // 1.5707964f

    /// <summary>
    /// 6.2831853071795862 rad: The full circle angle also known as τ (e.g., 360 degrees as <c>(2π)rad</c> = <c>360°</c>).
    /// </summary>
    public const double TwoPi = Math.PI * 2.0;   // 6.2831853071795862

    /// <summary>
    /// 6.2831854820251465 rad: 360 degrees as <c>(2π)rad</c> = <c>360°</c>.
    /// Note that this is slightly larger than the exact (correctly rounded) value of 2π, which is 6.2831853071795862319.
    /// </summary>
    public const float TwoPiF = (float)(Math.PI * 2.0); // 6.2831855f

    /// <summary>
    /// Linear interpolation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Linear interpolation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Smooth S-curve interpolation on [0,1] with zero velocity and zero acceleration at the endpoints.
    /// <code>y = 6t^5 - 15t^4 + 10t^3</code>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Smootherstep(double t)
    {
        // Inputs outside [0, 1] return 0 or 1. Example: t = 0.5 gives 0.125·(0.5·(3 − 15) + 10) =
        // 0.5.
        t = Math.Clamp(t, 0.0, 1.0);
        return t * t * t * (t * (6.0 * t - 15.0) + 10.0);
    }

    /// <summary>
    /// Derivative of <c>Smootherstep = 30t^4 - 60t^3 + 30t^2</c>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SmootherstepDerivative(double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        var a = t * t;
        var b = a * t;
        // Expanded product rule of t³·(6t² − 15t + 10). Example: t = 0.5 gives 3 − 1.125 = 1.875;
        // the clamp makes it 0 outside [0, 1].
        return 3.0 * a * (t * (6.0 * t - 15.0) + 10.0) + b * (12.0 * t - 15.0);
    }

    /// <summary>
    /// Indefinite integral of <c>Smootherstep = t^6 - 3t^5 + 2.5t^4 + C</c>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SmootherstepIntegral(double t)
    {
        // Integration constant is 0. Because of the clamp, values above 1 stay at the t = 1 value
        // of 0.5 rather than growing by 1 per unit.
        t = Math.Clamp(t, 0.0, 1.0);
        var t2 = t * t;
        var t4 = t2 * t2;
        var t5 = t4 * t;
        var t6 = t5 * t;
        return 0.5 * (2.0 * t6 - 6.0 * t5 + 5.0 * t4);
    }

    /// <summary>
    /// Exponential moving average filter, sometimes referred to as a First-Order Low-Pass Filter.
    /// </summary>
    /// <param name="timeConstant">Time constant, e.g. seconds to get 63% of the difference between target and previous value.</param>
    /// <param name="dt">Timestep, e.g. seconds since last sample.</param>
    /// <param name="state">Current filter value.</param>
    /// <param name="input">Target value.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ExponentialMovingAverage(double timeConstant, double dt, double state, double input)
    {
        // a = exp(−dt/timeConstant). With dt = timeConstant, a ≈ 0.368, so the state moves 63.2 %
        // of the way to input. A zero timeConstant with dt > 0 returns input.
        var a = Math.Exp(-dt / timeConstant);
        var u = 1.0 - a;
        return a * state + u * input;
    }

    /// <summary>
    /// Exponential moving average filter, sometimes referred to as a First-Order Low-Pass Filter.
    /// </summary>
    /// <param name="timeConstant">Time constant, e.g. seconds to get 63% of the difference between target and previous value.</param>
    /// <param name="dt">Timestep, e.g. seconds since last sample.</param>
    /// <param name="state">Current filter value.</param>
    /// <param name="input">Target value.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ExponentialMovingAverage(float timeConstant, float dt, float state, float input)
    {
        var a = MathF.Exp(-dt / timeConstant);
        var u = 1.0f - a;
        return a * state + u * input;
    }

    /// <summary>
    /// Exponential moving average filter, sometimes referred to as a First-Order Low-Pass Filter, vector version.
    /// </summary>
    /// <param name="timeConstant">Time constant, e.g. seconds to get 63% of the difference between target and previous value.</param>
    /// <param name="dt">Timestep, e.g. seconds since last sample.</param>
    /// <param name="state">Current filter value.</param>
    /// <param name="input">Target value.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 ExponentialMovingAverage(double timeConstant, double dt, double3 state, double3 input)
    {
        // Here a is the fraction moved toward input, the complement of a in the scalar versions.
        var a = 1.0 - Math.Exp(-dt / timeConstant);
        return Ellatix.Numerics.double3.Lerp(state, input, a);
    }

    /// <summary>
    /// Critically damped spring interpolation.
    /// </summary>
    /// <param name="current">Current value.</param>
    /// <param name="target">Target value.</param>
    /// <param name="velocity">Current velocity.</param>
    /// <param name="smoothTime">Time to reach the target.</param>
    /// <param name="dt">Time step.</param>
    /// <returns>The interpolated value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SpringInterp(double current, double target, ref double velocity, double smoothTime, double dt)
    {
        // The floor keeps omega = 2/smoothTime finite for a zero or negative smoothTime.
        smoothTime = Math.Max(smoothTime, 0.0001);

        // Example: smoothTime = 1 and dt = 0.5 give omega = 2, x = 1 and f = 1/2.715 ≈ 0.368, so
        // the offset and velocity decay by about that factor in one step.
        var omega = 2.0 / smoothTime;
        var x = omega * dt;
        var f = 1.0 / (1.0 + x + 0.48 * x * x + 0.235 * x * x * x);

        var diff = current - target;
        // temp must use the incoming velocity, so velocity is overwritten only afterwards. With dt
        // = 0, f = 1 and temp = 0, which returns current and leaves velocity unchanged.
        var temp = (velocity + omega * diff) * dt;
        velocity = (velocity - omega * temp) * f;
        return target + (diff + temp) * f;
    }

    /// <summary>
    /// Spring interpolation that involves extra velocity when we switch the target value. This is useful when we have a moving target and
    /// the value we want to track is driving the velocity of the target. This is a common case when we are driving for example the FOV of
    /// the camera and want it to zoom in an out. If we don't pass a previous target and allow for overshoot in the spring interpolation
    /// we will drift towards the target which will cause strange movements when we reverse direction in the FOV. So we need to pass in
    /// by reference the previous target value and the control how much you want the target to affect the velocity.
    /// </summary>
    /// <param name="current">Current value.</param>
    /// <param name="target">Target value.</param>
    /// <param name="prevTarget">Previous target value.</param>
    /// <param name="velocity">Current velocity.</param>
    /// <param name="smoothTime">Time to reach the target.</param>
    /// <param name="responsiveness">Responsiveness of the target to the moving spring.</param>
    /// <param name="dt">Time step.</param>
    /// <returns>The interpolated value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SpringInterpDriven(
        double current, double target, ref double prevTarget, ref double velocity, double smoothTime, double responsiveness,
        double dt)
    {
        var smooth = Math.Max(smoothTime, 0.0001);
        // Each change of target adds a velocity kick proportional to the change per smoothTime.
        // prevTarget is updated straight away, so a target held steady adds nothing on later
        // calls.
        velocity += (target - prevTarget) / smooth * responsiveness;
        prevTarget = target;
        return SpringInterp(current, target, ref velocity, smooth, dt);
    }

    /// <summary>
    /// Critically damped spring interpolation.
    /// </summary>
    /// <param name="current">Current value.</param>
    /// <param name="target">Target value.</param>
    /// <param name="velocity">Current velocity (updated in place).</param>
    /// <param name="smoothTime">Time to reach the target.</param>
    /// <param name="dt">Time step.</param>
    /// <returns>The interpolated value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double3 SpringInterp(double3 current, double3 target, ref double3 velocity, double smoothTime, double dt)
    {
        var vx = velocity.X;
        var vy = velocity.Y;
        var vz = velocity.Z;

        // Each axis is damped independently with the same smoothTime; velocity is written back
        // only after all three have been stepped.
        var r = new double3(
            SpringInterp(current.X, target.X, ref vx, smoothTime, dt),
            SpringInterp(current.Y, target.Y, ref vy, smoothTime, dt),
            SpringInterp(current.Z, target.Z, ref vz, smoothTime, dt));

        velocity = new double3(vx, vy, vz);
        return r;
    }

    /// <summary>
    /// For input x, yields an output y which (1) has the same sign as x, (2) has magnitude of roughly x when x
    /// is small, (3) y -> 1.0 (just approaches asymptotically) as x grows positively, and (4) y -> -1.0 (approaches
    /// asymptotically) as x grows negatively.
    /// 
    /// Also parameterized by scaling parameter such that the output y at xForHalfY (i.e. f(xForHalfY)) yields 0.5.
    /// </summary>
    /// <param name="x">Input.</param>
    /// <param name="xForHalfY">Scaling parameter such that the output y = 0.5 when the input x = xForHalfY.</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float UnboundedMagnitudeScale(float x, float xForHalfY)
    {
        const float k = 1f / 1.7320508075f; // 1 / w, w = sqrt(3)
        // Scaled so that y = 0.5 at x = xForHalfY: x2 = 1/√3 there, and (1/√3)/√(1/3 + 1) = 0.5.
        // xForHalfY must be nonzero.
        var x2 = x * k / xForHalfY;
        return x2 / MathF.Sqrt(x2 * x2 + 1f);
    }

    /// <summary>
    /// Round to nearest int.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int RoundToInt(float f) => (int)MathF.Round(f);

    /// <summary>
    /// Rounds v up to the next value of 2^n or leaves it unchanged if it is already.
    /// </summary>
    /// <param name="v">An unsigned int32.</param>
    /// <returns>Rounds v up to the next value of 2^n or leaves it unchanged if it is already</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint RoundUpToPowerOfTwo(uint v)
    {
        // Zero is handled separately because v-- would wrap to uint.MaxValue and the final v++
        // would give 0.
        if (v == 0)
            return 1;
        // The decrement leaves exact powers of two unchanged; the shifts copy the top set bit into
        // every lower bit. Example: 5 → 4 → 7 → 8. Inputs above 2^31 wrap to 0.
        v--;
        v |= v >> 1;
        v |= v >> 2;
        v |= v >> 4;
        v |= v >> 8;
        v |= v >> 16;
        v++;
        return v;
    }

    /// <summary>
    /// Convert degrees to radians.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Radians(double inDegrees)
    {
        return inDegrees * (Math.PI / 180.0);
    }

    /// <summary>
    /// Convert radians to degrees.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Degrees(double inRadians)
    {
        return inRadians * (180.0 / Math.PI);
    }

    /// <summary>
    /// Converts a <paramref name="inRadians"/> angle to a range of [0.0, 2π].
    /// More specifically, the returned value is in range of <c>[0.0, τ]</c> or <c>[0.0°, 360.0°]</c>.
    /// This uses <see cref="ToCompassAngle(double)"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ClampRadiansTau(double inRadians) => ToCompassAngle(inRadians);

    /// <summary>
    /// Converts a <paramref name="inRadians"/> angle to a range of [0.0, 2π].
    /// More specifically, the returned value is in range of <c>[0.0, τ]</c> or <c>[0.0°, 360.0°]</c>.
    /// This uses <see cref="ToCompassAngle(double)"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Radians ClampRadiansTau(Radians inRadians) => new(ToCompassAngle(inRadians.Value()));

    /// <summary>
    /// Converts a <paramref name="inRadians"/> angle to the compass direction angle (in [0.0, 2π)).
    /// More specifically, the returned value is in range of <c>[0.0, τ)</c> or <c>[0.0°, 360.0°)</c>.
    /// 
    /// This is the best method for taking orbital true anomaly (ν) and converting it to a compass heading.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToCompassAngle(this double inRadians)
    {
        const double numPI = Math.PI * 2.0;
        // C# % keeps the sign of the dividend, so a negative angle leaves a negative remainder
        // that needs one more τ. Example: −1 rad becomes τ − 1.
        var f = inRadians % numPI;

        if (f < .0) // Out-of-bounds handling: convert to +ve.
        {
            return f + numPI;
        }
        return f;
    }

    /// <summary>
    /// Converts a <paramref name="inRadians"/> angle to a deviation angle (in [-π, π]).
    /// More specifically, the returned value is in range of <c>[-π, π]</c> or <c>[-180.0°, 180.0°]</c>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToDeviationAngle(double inRadians)
    {
        const double numPI = Math.PI * 2.0;
        // After % the value lies in (−2π, 2π), so a single shift by τ brings it into [−π, π]. ±π
        // are left as they are. Example: 3π/2 becomes −π/2.
        var f = inRadians % numPI;

        if (f is < (-Math.PI) or > Math.PI) // Out-of-bounds handling:
        {
            if (f > Math.PI)
            {
                return f - numPI;
            }
            return f + numPI;
        }
        return f;
    }

    /// <summary>
    /// Converts a true anomaly angle <paramref name="ta"/> to a deviation angle (in [-π, π]).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TrueAnomaly ToDeviationAngle(TrueAnomaly ta) => new(ToDeviationAngle(ta.Value()));

    /// <summary>
    /// Converts a <paramref name="inRadians"/> orbital element to a deviation angle (in [-π, π]).
    /// 
    /// More specifically, the returned value is in range of <c>[-π, π]</c> or <c>[-180.0°, 180.0°]</c>.
    /// 
    /// Components can be the <i>Inclination angle (i)</i>, <i>Argument of Periapsis (ω)</i>,
    /// Longitude of Ascending Node (Ω), or <i>True Anomaly (ν)</i>.
    ///
    /// Note: this relies on <see cref="ToDeviationAngle"/> to convert the angle into a normalised angle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Radians ToOrbitAngle(Radians inRadians) => new(ToDeviationAngle(inRadians.Value()));

    /// <summary>
    /// Converts a <paramref name="inRadians"/> orbital element to a deviation angle (in [-π, π]).
    ///
    /// More specifically, the returned value is in range of <c>[-π, π]</c> or <c>[-180.0°, 180.0°]</c>.
    ///
    /// Components can be the <i>Inclination angle (i)</i>, <i>Argument of Periapsis (ω)</i>,
    /// Longitude of Ascending Node (Ω), or <i>True Anomaly (ν)</i>.
    ///
    /// Note: this relies on <see cref="ToDeviationAngle"/> to convert the angle into a normalised angle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToOrbitAngle(this double inRadians) => ToDeviationAngle(inRadians);

    /// <summary>
    /// Converts a true anomaly angle <paramref name="ta"/> to a deviation angle (in [-π, π]).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TrueAnomaly ToOrbitAngle(TrueAnomaly ta) => ToDeviationAngle(ta);

    /// <summary>
    /// Converts a <paramref name="inRadians"/> orbital inclination to an angle in [0.0, π].
    /// More specifically, the returned value is in range of <c>[0.0, π]</c> or <c>[0.0°, 180.0°]</c>.
    /// 
    /// Note: this relies on <see cref="ToDeviationAngle"/> to convert the angle into a normalised angle.
    /// It just takes the absolute value of this after conversion, considering anything negative pointless.
    /// Thus, it gets around the problem of 'going in reverse' when an orbit has an inclination of more
    /// than 180.0°, which normally leads to a future shortest-arc calculation to move in the wrong direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToOrbitInclinationAngle(double inRadians)
    {
        var angle = ToDeviationAngle(inRadians);

        // Folding to the absolute value maps, for example, 200° → −160° → 160°.
        if (angle < .0)
        {
            angle = -angle;
        }
        return angle;
    }

    /// <summary>
    /// Converts a <paramref name="inRadians"/> orbital argument of periapsis to the compass angle (in [0.0, 2π]).
    /// More specifically, the returned value is in range of <c>[0.0, τ]</c> or <c>[0.0°, 360.0°]</c>.
    /// 
    /// Note: this relies on <see cref="ToCompassAngle"/> to convert the angle into a normalised angle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToArgumentOfPeriapsisAngle(double inRadians) => ToCompassAngle(inRadians);

    /// <summary>
    /// Converts a <paramref name="inRadians"/> orbital longitude of ascending node to the compass angle (in [0.0, 2π]).
    /// More specifically, the returned value is in range of <c>[0.0, τ]</c> or <c>[0.0°, 360.0°]</c>.
    /// 
    /// Note: this relies on <see cref="ToCompassAngle"/> to convert the angle into a normalised angle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToLongitudeOfAscendingNodeAngle(double inRadians) => ToCompassAngle(inRadians);

    /// <summary>
    /// Avoids NaN when the input is barely out of range
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SafeAcos(this double value)
    {
        // Only values just beyond ±1 from rounding, for example a dot product of unit vectors, are
        // changed by the clamp.
        return Math.Acos(double.Clamp(value, -1.0, 1.0));
    }

    /// <summary>
    /// Avoids NaN when the input is barely out of range
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double SafeAsin(this double value)
    {
        return Math.Asin(double.Clamp(value, -1.0, 1.0));
    }

    /// <summary>
    /// Carlson’s symmetric elliptic integral of the first kind.
    /// </summary>
    public static double EllipRf(double x, double y, double z)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfNegative(z);

        // Exactly 2/3 of the arguments may be zero, but not all three
        var n = Convert.ToInt32(x == 0) + Convert.ToInt32(y == 0) + Convert.ToInt32(z == 0);
        // The count covers x, y and z; RF diverges when two of them are zero.
        if (n > 1)
            throw new ArgumentException($"More than one of x, y, z is zero (x={x}, y={y}, z={z})");

        // Special cases if 2/3 of the inputs are the same
        if (x == y)
        {
            if (x == z)
            {
                // RF(x, x, x) = 1/√x.
                return 1.0 / Math.Sqrt(x);
            }

            if (z == 0)
            {
                // RF(x, x, 0) = π/(2√x).
                return Math.PI / (2.0 * Math.Sqrt(x));
            }

            // Two equal arguments reduce to RC.
            return EllipRc(z, x);
        }

        if (x == z)
        {
            if (y == 0)
            {
                return Math.PI / (2.0 * Math.Sqrt(x));
            }

            return EllipRc(y, x);
        }

        if (y == z)
        {
            if (x == 0)
            {
                return Math.PI / (2.0 * Math.Sqrt(y));
            }

            return EllipRc(x, y);
        }

        // Handle one remaining zero
        if (x == 0)
        {
            (x, z) = (z, x);
        }
        else if (y == 0)
        {
            (y, z) = (z, y);
        }

        double xn, yn, zn, xnm1, ynm1, fi, en, anm1, lambda;
        int k;

        // Any single zero was swapped into z above. RF(x, y, 0) = π/(2·AGM(√x, √y)); the loop runs
        // the AGM until the relative gap between the means falls below the tolerance.
        if (z == 0)
        {
            xnm1 = Math.Sqrt(x);
            ynm1 = Math.Sqrt(y);

            // Ensure the algorithm doesn't hang for floats.
            const double maxCastDraw = 2.7;

            var eqTolerance =
                maxCastDraw *
                Math.Sqrt(DoubleEpsilon);

            while (Math.Abs(xnm1 - ynm1) >= (eqTolerance * Math.Abs(xnm1)))
            {
                lambda = Math.Sqrt(xnm1 * ynm1);
                xnm1 = (xnm1 + ynm1) / 2.0;
                ynm1 = lambda;
            }

            return Math.PI / (xnm1 + ynm1);
        }

        xn = x;
        yn = y;
        zn = z;
        // Duplication: each pass replaces every argument by (arg + λ)/4, which leaves RF unchanged
        // and draws the arguments together. en is an error bound that shrinks by 4 per pass; qn =
        // 4^n rescales the deviations of the original arguments.
        anm1 = (x + y + z) / 3.0;
        fi = anm1;
        en = Math.Pow(6.6613381477509392E-16, -1.0 / 8.0) *
            Math.Max(Math.Max(Math.Abs(anm1 - xn), Math.Abs(anm1 - yn)), Math.Abs(anm1 - zn));
        var qn = 1.0;
        k = 200;
        do
        {
            var xnsqrt = Math.Sqrt(xn);
            var ynsqrt = Math.Sqrt(yn);
            var znsqrt = Math.Sqrt(zn);
            lambda = xnsqrt * ynsqrt + xnsqrt * znsqrt + ynsqrt * znsqrt;
            anm1 = (anm1 + lambda) / 4.0;
            xn = (xn + lambda) / 4.0;
            yn = (yn + lambda) / 4.0;
            zn = (zn + lambda) / 4.0;
            en /= 4.0;
            qn *= 4.0;
            // Loop until the bound falls below the current mean; the remaining deviations then
            // feed the series below. After 200 passes the method throws.
            if (en >= Math.Abs(anm1)) continue;
            var xndev = (fi - x) / (anm1 * qn);
            var yndev = (fi - y) / (anm1 * qn);
            var eps2 = -xndev - yndev;
            var eps3 = xndev * yndev - eps2 * eps2;
            var eps4 = xndev * yndev * eps2;
            return (1.0 + eps4 * (1.0 / 14.0 + 3.0 * eps4 / 104.0) + eps3 * (-0.1 + eps3 / 24.0 - 3.0 * eps4 / 44.0 - 5.0 * eps3 * eps3 / 208.0 + eps3 * eps4 / 16.0)) / Math.Sqrt(anm1);
        } while (--k > 0);
        throw new Exception($"Exceeded max iteration count while computing EllipRf({x}, {y}, {z})");
    }

    /// <summary>
    /// Carlson’s degenerate symmetric elliptic integral of the third kind, RD(x, y, z) = RJ(x, y, z, z).
    /// </summary>
    public static double EllipRd(double x, double y, double z)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(z);

        // Exactly 2/3 of the arguments may be zero, but not all three
        var n = Convert.ToInt32(x == 0) + Convert.ToInt32(y == 0) + Convert.ToInt32(z == 0);
        if (n > 1)
            throw new ArgumentException($"More than one of x, y, z is zero (x={x}, y={y}, z={z})");

        // Special cases if 2/3 of the inputs are the same
        if (x == z) (x, y) = (y, x);

        // RD is symmetric only in x and y. The swap above moved an equal pair into the y = z
        // position where possible.
        if (y == z)
        {
            if (x == y)
            {
                return 1.0 / (x * Math.Sqrt(x));
            }

            if (x == 0)
            {
                return 9.42477796076938 / (4.0 * y * Math.Sqrt(y));
            }

            // The closed form through RC is used only when x and y differ by more than 30 %.
            // Closer values go through the series, because the numerator and the y − x denominator
            // would both cancel.
            if (Math.Max(x, y) / Math.Min(x, y) > 1.3)
                return 3.0 * (EllipRc(x, y) - Math.Sqrt(x) / y) / (2.0 * (y - x));
        }

        if (x == y)
        {
            if (Math.Max(x, z) / Math.Min(x, z) > 1.3)
                return 3.0 * (EllipRc(z, x) - 1.0 / Math.Sqrt(z)) / (z - x);
        }

        // Handle one remaining zero
        if (y == 0) (x, y) = (y, x);

        // Any single zero now sits in x. The AGM on √y and √z gives π/(√y + √z) = RF(0, y, z) as
        // rj, and dnm2 accumulates the correction that turns it into RD.
        if (x == 0)
        {
            var sqrtY = Math.Sqrt(y);
            var sqrtZ = Math.Sqrt(z);
            var snm2 = sqrtY;
            var cnm2 = sqrtZ;
            var dnm2 = 0.0;
            var n2m4 = 0.25;

            // Ensure the algorithm doesn't hang for floats.
            const double maxCastDraw = 2.7;

            var eqTolerance =
                maxCastDraw *
                Math.Sqrt(DoubleEpsilon);

            while (Math.Abs(sqrtY - sqrtZ) >= (eqTolerance * Math.Abs(sqrtY)))
            {
                // New AGM correction term and next iteration
                var mu_n = Math.Sqrt(sqrtY * sqrtZ);
                sqrtY = (sqrtY + sqrtZ) / 2.0;
                sqrtZ = mu_n;
                n2m4 *= 2.0;
                var tmp = sqrtY - sqrtZ;
                dnm2 += n2m4 * tmp * tmp;
            }

            var rj = Math.PI / (sqrtY + sqrtZ);
            var rc = (snm2 + 3.0 * cnm2) / (4.0 * z * (snm2 + cnm2));
            rc -= dnm2 / (z * (y - z));
            return rc * rj * 3.0;
        }
        else
        {
            var xn = x;
            var yn = y;
            var zn = z;
            // z has weight 3 because RD(x, y, z) = RJ(x, y, z, z), whose mean is (x + y + z +
            // 2p)/5.
            var anm1 = (x + y + 3.0 * z) / 5.0;
            var fi = anm1;
            var en = Math.Pow(5.5511151231257827E-17, -1.0 / 8.0) *
                Math.Max(Math.Max(anm1 - x, anm1 - y), anm1 - z) * 1.2;
            var qn = 1.0;
            var dk = 0.0;
            var k = 200;

            do
            {
                var sqrtX = Math.Sqrt(xn);
                var sqrtY = Math.Sqrt(yn);
                var sqrtZ = Math.Sqrt(zn);
                var lambda = sqrtX * sqrtY + sqrtX * sqrtZ + sqrtY * sqrtZ;
                // dk collects one term per duplication level and is added as 3·dk when the series
                // converges.
                dk += qn / (sqrtZ * (zn + lambda));
                anm1 = (anm1 + lambda) / 4.0;
                xn = (xn + lambda) / 4.0;
                yn = (yn + lambda) / 4.0;
                zn = (zn + lambda) / 4.0;
                qn /= 4.0;
                en /= 4.0;

                // On convergence a fifth-order series in the scaled deviations is used; after 200
                // passes the method throws.
                if (en < anm1)
                {
                    var e1 = qn * (fi - x) / anm1;
                    var e2 = qn * (fi - y) / anm1;
                    var e3 = -(e1 + e2) / 3.0;
                    var e12 = e1 * e2;
                    var e33 = e3 * e3;
                    var p2 = e12 - 6.0 * e33;
                    var p3 = (3.0 * e12 - 8.0 * e33) * e3;
                    var p4 = 3.0 * (e12 - e33) * e33;
                    var p5 = e12 * e33 * e3;
                    var result = qn * Math.Pow(anm1, -3.0 / 2.0) *
                        (1.0 +
                        (-3.0 / 14.0) * p2 +
                        (1.0 / 6.0) * p3 +
                        (9.0 / 88.0) * p2 * p2 +
                        (-3.0 / 22.0) * p4 +
                        (-9.0 / 52.0) * p2 * p3 +
                        (3.0 / 26.0) * p5 +
                        (-1.0 / 16.0) * p2 * p2 * p2 +
                        (3.0 / 40.0) * p3 * p3 +
                        (3.0 / 20.0) * p2 * p4 +
                        (45.0 / 272.0) * p2 * p2 * p3 -
                        (9.0 / 68.0) * (p3 * p4 + p2 * p5));
                    result += 3.0 * dk;
                    return result;
                }
            } while (--k > 0);
            throw new Exception($"Exceeded max iteration count while computing EllipRd({x}, {y}, {z})");
        }
    }

    /// <summary>
    /// Carlson’s symmetric integral of the third kind.
    /// </summary>
    public static double EllipRj(double x, double y, double z, double p)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfNegative(z);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(p);

        // Exactly 2/3 of the arguments may be zero, but not all three
        var n = Convert.ToInt32(x == 0) + Convert.ToInt32(y == 0) + Convert.ToInt32(z == 0);
        if (n > 1)
            throw new ArgumentException($"More than one of x, y, z is zero (x={x}, y={y}, z={z})");

        // Special cases if 2/3 of the inputs are the same
        if (x == y)
        {
            if (x == z)
            {
                if (x == p)
                {
                    return 1.0 / (x * Math.Sqrt(x));
                }

                return 3.0 * (EllipRc(x, p) - 1.0 / Math.Sqrt(x)) / (x - p);
            }

            (x, z) = (z, x);

            // After the swap y equals z and x holds the odd value, so RJ(x, y, y, y) = RD(x, y,
            // y).
            if (y == p)
            {
                return EllipRd(x, y, y);
            }

            // The difference of two RC values is used only when y and p differ by more than 20 %.
            // Closer values would cancel in RC(x, y) − RC(x, p) over p − y.
            if (Math.Max(y, p) / Math.Min(y, p) > 1.2)
            {
                return 3.0 * (EllipRc(x, y) - EllipRc(x, p)) / (p - y);
            }
        }

        if (y == z)
        {
            if (y == p) // 3 equal inputs
            {
                return EllipRd(x, y, y);
            }

            if (Math.Max(y, p) / Math.Min(y, p) > 1.2)
            {
                return 3.0 * (EllipRc(x, y) - EllipRc(x, p)) / (p - y);
            }
        }

        // RJ(x, y, z, z) is RD by definition.
        if (z == p)
        {
            return EllipRd(x, y, z);
        }

        var xn = x;
        var yn = y;
        var zn = z;
        var pn = p;
        var anm1 = (x + y + z + 2.0 * p) / 5.0;
        var fi = anm1;
        // Each duplication step divides every difference p − x, p − y, p − z by 4, hence delta /=
        // 64 per pass below.
        var delta = (p - x) * (p - y) * (p - z);
        var en = Math.Pow(4.4408920985006262E-17, -1.0 / 8.0) *
                    Math.Max(
                        Math.Max(Math.Abs(anm1 - x), Math.Abs(anm1 - y)),
                        Math.Max(Math.Abs(anm1 - z), Math.Abs(anm1 - p)));
        var qn = 1.0;
        var dk = 0.0;
        var k = 200;

        do
        {
            var sqrtX = Math.Sqrt(xn);
            var sqrtY = Math.Sqrt(yn);
            var sqrtZ = Math.Sqrt(zn);
            var sqrtP = Math.Sqrt(pn);
            var tmp = (sqrtP + sqrtX) * (sqrtP + sqrtY) * (sqrtP + sqrtZ);
            var hl = delta / tmp;
            hl /= tmp;

            // Near hl = −1 the argument 1 + hl of EllipRc1p cancels, and exactly −1 throws. That
            // band therefore uses the equivalent two-argument RC(1, tmp2) form.
            if (hl < -0.5 && hl > -1.5)
            {
                var tmp2 = 2.0 * sqrtP * (pn + sqrtX * (sqrtY + sqrtZ) + sqrtY * sqrtZ) / tmp;
                dk += qn / tmp * EllipRc(1.0, tmp2);
            }
            else
            {
                dk += qn / tmp * EllipRc1p(hl);
            }

            var lambda = sqrtX * (sqrtY + sqrtZ) + sqrtY * sqrtZ;
            anm1 = (anm1 + lambda) / 4.0;
            qn /= 4.0;
            var nv = qn * en;
            if (nv < anm1)
            {
                var e1 = qn * (fi - x) / anm1;
                var e2 = qn * (fi - y) / anm1;
                var e3 = qn * (fi - z) / anm1;
                var e4 = (-e1 - e2 - e3) / 2.0;
                var p2 = e1 * e2 + e1 * e3 + e2 * e3 - 3.0 * e4 * e4;
                var p3 = e1 * e2 * e3 + 2.0 * p2 * e4 + 4.0 * e4 * e4 * e4;
                var p4 = (2.0 * e1 * e2 * e3 + p2 * e4 + 3.0 * e4 * e4 * e4) * e4;
                var p5 = e1 * e2 * e3 * e4 * e4;
                var result = qn / Math.Pow(anm1, 3.0 / 2.0) *
                    (1.0 +
                    (-3.0 / 14.0) * p2 +
                    (1.0 / 6.0) * p3 +
                    (9.0 / 88.0) * p2 * p2 +
                    (-3.0 / 22.0) * p4 +
                    (-9.0 / 52.0) * p2 * p3 +
                    (3.0 / 26.0) * p5 +
                    (-1.0 / 16.0) * p2 * p2 * p2 +
                    (3.0 / 40.0) * p3 * p3 +
                    (3.0 / 20.0) * p2 * p4 +
                    (45.0 / 272.0) * p2 * p2 * p3 -
                    (9.0 / 68.0) * (p3 * p4 + p2 * p5));
                // 6·dk adds the RC terms collected at each level.
                result += 6.0 * dk;
                return result;
            }

            // Arguments advance only after the convergence test, so on return the series uses the
            // current level.
            xn = (xn + lambda) / 4.0;
            yn = (yn + lambda) / 4.0;
            zn = (zn + lambda) / 4.0;
            pn = (pn + lambda) / 4.0;
            delta /= 64.0;
        } while (--k > 0);
        throw new Exception($"Exceeded max iteration count while computing EllipRj({x}, {y}, {z}, {p})");
    }

    /// <summary>
    /// Computes Carlson's degenerate symmetric elliptic integral RC, with order -1/2.
    /// </summary>
    public static double EllipRc(double x, double y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfZero(y);

        double sfac;
        // A negative y gives the Cauchy principal value through RC(x, y) = √(x/(x − y))·RC(x − y,
        // −y).
        if (y < 0)
        {
            sfac = Math.Sqrt(x / (x - y));
            x -= y;
            y = -y;
        }
        else
        {
            sfac = 1.0;
        }

        double fval;
        if (x == 0.0)
        {
            // RC(0, y) = π/(2√y).
            fval = HalfPi / Math.Sqrt(y);
        }
        else if (x == y)
        {
            fval = 1.0 / Math.Sqrt(x);
        }
        else if (y > x)
        {
            // y > x uses the arctan form. Example: RC(1, 2) = atan(1)/1 = π/4.
            fval = Math.Atan(Math.Sqrt((y - x) / x)) / Math.Sqrt(y - x);
        }
        else
        {
            // y < x uses the logarithmic form. When y/x > 0.5 it is written as log(1 + v) − log(1
            // − v), which is 2·atanh v.
            if ((y / x) > 0.5)
            {
                var vh = Math.Sqrt((x - y) / x);
                fval = (Math.Log(1.0 + vh) - Math.Log(1.0 - vh)) / (2.0 * Math.Sqrt(x - y));
            }
            else
            {
                fval = Math.Log((Math.Sqrt(x) + Math.Sqrt(x - y)) / Math.Sqrt(y)) / Math.Sqrt(x - y);
            }
        }

        return sfac * fval;
    }

    /// <summary>
    /// Computes Carlson's degenerate symmetric elliptic integral RC(1, 1 + y), with order -1/2.
    /// </summary>
    public static double EllipRc1p(double y)
    {
        // Evaluates RC(1, 1 + y) without forming 1 + y, so a small y keeps full precision. y = −1
        // would make the second argument zero.
        ArgumentOutOfRangeException.ThrowIfEqual(y, -1.0);

        double fval;
        if (y < -1.0)
        {
            // y < −1 makes the second argument negative, giving the principal value as in EllipRc.
            fval = Math.Sqrt(1.0 / (-y)) * EllipRc(-y, -1.0 - y);
        }
        else if (y == 0.0)
        {
            fval = 1.0;
        }
        else if (y > 0.0)
        {
            // Example: y = 1 gives atan(1)/1 = π/4, equal to RC(1, 2).
            fval = Math.Atan(Math.Sqrt(y)) / Math.Sqrt(y);
        }
        else
        {
            if (y > -0.5)
            {
                var vh = Math.Sqrt(-y);
                fval = (Math.Log(1.0 + vh) - Math.Log(1.0 - vh)) / (2.0 * Math.Sqrt(-y));
            }
            else
            {
                fval = Math.Log((1.0 + Math.Sqrt(-y)) / Math.Sqrt(1.0 + y)) / Math.Sqrt(-y);
            }
        }

        return fval;
    }

    /// <summary>
    /// Computes Carlson's completely symmetric elliptic integral of the second kind with order 1/2.
    /// </summary>
    public static double EllipRg(double x, double y, double z)
    {
        // Sort args so x >= z >= y
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfNegative(z);

        // After these three swaps x holds the largest value, y the smallest and z the middle one.
        // Every branch below relies on that order.
        if (x < y)
            (x, y) = (y, x);
        if (x < z)
            (x, z) = (z, x);
        if (y > z)
            (y, z) = (z, y);

        if (x == z)
        {
            if (y == z)
            {
                return Math.Sqrt(x);
            }

            if (y == 0.0)
            {
                return Math.PI * Math.Sqrt(x) / 4.0;
            }

            (x, y) = (y, x);
            // The swap left the smallest value in x, giving RG(x, z, z) = (z·RC(x, z) + √x)/2.
            return x == 0.0 ?
                Math.Sqrt(z) / 2.0 :
                (z * EllipRc(x, z) + Math.Sqrt(x)) / 2.0;
        }

        if (y == z)
        {
            return y == 0.0 ?
                Math.Sqrt(x) / 2.0 :
                (y * EllipRc(x, y) + Math.Sqrt(x)) / 2.0;
        }

        // y is the smallest value and is zero here. z is moved into y and the zero into z, so the
        // AGM runs on √x and √y.
        if (y == 0.0)
        {
            (z, y) = (y, z);

            var xs = Math.Sqrt(x);
            var ys = Math.Sqrt(y);
            var xm = xs;
            var ym = ys;
            var dm = 0.0;
            var n2m4 = 1.0 / 4.0;

            // Ensure the algorithm doesn't hang for floats.
            const double maxCastDraw = 2.7;

            var eqTolerance =
                maxCastDraw *
                Math.Sqrt(DoubleEpsilon);

            while (Math.Abs(xs - ys) >= (eqTolerance * Math.Abs(xs)))
            {
                var xsys = Math.Sqrt(xs * ys);
                xs = (xs + ys) / 2.0;
                ys = xsys;
                n2m4 *= 2.0;
                var tmp = xs - ys;
                dm += n2m4 * tmp * tmp;
            }

            // After the loop π/(xs + ys) is π/(2·AGM(√x, √y)), that is RF(x, y, 0). dm holds the
            // weighted squared gaps between the AGM means, which correct it to RG.
            var rj = Math.PI / (xs + ys);
            var rz = (xm + ym) / 2.0;

            return (rz * rz - dm) * rj / 2.0;
        }

        // z is the middle value and nonzero here, because y ≤ z and y ≠ 0 at this point, so the
        // division by z is defined.
        return ((z * EllipRf(x, y, z)) - ((x - z) * (y - z) * EllipRd(x, y, z) / 3.0) + Math.Sqrt((x * y) / z)) / 2.0;
    }

    /// <summary>
    /// Uses Carlson's algorithms to evaluate the incomplete ("of the first kind") Legendre elliptic integral:
    /// 
    /// <code>∫ (dθ / ( Sqrt(1 - k^2 * sin^2(θ))))</code>
    /// </summary>
    /// <param name="phi">The integral bound</param>
    /// <param name="k">Elliptic modulus, \in [-1, 1]</param>
    /// <returns></returns>
    public static double EllipF(double phi, double k)
    {
        var negative = false;
        if (phi < 0.0)
        {
            phi = Math.Abs(phi);
            negative = true;
        }

        // Rejects infinite phi; the abs above has already folded negative infinity into positive.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(phi, double.MaxValue);
        // k must lie strictly inside (−1, 1); K diverges at |k| = 1.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(k, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(k, -1);

        var k2 = 1.0 - k * k;

        double fval;
        // For phi this large the reduction below is replaced by the average growth of F, 2K per π:
        // F ≈ 2·phi·K/π.
        if (phi > 4.5035996273704960E+15)
        {
            fval = 2.0 * phi * EllipK(k) / Math.PI;
        }
        else
        {
            // Range reduction writes phi = m·(π/2) + modphi, and F(m·π/2 + θ) = m·K + F(θ) for
            // even m. An odd m is therefore rounded up to even and the remainder reflected (sign =
            // −1, modphi = π/2 − modphi). Example: phi = 3π/4 gives m = 1, then m = 2 and modphi =
            // π/4, so F = 2K − F(π/4).
            var modphi = phi % HalfPi;
            var m = Math.Round((phi - modphi) / HalfPi);
            var sign = 1;
            if ((m % 2.0) > 0.5)
            {
                m += 1.0;
                sign = -1;
                modphi = HalfPi - modphi;
            }

            var sinSqr = Math.Sin(modphi);
            sinSqr *= sinSqr;
            if (sinSqr * k * k >= 1.0)
            {
                throw new ArgumentOutOfRangeException(
                    $"Got k^2 * sin^2(phi) = {sinSqr * k * k}, but the function requires this < 1");
            }

            var cosSqr = Math.Cos(modphi);
            cosSqr *= cosSqr;
            // double.Epsilon is the smallest positive subnormal, so the else branch is taken only
            // when sin² is zero or at that limit. There F(θ) is taken as sin θ.
            if (sinSqr > double.Epsilon)
            {
                // Carlson form scaled by 1/sin², using RF(λx, λy, λz) = RF(x, y, z)/√λ. RF(cot²,
                // csc² − k², csc²) equals sin·RF(cos², 1 − k²·sin², 1), which is F(modphi, k).
                var x = 1.0 / sinSqr;
                var y = cosSqr / sinSqr;
                double z;

                if (k != 0.0)
                {
                    var kk = Math.Abs(x / (k * k));
                    // When csc² is within 10 % of k², the difference csc² − k² cancels. Because
                    // csc² = cot² + 1, y + (1 − k²) is the same value built without that
                    // subtraction.
                    if ((kk > 0.9) && (kk < 1.1))
                    {
                        z = y + k2;
                    }
                    else
                    {
                        z = x - k * k;
                    }
                }
                else
                {
                    z = x;
                }

                fval = sign * EllipRf(y, z, x);
            }
            else
            {
                fval = sign * Math.Sin(modphi);
            }

            // Adds the whole half-periods removed above; m is even at this point.
            if (m != 0.0)
            {
                fval += m * EllipK(k);
            }
        }

        return negative ? -fval : fval;
    }

    /// <summary>
    /// Incomplete integral: ∫(θ1, θ2) √(1 - k²·sin²(θ)) dθ
    /// </summary>
    /// <param name="phi">The angle (in input range [θ1, θ2]).</param>
    /// <param name="k">Parameter (elliptic modulus) ∈ [-1, 1].</param>
    /// <returns>The value of the integral; 0 at θ=0.</returns>
    public static double EllipEInc(double phi, double k)
    {
        var negative = false;
        // E(0) = 0 for every k, returned before any check on k.
        if (phi == 0.0)
            return 0.0;

        if (phi < 0.0)
        {
            phi = Math.Abs(phi);
            negative = true;
        }

        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(phi, double.MaxValue);

        double result;
        if (phi > 4.5035996273704960E+15)
        {
            result = 2.0 * phi * EllipE(k) / Math.PI;
        }
        else
        {
            if (k == 0.0)
            {
                return negative ? -phi : phi;
            }

            // With |k| = 1 the integrand is |cos θ|, which adds 2 over each span of π. phi is
            // split around the nearest multiple of π. Example: phi = π gives m = 1, modphi = 0 and
            // E = 2.
            if (Math.Abs(k) == 1.0)
            {
                var m = Math.Round(phi / Math.PI);
                var modphi = phi - m * Math.PI;
                var res = 2.0 * m + Math.Sin(modphi);
                return negative ? -res : res;
            }

            // Same even-m reflection as in EllipF; qlphi ends even, and m1 carries the reflection
            // sign.
            var lphi = phi % HalfPi;
            var qlphi = Math.Round((phi - lphi) / HalfPi);
            var m1 = 1.0;
            if ((qlphi % 2.0) > 0.5)
            {
                qlphi += 1.0;
                m1 = -1.0;
                lphi = HalfPi - lphi;
            }

            var kk = k * k;
            var lphi3 = lphi * lphi * lphi;

            // When k²·lphi³/6, the first correction term of E, is below rounding relative to lphi,
            // E(lphi) equals lphi to double precision.
            if ((lphi3 * kk / 6.0) < DoubleEpsilon * Math.Abs(lphi))
            {
                result = m1 * lphi;
            }
            else
            {
                // Holds sin(lphi) itself, not its square; t (csc²) and dd (cot²) square it below.
                var sinSqr = Math.Sin(lphi);
                if (kk * sinSqr * sinSqr >= 1.0)
                {
                    throw new ArgumentOutOfRangeException($"The parameter k is out of range, got k = {k}");
                }

                var cosSqr = Math.Cos(lphi);
                var t = 1.0 / (sinSqr * sinSqr);
                var dd = cosSqr * cosSqr / (sinSqr * sinSqr);
                result = m1 * ((1.0 - kk) * EllipRf(dd, t - kk, t) +
                    kk * (1.0 - kk) * EllipRd(dd, t, t - kk) / 3.0 +
                    kk * Math.Sqrt(dd / (t * (t - kk))));
            }

            // Each π/2 beyond the reduced angle contributes one complete E(k).
            if (qlphi != 0.0)
            {
                result += qlphi * EllipE(k);
            }
        }

        return negative ? -result : result;
    }

    /// <summary>
    /// Computes the value of the elliptic integral of the third kind using Carlson's algorithm.
    /// </summary>
    /// <param name="n">Also known as the elliptic characteristic.</param>
    /// <param name="phi">The integral bound.</param>
    /// <param name="k">Elliptic modulus, k ∈ [-1, 1].</param>
    /// <returns></returns>
    public static double EllipPiInc(double n, double phi, double k)
    {
        var c = 1.0 - n;
        return EllipPiInc(n, phi, k, c);
    }

    /// <summary>
    /// Computes the value of the elliptic integral of the third kind using Carlson's algorithm.
    /// </summary>
    /// <param name="n">Also known as the elliptic characteristic.</param>
    /// <param name="phi">The integral bound.</param>
    /// <param name="k">Elliptic modulus, k ∈ [-1, 1].</param>
    /// <param name="oneMinusN">1.0 - n.</param>
    /// <returns></returns>
    public static double EllipPiInc(double n, double phi, double k, double oneMinusN)
    {
        var sinAphi = Math.Sin(Math.Abs(phi));
        var r = 0.0;

        // Uses sin|phi|, so the domain test is the same for phi and −phi.
        if (k * k * sinAphi * sinAphi > 1.0)
        {
            throw new ArgumentOutOfRangeException($"Got k = {k}, function requires |k| <= 1");
        }

        if (n == 0.0)
        {
            return k == 0.0 ? phi : EllipF(phi, k);
        }

        // For n > 0 the integrand has a pole where n·sin²φ = 1, so angles past it are rejected.
        if (n > 0.0 && 1.0 / n < sinAphi * sinAphi)
        {
            throw new ArgumentOutOfRangeException($"Got n = {n}, but result is complex for n > 1 / sin^2(phi)");
        }

        // n = 1 uses a closed form in tan, E and F; with k = 0 it reduces to tan φ.
        if (n == 1.0)
        {
            if (k == 0.0) return Math.Tan(phi);

            var kk = k * k;
            r = Math.Sqrt(1.0 - kk * sinAphi * sinAphi) * Math.Tan(phi) - EllipEInc(phi, k);
            r /= 1.0 - kk;
            r += EllipF(phi, k);
            return r;
        }

        // Exactly π/2 is the complete integral.
        if (phi == HalfPi)
        {
            return EllipPi(n, k, oneMinusN);
        }

        // A negative phi, or one past π/2, is reduced with the same even-m reflection as EllipF
        // and recursed on the remainder of |phi|; the result is odd in phi. The complete integral
        // is added m times only while 1 − n > 0, because EllipPi throws for 1 − n ≤ 0.
        if (phi > HalfPi || phi < 0.0)
        {
            if (Math.Abs(phi) > 4.5035996273704960E+15)
            {
                r = 2.0 * Math.Abs(phi) * EllipPi(n, k, oneMinusN) / Math.PI;
            }
            else
            {
                var modphi = Math.Abs(phi) % HalfPi;
                var m = Math.Round((Math.Abs(phi) - modphi) / HalfPi);
                var sign = 1.0;

                if ((m != 0.0) && (k >= 1.0))
                {
                    throw new ArgumentOutOfRangeException($"Got k=1 and phi={phi} but the result is complex in that domain");
                }

                if ((m % 2.0) > 0.5)
                {
                    m += 1.0;
                    sign = -1.0;
                    modphi = HalfPi - modphi;
                }

                r = sign * EllipPiInc(n, modphi, k, oneMinusN);
                if (m > 0.0 && oneMinusN > 0.0)
                    r += m * EllipPi(n, k, oneMinusN);
            }

            return phi < 0.0 ? -r : r;
        }

        // k = 0 has closed forms: arctan for n < 1, and the difference-of-logs (2·atanh) form for
        // n > 1.
        if (k == 0.0)
        {
            if (n < 1.0)
            {
                var v = Math.Sqrt(oneMinusN);
                return Math.Atan(v * Math.Tan(phi)) / v;
            }

            var vv = Math.Sqrt(-oneMinusN);
            var t = vv * Math.Tan(phi);
            return (Math.Log(1.0 + t) - Math.Log(1.0 - t)) / (2.0 * vv);
        }

        // A negative characteristic is mapped to t = (k² − n)/(1 − n), which lies in (k², 1) for
        // |k| < 1. The result is a recursion with t, plus an F term and an arctan term.
        if (n < 0.0 && Math.Abs(k) <= 1)
        {
            var kk = k * k;
            var t = (kk - n) / (1.0 - n);
            var oneMinusKk = (1.0 - kk) / (1.0 - n);
            var nm = -n * t;

            if (nm <= double.MinValue)
            {
                nm = Math.Sqrt(-n) * Math.Sqrt(t);
            }
            else
            {
                nm = Math.Sqrt(nm);
            }

            var z = Math.Sqrt(1.0 - kk * sinAphi * sinAphi);

            if (t > kk)
            {
                r = EllipPiInc(t, phi, k, oneMinusKk);
                r *= n / (n - 1.0);
                r *= (kk - 1.0) / (n - kk);
            }

            if (k != 0.0)
            {
                var f = EllipF(phi, k);
                f *= kk / (kk - n);
                r += f;
            }

            var bv = n / ((kk - n) * (n - 1.0));
            if (bv > double.MinValue)
            {
                r += Math.Atan((nm / 2.0) * Math.Sin(2.0 * phi) / z) * Math.Sqrt(bv);
            }
            else
            {
                r += Math.Atan((nm / 2.0) * Math.Sin(2.0 * phi) / z) * Math.Sqrt(Math.Abs(1.0 / (kk - n))) * Math.Sqrt(Math.Abs(n / (n - 1.0)));
            }

            return r;
        }

        if (k == 1.0)
        {
            r = Math.Sqrt(n) * Math.Atanh(Math.Sqrt(n) * Math.Sin(phi)) - Math.Log((1.0 / Math.Cos(phi)) + Math.Tan(phi));
            r /= n - 1.0;
            return r;
        }

        {
            var c = Math.Cos(phi);
            var cc = c * c;
            var s = sinAphi * sinAphi;
            var x = 1.0 - k * k * s;
            double y = 1.0;
            double z;

            // Once n·sin² ≥ 0.5, 1 − n·sin² is built as cos² + (1 − n)·sin² to avoid cancellation.
            // Taking oneMinusN from the caller keeps 1 − n exact when n is near 1.
            if (n * s < 0.5)
            {
                z = 1.0 - n * s;
            }
            else
            {
                z = cc + oneMinusN * s;
            }

            // Carlson form with s = sin φ and φ in [0, π/2): Π = s·RF(cos², 1 − k²s², 1) +
            // (n/3)·s³·RJ(cos², 1 − k²s², 1, 1 − n·s²).
            r = sinAphi * (EllipRf(cc, x, y) + n * s * EllipRj(cc, x, y, z) / 3.0);
            return r;
        }
    }

    /// <summary>
    /// Computes the complete elliptic integral of the first kind.
    /// The complete integral: K = F(π/2, k) = ∫(0->π/2) dt /√(1 - k² sin²t).
    /// </summary>
    public static double EllipK(double k)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(k, 1d);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(k, -1d);

        // K(k) = RF(0, 1 − k², 1). Example: k = 0 gives RF(0, 1, 1), which the equal-pair case in
        // EllipRf returns as π/2.
        return EllipRf(0.0, 1.0 - k * k, 1.0);
    }

    /// <summary>
    /// Computes the complete elliptic integral of the second kind.
    /// The complete integral: E = ∫(0->π/2) dθ √(1 - k²·sin²(θ))
    /// </summary>
    public static double EllipE(double k)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Math.Abs(k), 1.0);

        // Special cases are O(1) analytic solutions
        if (Math.Abs(k) == 1.0)
        {
            // At |k| = 1 the integrand is cos θ over [0, π/2], which integrates to exactly 1.
            return 1.0;
        }

        var x = 0.0;
        var kk = k * k;
        var y = 1.0 - kk;
        var z = 1;

        // E(k) = 2·RG(0, 1 − k², 1). Example: k = 0 gives 2·RG(0, 1, 1) = 2·π/4 = π/2.
        return 2.0 * EllipRg(x, y, z);
    }

    /// <summary>
    /// Computes the complete elliptic integral of the third kind.
    /// </summary>
    /// <param name="n">Also known as the elliptic characteristic.</param>
    /// <param name="k">Elliptic modulus, k ∈ [-1, 1].</param>
    public static double EllipPi(double n, double k)
    {
        var c = 1.0 - n;
        return EllipPi(n, k, c);
    }

    /// <summary>
    /// Computes the complete elliptic integral of the third kind.
    /// </summary>
    /// <param name="n">Also known as the elliptic characteristic.</param>
    /// <param name="k">Elliptic modulus, k ∈ [-1, 1].</param>
    /// <param name="oneMinusN">1.0 - n.</param>
    public static double EllipPi(double n, double k, double oneMinusN)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(Math.Abs(k), 1.0);
        // Requires n < 1; the complete integral diverges at n = 1.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(oneMinusN, 0.0);

        if (n == 0.0)
        {
            return k == 0.0 ? HalfPi : EllipK(k);
        }

        // A negative n uses the same transformation as EllipPiInc, recursing once with the
        // positive characteristic t = (k² − n)/(1 − n).
        if (n < 0.0)
        {
            var kSquared = k * k;
            var t = (kSquared - n) / (1.0 - n);
            var r = EllipPi(t, k, (1.0 - kSquared) / (1.0 - n));
            r *= -n / (1.0 - n);
            r *= (1.0 - kSquared) / (kSquared - n);
            r += EllipK(k) * kSquared / (kSquared - n);
            return r;
        }

        var s = 0.0;
        var dp = 1.0 - k * k;
        var dq = 1.0;
        var dr = oneMinusN;
        double result;
        // Π(n, k) = RF(0, 1 − k², 1) + n·RJ(0, 1 − k², 1, 1 − n)/3, with 1 − n taken from the
        // caller.
        result = EllipRf(s, dp, dq) + n * EllipRj(s, dp, dq, dr) / 3.0;

        return result;
    }

    /// <summary>
    /// Computes Jacobi's elliptic functions sn, cn and dn.
    /// </summary>
    /// <param name="u">Input: values to compute functions for.</param>
    /// <param name="k">Input: elliptic modulus, k in range [0, ∞].</param>
    public static JacobiValues SnCnDn(double u, double k)
    {
        // Analytic tweaks to hit special cases
        ArgumentOutOfRangeException.ThrowIfLessThan(k, 0.0);

        if (k > 1.0)
        {
            var tempU = u * k;
            var tempK = 1.0 / k;
            var temp = SnCnDn(tempU, tempK);
            return new JacobiValues(temp.Sn * tempK, temp.Dn, temp.Cn);
        }

        // sn(0) = 0 and cn(0) = dn(0) = 1 for every modulus.
        if (u == 0.0)
        {
            return new JacobiValues(0.0, 1.0, 1.0);
        }

        if (k == 0.0)
        {
            return new JacobiValues(Math.Sin(u), Math.Cos(u), 1.0);
        }

        // k = 1 is the hyperbolic limit: sn = tanh u and cn = dn = sech u.
        if (k == 1.0)
        {
            var sn = Math.Tanh(u);
            var x = 1.0 / Math.Cosh(u);
            return new JacobiValues(sn, x, x);
        }

        // Series in k² about the trigonometric case, kept to first order in k².
        if (k < Math.Pow(double.Epsilon, 1.0 / 4.0))
        {
            var a = Math.Sin(u);
            var b = Math.Cos(u);
            var kk = k * k;
            var dn = 1.0 - kk * a * a / 2.0;
            var cn = b + kk * (u - a * b) * a / 4.0;
            var sn = a - kk * (u - a * b) * b / 4.0;
            return new JacobiValues(sn, cn, dn);
        }
        else
        {
            // ep is the complementary modulus √(1 − k²) and starts the AGM as b0. For k ≥ 0.5 it
            // is built as 2d − d² with d = 1 − k, which equals 1 − k² without subtracting two
            // values that are close near k = 1.
            var d = 1.0 - k;
            var ep = k < 0.5 ?
                Math.Sqrt(1.0 - k * k) :
                Math.Sqrt(2.0 * d - d * d);

            // Returns the amplitude φ0 = am(u, k). phin receives φ1, the value from the first
            // recursion level.
            var snR = SnCnDnRecurse(u, k, 1.0, ep, 0, out var phin);

            var cn = Math.Cos(snR);
            // dn = cos φ0 / cos(φ1 − φ0) is the descending-AGM identity, so φ1 must come from the
            // same run as φ0.
            var dn = Math.Cos(snR) / Math.Cos(phin - snR);
            var sn = Math.Sin(snR);
            return new JacobiValues(sn, cn, dn);
        }
    }

    /// <summary>
    /// Descending AGM step. Each level takes a_n = (a + b)/2, b_n = √(ab) and c_n = (a − b)/2, then
    /// recurses until c_n &lt; DoubleEpsilon. The deepest level sets φ_N = 2^N·a_N·u. Each level
    /// then returns φ_{n−1} = (φ_n + asin((c_n/a_n)·sin φ_n))/2. Recursion depth equals the number
    /// of AGM steps, which stays small because the AGM converges quadratically.
    /// </summary>
    private static double SnCnDnRecurse(double u, double k, double anm1, double bnm1, int N, out double pTn)
    {
        // N is incremented before use, so the deepest level's multiplier 2^N counts that level
        // too.
        N +=1;
        double t;
        var cn = (anm1 - bnm1) / 2.0;
        var an = (anm1 + bnm1) / 2.0;

        if (cn < DoubleEpsilon)
        {
            t = Math.Pow(2.0, N) * u * an;
        }
        else
        {
            t = SnCnDnRecurse(u, k, an, Math.Sqrt(anm1 * bnm1), N, out var temp);
        }

        pTn = t;
        // SafeAsin keeps rounding from pushing (c/a)·sin t just past ±1, which would otherwise
        // give NaN.
        return (t + SafeAsin((cn / an) * Math.Sin(t))) / 2.0;
    }

    /// <summary>
    /// Computes Jacobi's elliptic function sn.
    /// </summary>
    /// <param name="u">Input: values to compute functions for.</param>
    /// <param name="k">Input: elliptic modulus, k in range [0, ∞].</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Sn(double u, double k)
    {
        return SnCnDn(u, k).Sn;
    }

    /// <summary>
    /// Computes Jacobi's elliptic function cn.
    /// </summary>
    /// <param name="u">Input: values to compute functions for.</param>
    /// <param name="k">Input: elliptic modulus, k in range [0, ∞].</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Cn(double u, double k)
    {
        return SnCnDn(u, k).Cn;
    }

    /// <summary>
    /// Computes Jacobi's elliptic function dn.
    /// </summary>
    /// <param name="u">Input: values to compute functions for.</param>
    /// <param name="k">Input: elliptic modulus, k in range [0, ∞].</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Dn(double u, double k)
    {
        return SnCnDn(u, k).Dn;
    }

    /// <summary>
    /// Finds the root of a function using Brent's method
    /// </summary>
    /// <param name="f">Function to find the root of.</param>
    /// <param name="a">Left bound of search.</param>
    /// <param name="b">Right bound of search.</param>
    /// <param name="tolerance">Convergence tolerance.</param>
    /// <param name="maxIterations">Maximum iterations before failure.</param>
    /// <param name="sign">
    /// Optional sign parameter to provide if you want to specify that the root sign should be
    /// positive or negative.
    /// </param>
    /// <returns>Root value.</returns>
    public static double BrentRoot(Func<double, double> f, double a, double b, double tolerance, int maxIterations = 50, int sign = 0)
    {
        double result;

        // initial setup
        var fa = f(a);
        var fb = f(b);
        // An endpoint that is itself a root gives fa·fb = 0 and also logs and returns NaN.
        if (fa * fb >= 0.0)
        {
            DefaultCategory.Log.Error("Root finding method input values must bracket the root.");
            return double.NaN;
        }

        // b is kept as the point with the smaller |f|, the current best estimate; it is what the
        // method returns.
        if (Math.Abs(fa) < Math.Abs(fb))
        {
            // swap points
            var temp = a;
            a = b;
            b = temp;
            temp = fa;
            fa = fb;
            fb = temp;
        }

        double c, fc;
        c = a;
        fc = fa;
        // mflag records whether the previous step was a bisection. d, the value c had two steps
        // back, is read only when mflag is false, so its MaxValue start is never used on the first
        // pass.
        var mflag = true;
        var niter = 0;

        double x0 = 0, fnewx0 = 0;
        var d = double.MaxValue;
        do
        {
            if (!fa.Equals(fc) && !fb.Equals(fc))
                x0 = a * fb * fc / ((fa - fb) * (fa - fc)) + b * fa * fc / ((fb - fa) * (fb - fc)) + c * fa * fb / ((fc - fa) * (fc - fb));
            else
                x0 = b - fb * ((b - a) / (fb - fa));

            // The interpolated point is kept only if it lies between (3a + b)/4 and b and the step
            // is shrinking against the earlier ones. Otherwise, or once the last steps are under
            // tolerance, the midpoint is used.
            var q = (3.0 * a + b) / 4.0;
            if (!((x0 > q && x0 < b) || (x0 < q && x0 > b)) || (mflag && Math.Abs(x0 - b) >= Math.Abs(b - c) / 2.0) || (!mflag && Math.Abs(x0 - b) >= Math.Abs(c - d) / 2.0) ||
                (mflag && Math.Abs(b - c) < tolerance) || (!mflag && Math.Abs(c - d) < tolerance))
            {
                x0 = (a + b) / 2.0;
                mflag = true;
            }
            else
            {
                mflag = false;
            }

            fnewx0 = f(x0);
            // c and d shift before the bracket changes, so they hold the previous b and c.
            d = c;
            c = b;
            fc = fb;

            // Keeps the sign change between a and b. If f(x0) is exactly zero, x0 becomes a and
            // the swap below moves it into b.
            if (fa * fnewx0 < 0.0)
            {
                b = x0;
                fb = fnewx0;
            }
            else
            {
                a = x0;
                fa = fnewx0;
            }

            if (Math.Abs(fa) < Math.Abs(fb))
            {
                // Swap points
                var temp = a;
                a = b;
                b = temp;
                temp = fa;
                fa = fb;
                fb = temp;
            }

            // The post-increment allows maxIterations + 1 passes. On exit b is returned unchanged,
            // with only a warning logged.
            if (niter++ >= maxIterations)
            {
                DefaultCategory.Log.Warning("Root method maximum iterations exceeded");
                break;
            }
        }
        // The loop ends at an exact zero or once |a − b| ≤ tolerance. With sign ≠ 0 it keeps going
        // until Math.Sign(fb) equals sign, still bounded by maxIterations.
        while (!(fb.Equals(0.0) || fnewx0.Equals(0.0) ||
                // convergence check
                !(Math.Abs(a - b) > tolerance)) || (!sign.Equals(0) && !Math.Sign(fb).Equals(sign))); // signed match

        // return function value
        result = b;

        return result;
    }

    /// <summary>
    /// Find minimum value of function using Brent's method minimization.
    /// </summary>
    /// <param name="f">Function to find the minimum of.</param>
    /// <param name="xmin">Left bound of search.</param>
    /// <param name="xmax">Right bound of search.</param>
    /// <param name="tolerance">Convergence tolerance.</param>
    /// <param name="maxIterations">Maximum iterations before failure.</param>
    public static double BrentMin(Func<double, double> f, double xmin, double xmax, double tolerance = 1e-9, int maxIterations = 50)
    {
        /* c is the squared inverse of the golden ratio */
        const double c = 0.5 * (3 - 2.23606797749979); // Math.Sqrt(5d)
        /* Local/temporary variables*/
        var e = 0.0;
        // d is the last step and e the one before it; a parabolic step is accepted only if it is
        // under half of e.
        var d = 0.0;
        // eps is approximately the square root of the relative machine precision.
        var eps = Math.Sqrt(DoubleEpsilon);
        // a and b bracket the search with no check that f is unimodal. x is the best point so far,
        // w the second best, and v the previous w. The start is the golden-section point, about
        // 38.2 % into the interval.
        var a = xmin;
        var b = xmax;
        var x = a + c * (xmax - xmin);
        var w = x;
        var v = w;
        var fx = f(x);
        var fw = fx;
        var fv = fw;
        /* main loop starts here */
        var iter = 0;
        for (; ; )
        {
            var xm = 0.5 * (a + b);
            var tol1 = eps * Math.Abs(x) + tolerance;
            var tol2 = 2 * tol1;
            // Since |x − xm| ≥ 0, this exit is reachable only once b − a ≤ 4·tol1.
            if (Math.Abs(x - xm) <= (tol2 - 0.5 * (b - a)))
                break;
            /* is golden-section necessary? */
            double p = 0;
            double q = 0;
            double r = 0;
            if (tol1 < Math.Abs(e))
            {
                /* fit parabola */
                r = (x - w) * (fx - fv);
                // Fits a parabola through x, w and v. p/q is the step to its vertex, with q made
                // non-negative.
                q = (x - v) * (fx - fw);
                p = (x - v) * q - (x - w) * r;
                q = 2 * (q - r);
                if (0 < q)
                    p = -p;
                q = Math.Abs(q);
                r = e;
                e = d;
            }

            double u;
            // The parabola's vertex is used only if it lies inside (a, b) and the step is under
            // half of the step before last; otherwise a golden-section step is taken into the
            // larger part.
            if ((Math.Abs(p) < Math.Abs(0.5 * q * r)) && (q * (a - x) < p) && (p < q * (b - x)))
            {
                /* a parabolic interpolation step */
                d = p / q;
                u = x + d;
                /* f must not be evaluated too close to xmax or xmin */
                if (((u - a) < tol2) || ((b - u) < tol2))
                {
                    // A point within tol2 of a bracket end is replaced by a step of tol1 toward
                    // the midpoint.
                    if (x < xm)
                        d = tol1;
                    else
                        d = -tol1;
                }
            }
            else
            {
                /* a golden-section step */
                if (x < xm)
                    e = b - x;
                else
                    e = a - x;
                d = c * e;
            }

            /* f must not be evaluated too close to x */
            if (tol1 <= Math.Abs(d))
                u = x + d;
            else if (0 < d)
                u = x + tol1;
            else
                u = x - tol1;
            // Steps below tol1 are widened to tol1, so f is never evaluated at nearly the same
            // point twice.
            var fu = f(u);
            // A new best point shrinks the bracket from the side behind x and shifts x, w, v down
            // one place.
            if (fu <= fx)
            {
                if (u < x)
                    b = x;
                else
                    a = x;
                v = w;
                fv = fw;
                w = x;
                fw = fx;
                x = u;
                fx = fu;
            }
            else
            {
                if (u < x)
                    a = u;
                else
                    b = u;
                // Otherwise u becomes the new bracket end and may replace w or v as the second or
                // third best point.
                if ((fu <= fw) || w.Equals(x))
                {
                    v = w;
                    fv = fw;
                    w = u;
                    fw = fu;
                }
                else if (fu <= fv || v.Equals(x) || v.Equals(w))
                {
                    v = u;
                    fv = fu;
                }
            }
            // maxIterations ≤ 0 removes the limit. When the limit is hit, x, the best point found,
            // is still returned.
            if (iter++ >= maxIterations && maxIterations > 0)
            {
                DefaultCategory.Log.Error("Brent's minimization method: maximum iterations exceeded");
                break;
            }
        }

        return x;
    }

    /// <summary>
    /// Test if value is (exactly) zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsExactlyZero(this float val) => val is 0.0f;

    /// <summary>
    /// Test if value is (exactly) zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsExactlyZero(this double val) => val is 0.0;
    
    /// <summary>
    /// Test if value is zero within <paramref name="epsilon"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNearlyZero(this float val, float epsilon = FloatEpsilon) => Math.Abs(val) < epsilon;

    /// <summary>
    /// Test if value is zero within <paramref name="epsilon"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNearlyZero(this double val, double epsilon = DoubleEpsilon) => Math.Abs(val) < epsilon;

    /// <summary>
    /// Test if <paramref name="inA"/> is similar enough to <paramref name="inB"/> (absolute tolerance).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsApprox(this float inA, float inB, float inEpsilon = FloatEqTolerance) => (inA - inB).IsNearlyZero(inEpsilon);

    /// <summary>
    /// Test if <paramref name="inA"/> is similar enough to <paramref name="inB"/> (absolute tolerance).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsApprox(this double inA, double inB, double inEpsilon = DoubleEqTolerance) => (inA - inB).IsNearlyZero(inEpsilon);

    /// <summary>
    /// Returns the angle between <paramref name="from"/> and <paramref name="to"/> in radians.
    /// 
    /// This is helpful for computing how to rotate an object from one direction to another, i.e. rotating about the
    /// cross product of <c>from</c> and <c>to</c> until the <c>from</c> and <c>to</c> vectors line-up.
    /// </summary>
    /// <param name="from">Direction to rotate from in double3s, e.g. current direction.</param>
    /// <param name="to">Direction to rotate to in double3s, e.g. trajectory.</param>
    /// <returns>A radian angle in [0, π] between the <paramref name="from"/> and <paramref name="to"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Radians Angle(double3 from, double3 to) => new Radians(
        SafeAcos(Math.Min(Math.Max(double3.Dot(from.Normalized(), to.Normalized()), -1), 1)));

    /// <summary>
    /// Test if value is <see cref="float.NaN"/> or <see cref="float.IsInfinity"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaNOrInf(this float val) => float.IsNaN(val) || float.IsInfinity(val);

    /// <summary>
    /// Test if value is <see cref="double.NaN"/> or <see cref="double.IsInfinity"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNaNOrInf(this double val) => double.IsNaN(val) || double.IsInfinity(val);

    /// <summary>
    /// Returns the least of two double values, if <paramref name="rhs"/> is not positive or negative infinity.
    /// Otherwise, returns <paramref name="lhs"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double MinIfRhsFinite(double lhs, double rhs)
    {
        // A NaN rhs is not finite, so lhs is returned.
        return double.IsFinite(rhs) ? Math.Min(lhs, rhs) : lhs;
    }

    /// <summary>
    /// Returns the greatest of two double values, if <paramref name="rhs"/> is not positive or negative infinity.
    /// Otherwise, returns <paramref name="lhs"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double MaxIfRhsFinite(double lhs, double rhs)
    {
        return double.IsFinite(rhs) ? Math.Max(lhs, rhs) : lhs;
    }

    /// <summary>
    /// Returns the least of two float numbers, if <paramref name="rhs"/> is not positive or negative infinity.
    /// Otherwise, returns <paramref name="lhs"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float MinIfRhsFinite(float lhs, float rhs)
    {
        return float.IsFinite(rhs) ? Math.Min(lhs, rhs) : lhs;
    }

    /// <summary>
    /// Returns the greatest of two float numbers, if <paramref name="rhs"/> is not positive or negative infinity.
    /// Otherwise, returns <paramref name="lhs"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float MaxIfRhsFinite(float lhs, float rhs)
    {
        return float.IsFinite(rhs) ? Math.Max(lhs, rhs) : lhs;
    }

    public static double4x4 Invert(this double4x4 matrix)
    {
        double4x4.Invert(matrix, out var result);
        return result;
    }

    /// <summary>
    /// Compute the distance to a plane intersection from a ray's origin point
    /// =&gt; double t = (p - ro) * n / (rd * n)
    /// </summary>
    /// rayOrigin - Ray origin
    /// rayDirection - Ray direction
    /// planePoint - A point on the plane
    /// planeNormal - plane normal
    /// t - distance to plane intersection
    public static bool RayPlaneIntersection(double3 rayOrigin, double3 rayDirection, double3 planePoint, double3 planeNormal, out double t, bool checkReverse = false)
    {
        // t counts lengths of rayDirection, so it is a distance only for a unit direction.
        // Example: origin 0, direction (0, 0, 2) and a plane through (0, 0, 10) with normal (0, 0,
        // 1) give t = 10/2 = 5, the hit (0, 0, 10).
        t = 0;
        
        double3 diff;
        var prod1 = double3.Dot(planeNormal, rayDirection);
        // Only an exactly parallel ray is rejected, with t left at 0; a nearly parallel ray yields
        // a very large t.
        if (prod1 == 0)
        {
            return false;
        }

        diff = planePoint - rayOrigin;
        var prod3 = double3.Dot(planeNormal, diff);
        t = prod3 / prod1;
        // For a plane behind the origin t is still written out, but it is reported as a hit only
        // with checkReverse.
        if (t < 0 && !checkReverse)
        {
            return false;
        }

        return true;
    }

    public static void ClosestPointsBetweenTwoLines(double3 pointLineOne, double3 directionLineOne, double3 pointLineTwo, double3 directionLineTwo, out double3 closestPointLineOne, out double3 closestPointLineTwo)
    {
        closestPointLineOne = double3.Zero;
        closestPointLineTwo = double3.Zero;
        
        var a = pointLineOne - pointLineTwo;
        var A = double3.Dot(directionLineOne, directionLineOne);
        var B = double3.Dot(directionLineOne, directionLineTwo);
        var C = double3.Dot(directionLineTwo, directionLineTwo);
        var D = double3.Dot(directionLineOne, a);
        var E = double3.Dot(directionLineTwo, a);

        // A·C − B² equals |d1|²·|d2|²·sin²θ and is zero for parallel lines.
        var denominator = A * C - B * B;
        double t;
        double s;

        // The parallel test is absolute, and the determinant scales with the fourth power of the
        // direction lengths. For parallel lines t = 0, and s projects pointLineOne onto line two;
        // a zero-length second direction gives C = 0.
        if (IsNearlyZero(Math.Abs(denominator), DoubleEpsilon))
        {
            t = 0;
            s = E / C;
        }
        else
        {
            // Solves the two normal equations of |p1 + t·d1 − p2 − s·d2|². Example: line one
            // through the origin along x, line two through (0, 1, 1) along y. Then D = 0 and E =
            // −1, so t = 0 and s = −1, giving points (0, 0, 0) and (0, 0, 1).
            t = (B * E - C * D) / denominator;
            s = (A * E - B * D) / denominator;
        }
        
        closestPointLineOne = pointLineOne + directionLineOne * t;
        closestPointLineTwo = pointLineTwo + directionLineTwo * s;
    }

    public static readonly double RootTwo = Math.Sqrt(2.0);
}
