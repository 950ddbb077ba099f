using System;

namespace DORDEREN;

public partial class SolidMotor
{
    // Recession steps of the burn sweeps below, from ignition to the deepest segment's burnout.
    private const int BURN_SWEEP_STEPS = 256;

    /// <summary>
    /// The smallest burning area the stack passes through while it still burns: the valley between
    /// ignition and burnout, sampled over the same recession grid as the peak. Depths where every
    /// segment has burned out are not part of the valley. Zero when nothing can burn.
    /// </summary>
    public float ComputeValleyBurningArea()
    {
        var maxPortRadius = ComputeMaxPortRadius();
        if (maxPortRadius <= 0f)
            return 0f;

        var valley = float.MaxValue;
        const int samples = 127;
        for (var sample = 0; sample < 128; sample++)
        {
            var ballisticX = maxPortRadius * sample / samples;
            var sampleArea = 0f;
            foreach (var segment in Stack.Segments)
                sampleArea += segment.ComputeBurningAreaAtDepth(ballisticX);
            if (sampleArea > 0f)
                valley = MathF.Min(valley, sampleArea);
        }

        return valley < float.MaxValue ? valley : 0f;
    }

    /// <summary>
    /// Burns the full grain at the current nozzles in vacuum, from zero recession until the chamber
    /// pressure falls under the quench floor or the grain is gone. Each recession step takes its
    /// depth over the burn rate at that step's pressure. The preview gets the burn time, the thrust
    /// at ignition and at its peak, the impulse-averaged vacuum Isp and the unburnable pocket's
    /// mass. A non-empty <paramref name="samples"/> gets thrust, Isp and chamber pressure at evenly
    /// spaced times over the burn. False when the stack, nozzles or grain give no burn.
    /// </summary>
    public bool TrySampleThrustCurve(ThrustCurveSamples samples, out ThrustCurvePreview preview)
    {
        preview = default;
        if (!samples.IsValid || !Stack.IsValid || Rocket == null || Rocket.Nozzles.Length == 0)
            return false;

        var maxPortRadius = ComputeMaxPortRadius();
        if (maxPortRadius <= 0f)
            return false;

        Span<float> times = stackalloc float[BURN_SWEEP_STEPS];
        Span<float> thrusts = stackalloc float[BURN_SWEEP_STEPS];
        Span<float> isps = stackalloc float[BURN_SWEEP_STEPS];
        Span<float> pressures = stackalloc float[BURN_SWEEP_STEPS];
        Span<float> massFlowRates = stackalloc float[BURN_SWEEP_STEPS];

        var quenchPressure = MinimumBurnPressure * QUENCH_PRESSURE_FRACTION;
        var step = maxPortRadius / (BURN_SWEEP_STEPS - 1);
        var warmStart = DefaultChamberPressure;
        var time = 0f;
        var totalImpulse = 0f;
        var totalMass = 0f;
        var count = 0;
        for (var i = 0; i < BURN_SWEEP_STEPS; i++)
        {
            var depth = step * i;
            var area = 0f;
            foreach (var segment in Stack.Segments)
                area += segment.ComputeBurningAreaAtDepth(depth);

            var conditions = SolveConditionsForArea(area, warmStart);
            var pressure = conditions.Core.Pressure;
            if (area <= 0f || pressure < quenchPressure)
                break;
            warmStart = pressure;

            var thrust = 0f;
            var massFlowRate = 0f;
            foreach (var nozzle in Rocket.Nozzles)
            {
                var performance = nozzle.ComputePerformance(conditions, 0f);
                thrust += performance.GetTotalThrust();
                massFlowRate += performance.MassFlowRate;
            }

            // The step from the previous depth took that depth over this step's burn rate.
            if (i > 0)
            {
                var rate = BurnRate.Evaluate(pressure);
                if (rate <= 0f)
                    break;
                var dt = step / rate;
                time += dt;
                totalImpulse += 0.5f * (thrusts[count - 1] + thrust) * dt;
                totalMass += 0.5f * (massFlowRates[count - 1] + massFlowRate) * dt;
            }

            times[count] = time;
            thrusts[count] = thrust;
            isps[count] = massFlowRate > 0f ? thrust / (massFlowRate * (float)Constants.STANDARD_GRAVITY) : 0f;
            pressures[count] = pressure;
            massFlowRates[count] = massFlowRate;
            count++;
        }

        if (count < 2 || time <= 0f)
            return false;

        for (var i = 0; i < count; i++)
            preview.PeakThrustNewtons = MathF.Max(preview.PeakThrustNewtons, thrusts[i]);

        preview.BurnSeconds = time;
        preview.IgnitionThrustNewtons = thrusts[0];
        preview.VacuumIspSeconds = totalMass > 0f ? totalImpulse / (totalMass * (float)Constants.STANDARD_GRAVITY) : isps[0];
        preview.UnburnableGrainKg = UnburnableGrainMass;

        // Resampled at even times by linear interpolation between the sweep's steps.
        var last = samples.Length - 1;
        var j = 0;
        for (var s = 0; s < samples.Length; s++)
        {
            var t = time * s / last;
            while (j < count - 2 && times[j + 1] < t)
                j++;
            var span = times[j + 1] - times[j];
            var f = span > 0f ? Math.Clamp((t - times[j]) / span, 0f, 1f) : 0f;
            samples.ThrustNewtons[s] = thrusts[j] + (thrusts[j + 1] - thrusts[j]) * f;
            samples.IspSeconds[s] = isps[j] + (isps[j + 1] - isps[j]) * f;
            samples.ChamberPressurePascals[s] = pressures[j] + (pressures[j + 1] - pressures[j]) * f;
        }

        return true;
    }

    // The deepest port radius any segment reaches before it burns out.
    private float ComputeMaxPortRadius()
    {
        var maxPortRadius = 0f;
        foreach (var segment in Stack.Segments)
            maxPortRadius = MathF.Max(maxPortRadius, segment.Geometry.Lut.MaxDepth * segment.CasingInnerRadius);
        return maxPortRadius;
    }
}
