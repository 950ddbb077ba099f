using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Water.Data;

namespace DORDEREN;

/// <summary>
/// Represents astronomical bodies that can have children.
/// </summary>
public interface IParentBody : IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius, IPerFrameCache
{
    /// <summary>
    /// The gravitational parameter of this body.
    /// </summary>
    public double Mu => Mass * MathEx.GRAVITATIONAL_CONSTANT;

    /// <summary>
    /// Gets the rotation from the body's CCF to CCE.
    /// </summary>
    /// <returns>The quaternion for CCF to CCE for this body.</returns>
    public doubleQuat GetCcf2Cce();

    /// <summary>
    /// Gets the rotation from the body's CCE to CCF.
    /// </summary>
    /// <returns>The quaternion for CCE to CCF for this astronomical body.</returns>
    public doubleQuat GetCce2Ccf();

    /// <summary>
    /// Gets the rotation from the body's CCF to CCE.
    /// </summary>
    /// <returns>The quaternion for CCF to CCE for this body.</returns>
    public doubleQuat GetCcf2Cce(UniverseTime gameTime);

    /// <summary>
    /// Gets the rotation from the body's CCE to CCF.
    /// </summary>
    /// <returns>The quaternion for CCE to CCF for this astronomical body.</returns>
    public doubleQuat GetCce2Ccf(UniverseTime gameTime);

    /// <summary>
    /// Gets the rotation from the body's CCF to CCI.
    /// </summary>
    /// <returns>The quaternion for CCF to CCI for this body.</returns>
    public doubleQuat GetCcf2Cci();

    /// <summary>
    /// Gets the rotation from the body's CCI to CCF.
    /// </summary>
    /// <returns>The quaternion for CCI to CCF for this astronomical body at J2000 epoch.</returns>
    public doubleQuat GetCci2Ccf();

    /// <summary>
    /// Gets the rotation from the body's CCF to CCI.
    /// </summary>
    /// <returns>The quaternion for CCF to CCI for this body.</returns>
    public doubleQuat GetCcf2Cci(UniverseTime gameTime);

    /// <summary>
    /// Gets the rotation from the body's CCI to CCF.
    /// </summary>
    /// <returns>The quaternion for CCI to CCF for this astronomical body.</returns>
    public doubleQuat GetCci2Ccf(UniverseTime gameTime);

    /// <summary>
    /// Gets the rotation from the body's CCE to ECLIPJ2000.
    /// </summary>
    /// <returns>The quaternion for CCE to ECLIPJ2000 for this astronomical body at J2000 epoch.</returns>
    public doubleQuat GetOrb2Cci();

    /// <summary>
    /// Gets the rotation from the body's CCE to ECLIPJ2000.
    /// </summary>
    /// <returns>The quaternion for CCE to ECLIPJ2000 for this astronomical body.</returns>
    public doubleQuat GetCci2Orb();

    /// <summary>
    /// Gets the rotation from the body's ECLIPJ2000 to CCE.
    /// </summary>
    /// <returns>The quaternion for ECLIPJ2000 to CCE for this astronomical body at J2000 epoch.</returns>
    public doubleQuat GetCci2Cce();

    /// <summary>
    /// Gets the rotation from the body's CCE to ECLIPJ2000.
    /// </summary>
    /// <returns>The quaternion for CCE to ECLIPJ2000 for this astronomical body.</returns>
    public doubleQuat GetCce2Cci();

    /// <summary>
    /// Gets the mass of this astronomical body in kg.
    /// </summary>
    double Mass { get; }

    /// <summary>
    /// Gets the rank of this astronomical body.
    /// </summary>
    uint Rank { get; }

    /// <summary>
    /// Gets the radius of this astronomical body, in metres, at its lowest point.
    /// </summary>
    double GetNearSurfaceRadius();

    /// <summary>
    /// Gets the maximum possible radius of this object's terrain - not any single point on this object but the furthest that any part of it can reach. -1 if no terrain.
    /// </summary>
    double MaxTerrainRadius { get; }

    /// <summary>
    /// Gets the minimum possible radius of this object's terrain - not any single point on this object but the closest that any part of it can be. -1 if no terrain.
    /// </summary>
    double MinTerrainRadius { get; }

    /// <summary>
    /// Gets the atmosphere radius, in metres, of this astronomical body.
    /// </summary>
    double GetAtmosphereRadius()
    {
        // Bodies without an atmosphere report 0, not MeanRadius.
        AtmosphereReference? atmosphere = GetAtmosphereReference();
        // Height is added to the mean radius, not to the local terrain.
        return atmosphere != null ? MeanRadius + atmosphere.Physical.Height : 0.0;
    }

