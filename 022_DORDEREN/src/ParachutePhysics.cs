using System;

namespace DORDEREN;

/// <summary>Tuning values of a parachute canopy.</summary>
public struct ChuteTuning
{
    public float DiameterM;
    public float ReefRatio;
    public float ReefDurationS;
    public float DeployAltitudeM;
    public float GLimit;
    public float CdFull;
    public float FillRateK;
    public float LeakFraction;
    public float BurstPressurePa;
    public float LineRatingN;
    public float RiserLengthM;
    public float AngularDampingNms;
    public float QSustainPa;
    public float MortarVelocityMps;
    public float MinDiameterM;
    public float MaxDiameterM;

    public const float MinRiserLengthM = 1f;
    public const float MaxRiserLengthM = 100f;

    /// <summary>Clamps a diameter into <see cref="MinDiameterM"/>..<see cref="MaxDiameterM"/>.</summary>
    public readonly float ClampDiameter(float diameterM) => float.Clamp(diameterM, MinDiameterM, MaxDiameterM);

    public static ChuteTuning Default => new()
    {
        DiameterM = 30f,
        ReefRatio = 0.4f,
        ReefDurationS = 10f,
        DeployAltitudeM = 0f,
        GLimit = 20f,
        CdFull = 0.9f,
        FillRateK = 1f,
        LeakFraction = 0.02f,
        BurstPressurePa = 15000f,
        LineRatingN = 400000f,
        RiserLengthM = 10f,
        AngularDampingNms = 200000f,
        QSustainPa = 8f,
        MortarVelocityMps = 12f,
        MinDiameterM = 1f,
        MaxDiameterM = 50f,
    };
}

/// <summary>
/// Static, dep-free parachute canopy physics: per-state drag area, exponential fill dynamics,
/// instantaneous peaks, predicted peak deceleration / line tension, and pre-deploy gates. All
/// formulas are deterministic and operate on plain floats.
/// </summary>
public static class ParachutePhysics
{
    public const float DeflateTauS = 2f;
    private const float LineStretchCdaFraction = 0.02f;
    /// <summary>Areal mass of the canopy in kg per m², used by <see cref="CanopyMassKg"/>.</summary>
    public const float CanopyArealMassKgPerM2 = 0.115f;

    /// <summary>Canopy frontal area in m² from a deployed-diameter value: π r².</summary>
    public static float CanopyArea(float diameterM) => MathF.PI * 0.25f * diameterM * diameterM;

    /// <summary>Canopy mass in kg derived from <see cref="CanopyArealMassKgPerM2"/> × π r².</summary>
    public static float CanopyMassKg(float diameterM) => CanopyArealMassKgPerM2 * CanopyArea(diameterM);

    /// <summary>Local dynamic pressure ½ρv², scaled by <paramref name="qLocalScale"/>; a scale of 0
    /// zeros it.</summary>
    public static float LocalDynamicPressure(float density, float airspeed, float qLocalScale) =>
        0.5f * density * airspeed * airspeed * qLocalScale;

    /// <summary>Reefed-state drag fraction = (reef_d / full_d)²: drag scales with projected area,
    /// and projected area scales as diameter². Designers control the reef depth through
    /// <see cref="ChuteTuning.ReefRatio"/>.</summary>
    public static float ReefedDragFraction(in ChuteTuning t)
    {
        var ratio = t.ReefRatio;
        // For example, a ReefRatio of 0.4 gives 0.16 of the full drag.
        return ratio * ratio;
    }

