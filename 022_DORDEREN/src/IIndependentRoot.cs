using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A body at the top of its own tree of orbiters, not orbiting anything else.
/// </summary>
public interface IIndependentRoot : IParentBody
{
    /// <summary>
    /// The root of the tree containing the specified object, or null if the top of that
    /// tree is not an independent root.
    /// </summary>
    static IIndependentRoot? RootOf(IParentBody body)
    {
        // Climbs one parent per step. The first body that is not an orbiter is the top of the
        // tree.
        while (body is IOrbiter orbiter)
        {
            body = orbiter.Parent;
        }

        return body as IIndependentRoot;
    }

    /// <summary>
    /// The root that owns the given position: the one nearest to it.
    /// </summary>
    static IIndependentRoot FindOwner(IIndependentRoot from, double3 positionFromCci)
    {
        // The position is relative to from, so from's ecliptic position is added before the
        // nearest-root search.
        return Universe.NearestRoot(from.GetPositionEcl() + positionFromCci);
    }

    /// <summary>
    /// Finds the root whose bisector with <paramref name="from"/> is crossed first along the
    /// specified direction, and the distance to that crossing. <paramref name="from"/> itself
    /// is skipped.
    /// </summary>
    static IIndependentRoot? FindAcross(IIndependentRoot from, double3 directionEcl, out double distance)
    {
        IIndependentRoot? best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var root in Universe.Roots)
        {
            if (ReferenceEquals(root, from))
            {
                continue;
            }

            var crossing = BisectorCrossing(from.GetPositionEcl(), root.GetPositionEcl(), directionEcl);
            // With >=, the earliest root wins ties. Roots never crossed stay at +infinity, so the
            // result is null with distance +infinity when none is crossed.
            if (crossing >= bestDistance)
            {
                continue;
            }

            bestDistance = crossing;
            best = root;
        }

        distance = bestDistance;
        return best;
    }

    /// <summary>
    /// The distance along the given unit direction at which the perpendicular bisector
    /// between the two positions crosses it. A direction pointing away from the other
    /// position, or parallel to the bisector, never crosses and gives +infinity.
    /// </summary>
    static double BisectorCrossing(double3 fromPositionEcl, double3 otherPositionEcl, double3 directionEcl)
    {
        var delta = otherPositionEcl - fromPositionEcl;
        var magnitude = delta.Length();
        // Coincident positions have no bisector.
        if (magnitude <= 0.0)
        {
            return double.PositiveInfinity;
        }

        var alignment = double3.Dot(directionEcl, delta / magnitude);
        // The direction must be unit length for this to be a distance. Example: another root 10
        // away straight ahead gives alignment 1 and crossing 5, the midpoint. At 60 degrees,
        // alignment 0.5 gives 10.
        return alignment <= 0.0 ? double.PositiveInfinity : magnitude / (2.0 * alignment);
    }

    public static bool DrawSystemLabel(IIndependentRoot root, IGameViewport inViewport)
    {
        if (inViewport.Mode != CameraMode.Map)
        {
            return false;
        }

        if (!GameSettings.ShowCelestialNames())
        {
            return false;
        }

        var cam = inViewport.GetCamera();
        // The root that owns the camera is not labelled.
        if (ReferenceEquals(Universe.NearestRoot(cam.PositionEcl), root))
        {
            return false;
        }

        var screenPosition = cam.EgoToScreen(cam.GetPositionEgo(root), true);
        // A NaN screen coordinate means the root cannot be placed on screen, so nothing is drawn.
        if (float.IsNaN(screenPosition.X) || float.IsNaN(screenPosition.Y))
        {
            return false;
        }

        var drawList = ImGuiHelper.GetOverlayDrawList(inViewport);
        var screenCalculated = inViewport.Position + screenPosition;
        // The half-size is 0.5% of viewport height, with an 8-pixel floor. At 1080 px that is 5.4,
        // so 8 applies, and it only grows above 1600 px.
        var radius = new float2(MathF.Max(inViewport.Size.Y * 0.005f, 8f));
        var c = new byte4(0xFF, 0xFF, 0xFF, 0xFF);
        var min = screenCalculated - radius;
        var max = screenCalculated + radius;
        drawList.AddRect(ref min, ref max, c, 0f, ImDrawFlags.None, 1f);

        // The label starts 15 px right of the marker centre, which is 7 px past the edge of the
        // smallest marker.
        screenCalculated.X += 15;
        ImGuiHelper.DrawTextOnScreen(drawList, screenCalculated, (ImString)root.Id, c);

        return false;
    }
}