    /// <summary>
    /// Gets the atmosphere of this astronomical body, or null if it has none.
    /// </summary>
    AtmosphereReference? GetAtmosphereReference();

    /// <summary>
    /// Gets the ocean of this astronomical body, or null if it has none.
    /// </summary>
    /// <returns></returns>
    OceanReference? GetOceanReference();

    /// <summary>
    /// Gets the RGBA SOI color of this object on the map.
    /// </summary>
    byte4 SoiColor { get; }

    /// <summary>
    /// Gets the SOI (sphere of influence, in metres) of this astronomical body.
    /// </summary>
    double SphereOfInfluence { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the sphere of influence of this astronomical body should be shown on the map.
    /// </summary>
    bool ShowSphereOfInfluence { get; set; }

    /// <summary>
    /// Calculates the longitude/latitude/altitude of the specified position, this is in body positions so relative to the body's CCE or CCF, but not the body's CCI about the parent.
    /// </summary>
    /// <param name="positionCcf">The position in metres in the body's CCF to be converted.</param>
    /// <returns>The latitude and longitude in degrees and altitude in metres.</returns>
    public double3 GetLlaFromCcf(double3 positionCcf)
    {
        // A position at the body's centre has no direction, so it returns all zeros instead of
        // dividing by zero.
        double radius = positionCcf.Length();
        if (MathEx.IsNearlyZero(radius))
            return double3.Zero;

        double3 unit = positionCcf / radius;

        // Altitude is measured from MeanRadius, so it can be negative over low terrain.
        double radialtitude = radius - MeanRadius;
        // Latitude comes from the Z component, so +Z is the north pole. Longitude from Atan2 lies
        // in (-180, 180]. For example, (0, 0, MeanRadius + 1000) gives latitude 90, longitude 0
        // and altitude 1000.
        double latitude = MathEx.SafeAsin(unit.Z) * (180.0 / Math.PI);
        double longitude = Math.Atan2(unit.Y, unit.X) * (180.0 / Math.PI);
        return new(latitude, longitude, radialtitude);
    }

    /// <summary>
    /// Gets this body's angular velocity.
    /// </summary>
    /// <returns>The angular velocity in radians per second.</returns>
    double GetAngularVelocity();

    /// <summary>
    /// The angular velocity of this body in CCE.
    /// </summary>
    /// <returns>The angular velocity at the current time in radians per second in CCE for this body.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetAngularVelocityCce() => GetAngularVelocityCci().Transform(GetCci2Cce());

    /// <summary>
    /// The angular velocity of this body in CCI.
    /// </summary>
    /// <returns>The angular velocity at the current time in radians per second in CCI for this body.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double3 GetAngularVelocityCci() => new(0, 0, GetAngularVelocity());

    /// <summary>
    /// Gets list of the bodies that are the children bodies of this astronomical body.
    /// </summary>
    List<IOrbiter> Children { get; }

    /// <summary>
    /// True if this body has at least one child (any body in any rank that orbits around this one).
    /// </summary>
    /// <returns></returns>
    bool HasChildren();

    /// <summary>
    /// The associated template for this body. Used during universe deserialization.
    /// </summary>
    AstronomicalTemplate BodyTemplate { get; }

    /// <summary>
    /// True if the toBody is a child of this body.
    /// </summary>
    /// <param name="toBody">The body to test for containment.</param>
    /// <returns>True if this body contains the specified body.</returns>
    public bool Contains(IOrbiter toBody)
    {
        // The search is depth-first over the whole subtree, not just direct children. A body with
        // no children returns false.
        foreach (IOrbiter body in Children)
        {
            // Bodies are matched by Hash, not by reference.
            if (body.Hash == toBody.Hash)
                return true;

            if (body is IParentBody parent && parent.Contains(toBody))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Updates the per-frame state of all the children of this body and their children.
    /// </summary>
    public void UpdatePerFrameDataTree()
    {
        // The parent is refreshed before any of its children, so each child's update runs after
        // its parent's for this frame.
        UpdatePerFrameData();
        foreach (IOrbiter child in Children)
        {
            // Child parents recurse so their own subtrees are refreshed as well.
            if (child is IParentBody parent)
            {
                parent.UpdatePerFrameDataTree();
            }
            else
            {
                child.UpdatePerFrameData();
            }
        }
    }
}