    /// <summary>Drag area (CdA in m²) for the state at the supplied fillness and disreef progress.
    /// Any state other than LineStretch/Reefed/Disreefing/Full contributes nothing.</summary>
    public static float CdA(in ChuteTuning t, ChuteState state, float fill, float disreefProgress)
    {
        var cdAFull = t.CdFull * CanopyArea(t.DiameterM);
        // Smoothstep 3f²−2f³ maps fill 0..1 onto 0..1 with zero slope at both ends; for example, a
        // fill of 0.5 gives 0.5.
        var fillFactor = fill * fill * (3f - 2f * fill);
        var reefFraction = ReefedDragFraction(t);
        var disreefFactor = disreefProgress * disreefProgress * (3f - 2f * disreefProgress);
        return state switch
        {
            ChuteState.LineStretch => cdAFull * LineStretchCdaFraction,
            ChuteState.Reefed => cdAFull * reefFraction * fillFactor,
            ChuteState.Disreefing => cdAFull * (reefFraction + (1f - reefFraction) * disreefFactor * fillFactor),
            ChuteState.Full => cdAFull * (reefFraction + (1f - reefFraction) * fillFactor),
            _ => 0f,
        };
    }

    /// <summary>Sustained-fill equilibrium target: <c>(1 − leak) × min(1, qLocal / qSustain)</c>.</summary>
    public static float SustainedFillEq(float leakFraction, float qLocal, float qSustainPa)
    {
        // A qSustainPa of zero makes this division infinite or NaN before the min is applied.
        return (1f - leakFraction) * MathF.Min(1f, qLocal / qSustainPa);
    }

    /// <summary>Instantaneous time constant in seconds. <c>τ_fill = K_fill×0.3×D³/max(1, v × A_ref)</c> with
    /// <c>A_ref = A × max(0.05, fill)</c>, reduced to the reefed drag fraction while Reefed.
    /// Inflating (<c>fillEq ≥ fill</c>) returns the raw value; deflating (<c>fillEq &lt; fill</c>)
    /// caps τ at <see cref="DeflateTauS"/>.</summary>
    public static float FillTimeConstant(in ChuteTuning t, ChuteState state, float airspeed, float fill, float fillEq)
    {
        var area = CanopyArea(t.DiameterM);
        // The 0.05 floor keeps an empty canopy from producing an unbounded time constant.
        var fillFloor = MathF.Max(0.05f, fill);
        var aRef = area * (state == ChuteState.Reefed ? ReefedDragFraction(t) : 1f) * fillFloor;
        var dCubed = t.DiameterM * t.DiameterM * t.DiameterM * 0.3f;
        // The divisor is at least 1, so τ stays finite at zero airspeed.
        var tauInflate = t.FillRateK * dCubed / MathF.Max(1f, airspeed * aRef);
        // Deflation is capped at DeflateTauS so a collapsing canopy empties within a few seconds.
        return fillEq < fill ? MathF.Min(tauInflate, DeflateTauS) : tauInflate;
    }

    /// <summary>Single-step exponential fill update: <c>fill' = fillEq + (fill − fillEq) × e^(−dt/τ)</c>.</summary>
    public static float StepFill(float fill, float fillEq, float tau, float dt) =>
        fillEq + (fill - fillEq) * MathF.Exp(-dt / tau);

    /// <summary>Returns <c>fill(tMid)</c> under the exponential update.</summary>
    private static float FillAt(float fill0, float fillEq, float tau, float tMid) =>
        fillEq + (fill0 - fillEq) * MathF.Exp(-tMid / tau);

    /// <summary>Peaks over one step, sampled at its start, mid-point and end: the largest fill and
    /// the largest <c>q × fill</c>, with q interpolated linearly at the mid-point.</summary>
    public static void StepPeaks(
        float fill0,
        float fillEq,
        float tau,
        float q0,
        float q1,
        float dt,
        out float peakGaugePressure,
        out float peakFill)
    {
        var fillAtHalf = FillAt(fill0, fillEq, tau, 0.5f * dt);
        var fillAtFull = FillAt(fill0, fillEq, tau, dt);
        peakFill = MathF.Max(fill0, MathF.Max(fillAtHalf, fillAtFull));
        var p0 = q0 * fill0;
        // The mid-point pressure uses the average of q0 and q1.
        var pMid = 0.5f * (q0 + q1) * fillAtHalf;
        var p1 = q1 * fillAtFull;
        peakGaugePressure = MathF.Max(p0, MathF.Max(pMid, p1));
    }

    /// <summary>Instantaneous line tension <c>F_line = Cd×A × QLocal</c>.</summary>
    public static float LineTension(float cda, float qLocal) => cda * qLocal;

