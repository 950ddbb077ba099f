/*
 * Re-expresses a state given relative to one body in the inertial frame of another body by
 * climbing the body hierarchy. Each side moves up through MoveStateToParentCci, which accumulates
 * the frame rotation and adds the body's own position and velocity, until both sides meet at a
 * shared ancestor. The other side's accumulated offset is then subtracted, and the result is
 * rotated down into its frame.
 */
using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Converts an orbiter's state vectors from one physical ephemeris frame to another.
    /// </summary>
    /// <see cref="Celestial.GetCci2ParentCci"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CciToCci(UniverseTime time,
        IParentBody current, double3 positionCurrentCci, double3 velocityCurrentCci,
        IParentBody other, out double3 positionOtherCci, out double3 velocityOtherCci, out doubleQuat currentCci2OtherCci)
    {
        // Same body: the state passes through with an identity rotation. The loop below then does
        // not run, and the final lines recompute the same values.
        if (current == other)
        {
            positionOtherCci = positionCurrentCci;
            velocityOtherCci = velocityCurrentCci;
            currentCci2OtherCci = doubleQuat.Identity;
        }

        // Walk both frames up to the deepest shared ancestor: whichever frame currently
        // sits deeper in the hierarchy hops up to its parent, until both frames meet at the same body.
        IParentBody currentFrameBody = current;
        var currentFrameToAncestor = doubleQuat.Identity;
        var currentFrameToAncestorPosition = positionCurrentCci;
        var currentFrameToAncestorVelocity = velocityCurrentCci;
        IParentBody otherFrameBody = other;
        var otherFrameToAncestor = doubleQuat.Identity;
        var otherFrameToAncestorPosition = double3.Zero;
        var otherFrameToAncestorVelocity = double3.Zero;
        while (currentFrameBody != otherFrameBody)
        {
            // The current side climbs while its Rank is at least the other side's; otherwise the
            // other side climbs. Only a Celestial can climb. If neither side can, the two bodies
            // have no shared ancestor and an exception is thrown.
            if (currentFrameBody is Celestial currentFramCelestial && currentFrameBody.Rank >= otherFrameBody.Rank)
            {
                currentFrameBody = MoveStateToParentCci(time, currentFramCelestial, ref currentFrameToAncestor, ref currentFrameToAncestorPosition, ref currentFrameToAncestorVelocity);
                continue;
            }

            if (otherFrameBody is Celestial otherFrameCelestial)
            {
                otherFrameBody = MoveStateToParentCci(time, otherFrameCelestial, ref otherFrameToAncestor, ref otherFrameToAncestorPosition, ref otherFrameToAncestorVelocity);
                continue;
            }

            throw new Exception($"{current.Id} and {other.Id} somehow don't share a common ancestor, found {currentFrameBody.Id} and {otherFrameBody.Id}");
        }

        // otherFrameToAncestor maps the other frame up to the ancestor, so its inverse maps
        // ancestor vectors down into the other frame. The difference of the two accumulated states
        // is the state relative to the other body, still in ancestor axes until this rotation is
        // applied.
        var ancestorToOtherFrame = otherFrameToAncestor.Inverse();
        currentCci2OtherCci = doubleQuat.Concatenate(currentFrameToAncestor, ancestorToOtherFrame);
        positionOtherCci = (currentFrameToAncestorPosition - otherFrameToAncestorPosition).Transform(ancestorToOtherFrame);
        velocityOtherCci = (currentFrameToAncestorVelocity - otherFrameToAncestorVelocity).Transform(ancestorToOtherFrame);
    }
}
