/*
 * Immutable point on an orbit, holding its position relative to a parent body along with timing,
 * anomaly and a danger flag. The screen and NDC helpers turn that position into ecliptic
 * coordinates through the parent and then hand it to the camera. The two comparison methods pick
 * the orbit point under the mouse. A NaN position for the other point means nothing is chosen yet,
 * so this point wins.
 */
using System;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Represents a position on an orbit in cartesian coordinate equivalent coordinates.
/// </summary>
public readonly struct OrbitPointCce(double3 positionCce, UniverseTime timeSincePe, UniverseTime remainingTimeTo, TrueAnomaly trueAnomaly, bool inDangerZone = false)
{
    public static OrbitPointCce Zero => new(double3.Zero, new UniverseTime(0.0), UniverseTime.Zero, TrueAnomaly.Zero, false);

    public readonly double3 PositionCce = positionCce;
    public readonly TrueAnomaly TrueAnomaly = trueAnomaly;
    /// <summary>
    /// Computed once at construction from the anomaly's value through MathEx.ToCompassAngle, so it
    /// always matches TrueAnomaly.
    /// </summary>
    public readonly double CompassTrueAnomaly = MathEx.ToCompassAngle(trueAnomaly.Value());
    public readonly UniverseTime TimeSincePe = timeSincePe;
    public readonly UniverseTime RemainingTimeTo = remainingTimeTo;
    public readonly bool InDangerZone = inDangerZone;

    /// <summary>
    /// Lets a point stand wherever a double3 is expected, giving PositionCce.
    /// </summary>
    public static implicit operator double3(OrbitPointCce point) => point.PositionCce;

    public float2 GetPositionScreen(IParentBody parent, Camera camera)
    {
        var positionEcl = parent.GetPositionEclFromCce(PositionCce);
        return camera.EclToScreen(positionEcl);
    }

    public double2 GetPositionScreenDouble(IParentBody parent, Camera camera)
    {
        var positionEcl = parent.GetPositionEclFromCce(PositionCce);
        return camera.EclToScreenDouble(positionEcl);
    }

    public float3 GetPositionNdc(IParentBody parent, Camera camera)
    {
        var positionEcl = parent.GetPositionEclFromCce(PositionCce);
        // NDC needs the camera-relative (ego) position first, while the screen helpers call the
        // camera directly with ecliptic coordinates.
        var positionEgo = camera.EclToEgo(positionEcl);
        return camera.EgoToNdc(positionEgo);
    }

    public bool IsNearerCursorThan(IParentBody parent, Camera camera, float2 mousePosScreen, double3 otherPositionCce, IParentBody otherParent)
    {
        if (otherPositionCce.IsNaN())
        {
            return true; // Otherwise clicking on an orbit of an object far away from the screen center will be deselected by any orbit point around any other object
        }
        // Each point goes ecliptic, then ego, then screen through its own parent, so points around
        // different bodies are compared in the same screen space.
        var screenPos = camera.EgoToScreen(camera.EclToEgo(parent.GetPositionEclFromCce(PositionCce)));
        var otherScreenPos = camera.EgoToScreen(camera.EclToEgo(otherParent.GetPositionEclFromCce(otherPositionCce)));
        // Strict less-than, so on an exact tie the other point is kept.
        return float2.Distance(screenPos, mousePosScreen) < float2.Distance(otherScreenPos, mousePosScreen);
    }

    /// <summary>
    /// Works like IsNearerCursorThan, but near-ties in screen distance are settled by HoverRanking
    /// using camera distances and owner radii.
    /// </summary>
    public bool IsBetterThan(IParentBody parent, Camera camera, float2 mousePosScreen, double3 selectedPositionCce, IParentBody selectedParent, double ownerRadius, double selectedOwnerRadius)
    {
        if (selectedPositionCce.IsNaN())
        {
            return true;
        }
        var cameraOffsetThis = camera.EclToEgo(parent.GetPositionEclFromCce(PositionCce));
        var cameraOffsetSelected = camera.EclToEgo(selectedParent.GetPositionEclFromCce(selectedPositionCce));
        var screenThis = camera.EgoToScreen(cameraOffsetThis);
        var screenSelected = camera.EgoToScreen(cameraOffsetSelected);
        float distThis = float2.Distance(screenThis, mousePosScreen);
        float distSelected = float2.Distance(screenSelected, mousePosScreen);
        // The tie band is a 32nd of the framebuffer width. At a width of 1920, screen distances
        // within 60 of each other count as tied.
        if (Math.Abs(distThis - distSelected) < camera.FramebufferSize.X / 32.0)
        {
            // Passes each point's distance from the camera, the length of its ego offset, together
            // with its owner's radius.
            return HoverRanking.Wins(cameraOffsetThis.Length(), ownerRadius, cameraOffsetSelected.Length(), selectedOwnerRadius);
        }
        // Outside the tie band, the point nearer the cursor on screen wins.
        return distThis < distSelected;
    }
}