    /// <summary>Predicted peak deceleration at the current QLocal against the current vehicle mass,
    /// in metres-per-second-squared, computed from the full-Cd drag.</summary>
    public static float PredictPeakDecel(in ChuteTuning t, float qLocal, float vehicleMass) =>
        t.CdFull * CanopyArea(t.DiameterM) * qLocal / Math.Max(1f, vehicleMass);

    /// <summary>True when the predicted peak deceleration sits at or below the per-tune g-limit, or
    /// the gate is disabled (g-limit ≤ 0).</summary>
    public static bool GGatePasses(in ChuteTuning t, float qLocal, float vehicleMass) =>
        t.GLimit <= 0f || PredictPeakDecel(t, qLocal, vehicleMass) <= t.GLimit * 9.81f;

    /// <summary>Rip check: peak gauge pressure exceeds the fabric burst rating.</summary>
    public static bool RipCheck(in ChuteTuning t, float peakGaugePressure) =>
        peakGaugePressure > t.BurstPressurePa;

    /// <summary>Line-break check: peak line tension exceeds the rigging line rating.</summary>
    public static bool LineBreakCheck(in ChuteTuning t, float peakLineTension) =>
        peakLineTension > t.LineRatingN;

    /// <summary>Pre-deploy composite gate combining the g-limit, line-rating, and burst-pressure
    /// checks. The firing force uses <c>max(reefedFrac, lineStretchFrac)</c> of the full drag; the
    /// g-limit and line rating are both checked against that force.</summary>
    public static bool SafeToDeploy(in ChuteTuning t, float qLocal, float vehicleMass)
    {
        // Sizing the firing force by the larger of the reefed and line-stretch fractions keeps the
        // gate conservative for both states.
        var firingFrac = MathF.Max(ReefedDragFraction(t), LineStretchCdaFraction);
        var firingForce = firingFrac * t.CdFull * CanopyArea(t.DiameterM) * qLocal;
        // 9.81 converts the g-limit into m/s²; the mass floor of 1 kg avoids division by zero.
        return (t.GLimit <= 0f || firingForce / MathF.Max(1f, vehicleMass) <= t.GLimit * 9.81f)
            && firingForce <= t.LineRatingN
            && qLocal <= t.BurstPressurePa;
    }

    /// <summary>Auto-deploy predicate: the chute is armed, <see cref="SafeToDeploy"/> passes, and
    /// the optional altitude floor is reached.</summary>
    public static bool ShouldAutoDeploy(in ChuteTuning t, ChuteState state, float qLocal, float vehicleMass, float altitudeM) =>
        state == ChuteState.Armed
        && SafeToDeploy(t, qLocal, vehicleMass)
        && (t.DeployAltitudeM <= 0f || altitudeM <= t.DeployAltitudeM);

    /// <summary>Cluster drag-saturation scale: the squared ratio of the one-step equilibrium speed,
    /// derived from <paramref name="totalDragForce"/>, <paramref name="mass"/>,
    /// <paramref name="speed"/> and the driving acceleration along the airspeed axis, to the
    /// current speed. Returns 1 for non-positive mass or speed.</summary>
    public static float ClusterSaturationFactor(float totalDragForce, float mass, float speed, float drivingAccelAlongAirspeed, float dt)
    {
        // Degenerate frames: without mass or forward speed there is no equilibrium to compare against.
        if (mass <= 0f || speed <= 0f)
        {
            return 1f;
        }

        // Drag is expressed as a dimensionless step coefficient k = F·dt/(m·v²).
        var coefficient = totalDragForce * dt / (mass * speed * speed);
        var driving = MathF.Max(0f, speed + drivingAccelAlongAirspeed * dt);
        // This is the positive root of k·v² + v − driving = 0 in a stable form; for example, k = 0
        // gives vEq = driving.
        var vEq = 2f * driving / (1f + MathF.Sqrt(1f + 4f * coefficient * driving));
        var ratio = vEq / speed;
        // The ratio is squared because drag scales with v².
        return ratio * ratio;
    }
}
