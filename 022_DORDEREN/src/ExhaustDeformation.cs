/*
 * Deforms one exhaust plume's shader instance for wind: a crosswind bends the plume sideways, and
 * a wind opposing the exhaust folds it back over itself. Callers split the wind with SplitWind and
 * pass the resulting speeds into ComputePlumeBend or ComputePlumeFold. Both edit the
 * ExhaustInstance in place: they write the bend or fold parameters, then grow the bounding lengths
 * and radii so the deformed shape stays inside them. ApplyBend and TrimPlumeTail read
 * foldParameters, so they only see a fold if ComputePlumeFold already ran on the same instance.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public static partial class ExhaustDeformation
{
    /// <summary>
    /// Bend angle in radians below which ComputePlumeBend leaves the instance unbent.
    /// </summary>
    public const float MIN_BEND_ANGLE = 0.002f;

    /// <summary>
    /// Upper clamp in radians on the angle passed to ApplyBend, which keeps the tangents taken of
    /// it finite.
    /// </summary>
    const float MAX_BEND_ANGLE = 1.4835298f;
    /// <summary>
    /// Exponent of the power-law bend profile, with offset proportional to (distance/coreLength)^3;
    /// GetBendEndOffset divides by it so the slope at coreLength equals tan(bend angle).
    /// </summary>
    const float BEND_PROFILE_EXPONENT = 3f;

    /// <summary>
    /// Share of the boundary's lateral offset at the bounding length that ApplyBend adds to every
    /// bounding radius.
    /// </summary>
    const float BEND_SAG_FACTOR = 0.385f;
    /// <summary>
    /// Exponents applied to the velocity ratio and to the relative penetration in the wind bend
    /// formula in ComputeWindBendTangent.
    /// </summary>
    const float IVANOV_VELOCITY_RATIO_EXPONENT = 2.6f;
    const float IVANOV_PENETRATION_EXPONENT = 3f;

    /// Angle at which a shock cell's projected length starts fading with density.
    const float SHOCK_FADE_END_ANGLE = 1.0471976f;

    /// <summary>
    /// Scales (velocity ratio × nozzle diameter) into the station where the fold starts, taken as a
    /// fraction of core length.
    /// </summary>
    const float FOLD_PENETRATION_COEFFICIENT = 1.5f;

    /// <summary>
    /// Upper limit in radians on how far the fold arc turns.
    /// </summary>
    const float MAX_FOLD_ANGLE = 2.9670596f;

    /// <summary>
    /// Fold arc radius as a fraction of core length.
    /// </summary>
    const float FOLD_RADIUS_FRACTION = 0.06f;

    /// <summary>
    /// Upper limit on the sideways hinge shift, as a fraction of core length.
    /// </summary>
    const float MAX_FOLD_OFFSET_FRACTION = 0.015f;

    /// <summary>
    /// Small length epsilon, used as the minimum core length, the minimum station and the minimum
    /// separation between envelope radii.
    /// </summary>
    const float MIN_FOLD_STATION_FRACTION = 0.001f;
    /// <summary>
    /// Widens the radial cap on the fold tail relative to the arc and tube size.
    /// </summary>
    const float FOLD_TAIL_SPREAD_FACTOR = 1.15f;

    public static void ComputePlumeBend(
        ref ExhaustInstance shaderData,
        float windSpeed,
        float axialWindSpeed,
        float3 crosswind,
        float crosswindSpeed,
        float airDensity,
        float exitDensity,
        in ExhaustBendTarget bendTarget)
    {
        // Degenerate plumes are left untouched; later steps divide by coreLength.
        if (shaderData.coreLength <= MIN_FOLD_STATION_FRACTION)
        {
            return;
        }

        var endTangent = ComputeWindBendTangent(in shaderData, windSpeed, axialWindSpeed, crosswind, crosswindSpeed, airDensity, exitDensity);
        if (bendTarget.Blend > 0f)
        {
            // The inverse of ComputeBendCoefficient, so the target tangent grows with the square
            // of the length: a coefficient of 0.002 gives 0.2 at length 10 and 0.8 at length 20.
            // Blend 1 replaces the wind tangent entirely, and 0.5 lands halfway.
            var targetTangent = bendTarget.Coefficient * MathF.Pow(shaderData.coreLength, 2f);
            endTangent += (targetTangent - endTangent) * bendTarget.Blend;
        }

        var tangentLength = endTangent.Length();
        // A tangent magnitude of 1 maps to an angle of about 0.785 rad.
        var bendAngle = MathF.Atan(tangentLength);
        if (bendAngle < MIN_BEND_ANGLE)
        {
            return;
        }

        // Dividing by tangentLength is safe here, because an angle at or above MIN_BEND_ANGLE
        // implies a non-zero length.
        ApplyBend(
            ref shaderData,
            endTangent / tangentLength,
            float.Min(bendAngle, MAX_BEND_ANGLE),
            BEND_PROFILE_EXPONENT);
    }

    /// Least-squares bend coefficient for the attached-target profile, from the measured deflection at a known length.
    public static float3 ComputeBendCoefficient(float3 endTangent, float length)
    {
        // The length is floored so a zero length cannot divide by zero.
        return endTangent / MathF.Pow(float.Max(length, MIN_FOLD_STATION_FRACTION), 2f);
    }

    /// Tangent at the plume end from the Ivanov wind penalty; zero (= no bend) when there is no cross-wind.
    static float3 ComputeWindBendTangent(
        in ExhaustInstance shaderData,
        float windSpeed,
        float axialWindSpeed,
        float3 crosswind,
        float crosswindSpeed,
        float airDensity,
        float exitDensity)
    {
        // A zero crosswind or a vacuum gives no bend. Because a positive crosswindSpeed implies a
        // positive windSpeed, the divisions below are safe.
        if (crosswindSpeed <= 0.0001f || airDensity <= 0.000000000001f)
        {
            return float3.Zero;
        }

        // The exhaust speed is floored at 1 so the velocity ratio never divides by zero.
        var exhaustSpeed = float.Max(shaderData.exhaustSpeed, 1f);
        var stationLength = shaderData.coreLength;
        var throatDiameter = 2f * shaderData.nozzleRadius;
        var crosswindDir = crosswind / crosswindSpeed;

        // Ivanov free-stream penetration of an exhaust jet by a cross-flow, adapted as a steady bend:
        // angle = atan(TD * pow(velocityRatio, 2.6) * pow(absYPenetration / TD, 3) * sin(theta) * 3 / L).
        var velocityRatio = MathF.Sqrt(airDensity * windSpeed * windSpeed / (exitDensity * exhaustSpeed * exhaustSpeed));
        // The angle between the wind and the plume axis: 0 for a tail wind, π/2 for a pure
        // crosswind, π for a head-on wind.
        var crossflowAngle = MathF.Acos(float.Clamp(axialWindSpeed / windSpeed, -1f, 1f));
        var absoluteYPenetration = stationLength * MathF.Sin(crossflowAngle);
        var bendAngle = MathF.Atan(throatDiameter
            * MathF.Pow(velocityRatio, IVANOV_VELOCITY_RATIO_EXPONENT)
            * MathF.Pow(absoluteYPenetration / throatDiameter, IVANOV_PENETRATION_EXPONENT)
            * MathF.Sin(crossflowAngle) * 3f / stationLength);

        // A tanh soft limit keeps the bend below min(θ, π−θ), so the plume cannot swing past the
        // wind direction. Small angles pass almost unchanged, since tanh(x)≈x. For θ=π/2, a raw
        // angle of 3 becomes 1.5708·tanh(1.91)≈1.50.
        var tangentScale = float.Min(crossflowAngle, MathF.PI - crossflowAngle);
        bendAngle = tangentScale * MathF.Tanh(bendAngle / float.Max(tangentScale, 0.0001f));

        // Returned as a lateral tangent, with magnitude tan(angle) along the unit crosswind
        // direction.
        return crosswindDir * MathF.Tan(bendAngle);
    }

    public static void TrimPlumeTail(ref ExhaustInstance shaderData, float fadeEnd)
    {
        // Folded plumes keep their bounds, and a fade point past the current end changes nothing.
        if (shaderData.foldParameters.Z > 0f || fadeEnd >= shaderData.boundingLength)
        {
            return;
        }

        shaderData.boundingLength = float.Min(shaderData.boundingLength, float.Max(fadeEnd, MIN_FOLD_STATION_FRACTION));
        // The expansion station must stay strictly before the bounding length, so it moves to the
        // midpoint.
        if (shaderData.visualExpansionLength >= shaderData.boundingLength)
        {
            shaderData.visualExpansionLength = 0.5f * shaderData.boundingLength;
        }
    }

    static void ApplyBend(ref ExhaustInstance shaderData, float3 bendDirection, float bendAngle, float exponent)
    {
        // The shader reads the direction in XYZ and the angle in W; the exponent is stored
        // alongside.
        shaderData.bendDirectionAndAngle = new float4(bendDirection, bendAngle);
        shaderData.bendExponent = exponent;

        // Once the cell would project below its cutoff before the plume ends, cap the bounding length there: the
        // straight boundary chord runs beyond the curved plume, so without the cap the tail stretches into a cylinder.
        if (bendAngle > SHOCK_FADE_END_ANGLE && shaderData.foldParameters.Z <= 0f)
        {
            // The local slope along the profile is tan(bend)·(d/L)^(exponent−1). This solves for
            // the station d where that slope falls to tan(SHOCK_FADE_END_ANGLE). The floor keeps
            // the bounding length beyond the expansion station.
            var cutoffCellLength = MathF.Tan(SHOCK_FADE_END_ANGLE) / MathF.Tan(bendAngle);
            var cutoffStation = shaderData.coreLength * MathF.Pow(cutoffCellLength, 1f / (exponent - 1f));
            shaderData.boundingLength = float.Min(shaderData.boundingLength, float.Max(cutoffStation, shaderData.visualExpansionLength + MIN_FOLD_STATION_FRACTION));
        }

        var boundaryOffsetAtEnd = GetBendOffsetAtDistance(in shaderData, shaderData.boundingLength);
        // The bounds widen by a fixed share of the sideways offset the curve reaches at the
        // bounding length.
        var axialSagShort = BEND_SAG_FACTOR * boundaryOffsetAtEnd;

        // A negative W comes from ApplyFold, marking a fold tail that runs behind the nozzle. The
        // extra sag scales with that inboard reach relative to the bounding length.
        if (shaderData.foldParameters.W < 0f)
        {
            axialSagShort += boundaryOffsetAtEnd / shaderData.boundingLength * -shaderData.foldParameters.W;
        }

        shaderData.boundingShapeStartRadius += axialSagShort;
        shaderData.boundingShapeMiddleRadius += axialSagShort;
        shaderData.visualExpansionRadius += axialSagShort;
        // The axis point is kept, and the bounding sphere radius grows by the full lateral offset
        // at the bounding length.
        var boundingAxisPoint = shaderData.axisAndBoundingRadius.XYZ;
        shaderData.axisAndBoundingRadius = new float4(
            boundingAxisPoint,
            shaderData.axisAndBoundingRadius.W + GetBendOffsetAtDistance(in shaderData, shaderData.boundingLength));
    }

    static float GetBendEndOffset(in ExhaustInstance shaderData)
    {
        // Sideways offset at coreLength. Dividing by the exponent makes the end slope tan(angle):
        // for L=10, tan(angle)=0.546 and exponent 3, the offset is about 1.82.
        return shaderData.coreLength * MathF.Tan(shaderData.bendDirectionAndAngle.W) / shaderData.bendExponent;
    }

    static float GetBendOffsetAtDistance(in ExhaustInstance shaderData, float distance)
    {
        // The offset scales as (distance/coreLength)^exponent, so halfway along with exponent 3 it
        // is 1/8 of the end offset.
        return GetBendEndOffset(in shaderData)
            * MathF.Pow(distance / shaderData.coreLength, shaderData.bendExponent);
    }

    public static void SplitWind(
        float3 wind,
        float3 axis,
        out float windSpeed,
        out float axialWindSpeed,
        out float3 crosswind,
        out float crosswindSpeed)
    {
        windSpeed = wind.Length();
        // The axial component is signed: negative when the wind blows against the axis.
        // Subtracting it removes the axial part exactly when axis has unit length.
        axialWindSpeed = float3.Dot(wind, axis);
        crosswind = wind - axialWindSpeed * axis;
        crosswindSpeed = crosswind.Length();
    }

    public static void ComputePlumeFold(
        ref ExhaustInstance shaderData,
        float windSpeed,
        float axialWindSpeed,
        float3 crosswind,
        float crosswindSpeed,
        float airDensity,
        float exitDensity)
    {
        if (shaderData.coreLength <= MIN_FOLD_STATION_FRACTION)
        {
            return;
        }

        // Positive only when the wind opposes the exhaust direction; otherwise there is no fold.
        var headOnSpeed = -axialWindSpeed;
        if (headOnSpeed <= 0.0001f || airDensity <= 0.000000000001f)
        {
            return;
        }

        var exhaustSpeed = float.Max(shaderData.exhaustSpeed, 1f);
        // The inverse of the bend's ratio: the square root of exhaust momentum flux over head-on
        // air momentum flux.
        var velocityRatio = MathF.Sqrt(exitDensity * exhaustSpeed * exhaustSpeed / (airDensity * headOnSpeed * headOnSpeed));
        // The fold start as a fraction of core length. For a nozzle radius of 0.5, a ratio of 2
        // and L=10, this is 1.5·2·1/10 = 0.3, so the fold starts at station 3.
        var penetration = FOLD_PENETRATION_COEFFICIENT * velocityRatio * (2f * shaderData.nozzleRadius) / shaderData.coreLength;
        // A jet that pushes through nearly its whole length is left unfolded.
        if (penetration > 0.97f)
        {
            return;
        }

        // Floored so the fold never starts right at the nozzle.
        penetration = float.Max(penetration, 0.05f);

        // Since the wind opposes the axis, acos of a negative cosine lies above π/2, which also
        // makes foldParameters.Z positive. A pure head-on wind gives π, capped at MAX_FOLD_ANGLE.
        var foldAngle = float.Min(
            MathF.Acos(float.Clamp(-headOnSpeed / windSpeed, -1f, 1f)),
            MAX_FOLD_ANGLE);

        var tangentOffset = float3.Zero;
        if (crosswindSpeed > 0.0001f * windSpeed)
        {
            // The crosswind-to-head-on ratio, with the denominator floored at 0.1·windSpeed; this
            // ratio is not bounded by 1.
            var crossflowSine = crosswindSpeed / float.Max(headOnSpeed, 0.1f * windSpeed);

            // The hinge shift is ratio²·penetration·L, capped at 1.5% of L, and points along the
            // crosswind.
            var offset = float.Min(
                crossflowSine * crossflowSine * penetration * shaderData.coreLength,
                MAX_FOLD_OFFSET_FRACTION * shaderData.coreLength);
            tangentOffset = crosswind * (offset / crosswindSpeed);
        }

        ApplyFold(
            ref shaderData,
            tangentOffset,
            penetration * shaderData.coreLength,
            FOLD_RADIUS_FRACTION * shaderData.coreLength,
            foldAngle);
    }

    static float GetStraightBoundingRadius(in ExhaustInstance shaderData, float station)
    {
        // The unbent bounds are piecewise linear: start→middle radius over [0,
        // visualExpansionLength], then middle→visualExpansionRadius up to boundingLength. Clamping
        // holds the end radii beyond either end, and the 1e-6 floors avoid zero divisors.
        if (station <= shaderData.visualExpansionLength)
        {
            var t = float.Clamp(station / float.Max(shaderData.visualExpansionLength, 0.000001f), 0f, 1f);
            return shaderData.boundingShapeStartRadius
                + t * (shaderData.boundingShapeMiddleRadius - shaderData.boundingShapeStartRadius);
        }

        var tailT = float.Clamp(
            (station - shaderData.visualExpansionLength)
            / float.Max(shaderData.boundingLength - shaderData.visualExpansionLength, 0.000001f),
            0f,
            1f);
        return shaderData.boundingShapeMiddleRadius
            + tailT * (shaderData.visualExpansionRadius - shaderData.boundingShapeMiddleRadius);
    }

    static float GetFoldTailSampleRadius(
        float station,
        float tailParameter,
        in FoldGeometry fold)
    {
        // In the (station, radius) plane, the tail is a straight tube leaving (TailStartZ,
        // TailStartR) along (TailCos, TailSin). This returns the top of the tube's circular
        // cross-section at parameter tailParameter, at this station. The half-width is zero when
        // the station misses that circle.
        var tubeAxisStation = fold.TailStartZ + tailParameter * fold.TailCos;
        var tubeAxisRadius = fold.TailStartR + tailParameter * fold.TailSin;
        var radialOffset = station - tubeAxisStation;
        var tubeHalfWidth = MathF.Sqrt(float.Max(
            fold.TubeRadius * fold.TubeRadius - radialOffset * radialOffset,
            0f));
        return tubeAxisRadius + tubeHalfWidth + fold.HingeOffset;
    }

    static float GetFoldTailRadius(float station, in FoldGeometry fold)
    {
        var tailEndStation = fold.TailStartZ + fold.TailLength * fold.TailCos;
        // Stations outside the tail's span, padded by the tube radius, get no tail contribution.
        var tailMin = float.Min(fold.TailStartZ, tailEndStation) - fold.TubeRadius;
        var tailMax = float.Max(fold.TailStartZ, tailEndStation) + fold.TubeRadius;
        if (station < tailMin || station > tailMax)
        {
            return 0f;
        }

        // Both ends of the tail are always sampled.
        var radius = float.Max(
            GetFoldTailSampleRadius(station, 0f, in fold),
            GetFoldTailSampleRadius(station, fold.TailLength, in fold));
        if (MathF.Abs(fold.TailCos) > 0.0001f)
        {
            // Also samples the parameters where the station sits ±TailSin·TubeRadius from the tube
            // axis, which is where the tube's straight side lines cross it; these are clamped to
            // the tail. The step is skipped for a nearly radial tail to avoid dividing by TailCos.
            var parameterShift = fold.TailSin * fold.TubeRadius;
            var upperBoundary = float.Clamp((station - fold.TailStartZ - parameterShift) / fold.TailCos, 0f, fold.TailLength);
            var lowerBoundary = float.Clamp((station - fold.TailStartZ + parameterShift) / fold.TailCos, 0f, fold.TailLength);
            radius = float.Max(radius, GetFoldTailSampleRadius(station, upperBoundary, in fold));
            radius = float.Max(radius, GetFoldTailSampleRadius(station, lowerBoundary, in fold));
        }

        // The cap limits how far a grazing tube can project into the flow behind the hinge.
        return float.Min(radius, fold.TailRadialCap);
    }

    static float GetFoldEnvelopeRadius(float station, in ExhaustInstance shaderData, in FoldGeometry fold)
    {
        // The envelope is the largest of three parts: the straight bounds, the fold arc and the
        // tail tube.
        var radius = GetStraightBoundingRadius(in shaderData, station);
        var arcBoundaryDistance = fold.ArcRadius + fold.TubeRadius;
        var stationOffset = station - fold.FoldStart;
        if (MathF.Abs(stationOffset) < arcBoundaryDistance)
        {
            // The arc is bounded by a circle of radius ArcRadius+TubeRadius centred at (FoldStart,
            // ArcRadius+HingeOffset); this is the height of its top at the station.
            var circularBoundary = fold.ArcRadius + fold.HingeOffset
                + MathF.Sqrt(arcBoundaryDistance * arcBoundaryDistance - stationOffset * stationOffset);
            radius = float.Max(radius, circularBoundary);
        }

        return float.Max(radius, GetFoldTailRadius(station, in fold));
    }

    static void ApplyFold(
        ref ExhaustInstance shaderData,
        float3 axisOffset,
        float foldStart,
        float foldRadius,
        float foldAngle)
    {
        shaderData.foldAxisOffset = new float4(axisOffset, 0f);
        var hingeOffset = axisOffset.Length();
        // The hinge shift widens the arc so the shifted fold still fits inside the bounds.
        var arcRadius = foldRadius + hingeOffset;
        // Reads the pre-fold bounding radii, so it must run before they are overwritten at the end
        // of this method.
        var tubeRadius = float.Max(
            shaderData.boundingShapeStartRadius,
            float.Max(shaderData.boundingShapeMiddleRadius, shaderData.visualExpansionRadius));
        var fold = new FoldGeometry
        {
            FoldStart = foldStart,
            ArcRadius = arcRadius,
            TubeRadius = tubeRadius,
            HingeOffset = hingeOffset,
            TailSin = MathF.Sin(foldAngle),
            TailCos = MathF.Cos(foldAngle),
            TailLength = float.Max(shaderData.coreLength - foldStart - foldRadius * foldAngle, 0f),
        };

        // The end of the arc in the (station, radius) plane, where the tail begins.
        fold.TailStartZ = foldStart + arcRadius * fold.TailSin;
        fold.TailStartR = arcRadius * (1f - fold.TailCos);
        fold.TailRadialCap = FOLD_TAIL_SPREAD_FACTOR * (2f * arcRadius + tubeRadius + hingeOffset);

        // Once the arc has turned at least 90 degrees it departs at its full radius; the bounds end after
        // whichever of the arc and the tail tube reaches further.
        var arcDepartureStation = foldStart + arcRadius * (foldAngle >= MathF.PI / 2f ? 1f : fold.TailSin);
        var tailEndStation = fold.TailStartZ + fold.TailLength * fold.TailCos;
        var minLength = MIN_FOLD_STATION_FRACTION * shaderData.coreLength;
        // Never longer than the core and never below four minimum stations, so the middle clamp
        // below has room.
        var boundingLength = float.Min(
            shaderData.coreLength,
            float.Max(arcDepartureStation, tailEndStation) + tubeRadius);
        boundingLength = float.Max(boundingLength, 4f * minLength);

        // For a tail running back against the flow, find the inboard station reached before the radial cap,
        // before dividing by negative cos(theta).
        var visualExpansionLength = 0f;
        // For a tail that turns back, the inboard station is where the tail ends or meets the
        // radial cap, minus the tube radius. The min keeps it at or behind the nozzle, so it is
        // never positive.
        if (fold.TailCos < 0f && fold.TailLength > 0f)
        {
            var radialSpan = fold.TailLength;
            if (fold.TailSin > 0.0001f)
            {
                radialSpan = float.Min(
                    radialSpan,
                    (fold.TailRadialCap - fold.TailStartR - hingeOffset) / fold.TailSin);
            }

            visualExpansionLength = float.Min(0f, fold.TailStartZ + radialSpan * fold.TailCos - tubeRadius);
        }

        // The middle station sits at the tail start, kept at least one minimum station inside both
        // ends.
        var middleStation = float.Clamp(fold.TailStartZ, minLength, boundingLength - minLength);

        var expansionRadius = GetFoldEnvelopeRadius(visualExpansionLength, in shaderData, in fold);
        var middleRadius = GetFoldEnvelopeRadius(middleStation, in shaderData, in fold);
        var boundingRadius = GetFoldEnvelopeRadius(boundingLength, in shaderData, in fold);

        if (fold.TailCos < 0f && fold.TailLength > 0f)
        {
            // The tail's radius is extrapolated along its slope TailSin/−TailCos back to the
            // inboard station, limited by the radial cap.
            var revolvedInboardRadius = fold.TailStartR + tubeRadius + hingeOffset
                + (fold.TailStartZ - visualExpansionLength) * (fold.TailSin / -fold.TailCos);
            expansionRadius = float.Max(expansionRadius, float.Min(revolvedInboardRadius, fold.TailRadialCap));
        }

        var firstChordShortfall = GetFoldChordShortfall(
            visualExpansionLength,
            expansionRadius,
            middleStation,
            middleRadius,
            in shaderData,
            in fold);
        var secondChordShortfall = GetFoldChordShortfall(
            middleStation,
            middleRadius,
            boundingLength,
            boundingRadius,
            in shaderData,
            in fold);
        // Each chord's shortfall raises both of its endpoints; the middle station ends one chord
        // and starts the other, so it takes the larger.
        expansionRadius += firstChordShortfall;
        middleRadius += float.Max(firstChordShortfall, secondChordShortfall);
        boundingRadius += secondChordShortfall;
        // The middle radius is raised to at least the straight line between the outer two.
        middleRadius = float.Max(
            middleRadius,
            expansionRadius + (boundingRadius - expansionRadius) * ((middleStation - visualExpansionLength) / (boundingLength - visualExpansionLength)));

        // Radial-cap clamping can pull both inboard stations onto the same return radius.  Re-separate them
        // by the smallest valid amount so the shader's A-to-B and B-to-C segment lengths are both non-zero.
        if (MathF.Abs(middleRadius - expansionRadius) < MIN_FOLD_STATION_FRACTION)
        {
            middleRadius = expansionRadius + MIN_FOLD_STATION_FRACTION;
        }

        // Same re-separation for the middle and end radii.
        if (MathF.Abs(middleRadius - boundingRadius) < MIN_FOLD_STATION_FRACTION)
        {
            middleRadius = float.Max(middleRadius, boundingRadius) + MIN_FOLD_STATION_FRACTION;
        }

        // Stores start, radius and angle, with the inboard station (≤0) in W. ApplyBend and
        // TrimPlumeTail read this back, and a positive Z marks the instance as folded.
        shaderData.foldParameters = new float4(foldStart, foldRadius, foldAngle, visualExpansionLength);
        // From here on, the straight-profile fields hold the fold envelope: three stations
        // (inboard, middle, end) with their radii.
        shaderData.visualExpansionLength = middleStation;
        shaderData.boundingLength = boundingLength;
        shaderData.boundingShapeStartRadius = expansionRadius;
        shaderData.boundingShapeMiddleRadius = middleRadius;
        shaderData.visualExpansionRadius = boundingRadius;
        var boundingAxisPoint = shaderData.axisAndBoundingRadius.XYZ;
        // The bounding sphere radius only grows.
        shaderData.axisAndBoundingRadius = new float4(
            boundingAxisPoint,
            float.Max(shaderData.axisAndBoundingRadius.W, float.Max(expansionRadius, float.Max(middleRadius, boundingRadius))));
    }

    /// <summary>
    /// Fold shape in the plane of station along the axis versus radial distance, shared by the
    /// envelope samplers.
    /// </summary>
    struct FoldGeometry
    {
        public float FoldStart;
        public float ArcRadius;
        public float TubeRadius;
        public float HingeOffset;
        public float TailSin;
        public float TailCos;
        public float TailLength;
        public float TailStartZ;
        public float TailStartR;
        public float TailRadialCap;
    }
}
