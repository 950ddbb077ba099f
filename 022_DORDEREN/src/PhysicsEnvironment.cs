/*
 * Holds the environment a vehicle sees from its closest parent body: gravitation in bubble axes,
 * atmospheric pressure and density, terrain and ocean radii, and the immersed ocean volume and
 * surface area. SetClosestParent must run first, because it stores the parent and the radii and
 * ocean density that every other method reads. RecomputePositionalValues refreshes all values from
 * a parent-fixed position and finishes with RecomputeImmersion, which depends on the terrain and
 * ocean radii set just before it. ResetPositionalEnvironmentValues recomputes only gravitation and
 * zeroes the atmosphere, ocean and immersion values.
 */
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public struct PhysicsEnvironment
{
    /// <summary>
    /// Every method but SetClosestParent reads this without a null check, so SetClosestParent must
    /// be called before any of them.
    /// </summary>
    public IParentBody ClosestParent;
    public Radius PhysicsRadius;
    public Radius AtmosphereRadius;
    
    public double3 GravitationBub;
    public bool InPhysicsRadius;

    public float AtmosphericPressure;
    public float AtmosphericDensity;
    public float OceanDensity;

    public double TerrainRadius;
    public double OceanRadius;
    public double OceanVolume;
    public double OceanSurfaceArea;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetClosestParent(IParentBody closestParent)
    {
        ClosestParent = closestParent;
        // Sets the distance inside which RecomputePositionalValues samples terrain and ocean
        // heights.
        PhysicsRadius = new Radius(closestParent.GetNearSurfaceRadius());
        AtmosphereRadius = new Radius(closestParent.GetAtmosphereRadius());
        var oceanRef = closestParent.GetOceanReference();
        // A parent without an ocean gets a density of zero, and ComputeBuoyancyTimestep then
        // returns double.MaxValue, so no buoyancy limit is applied.
        OceanDensity = oceanRef != null ? (float)oceanRef.Density : 0f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double3 ComputeGravitationBub(UniverseTime time, IParentBody originParent, double3 positionBub)
    {
        // If the position is measured from a different parent, the vector Orbit.CciToCci gives for
        // the closest parent relative to the origin parent is added first, so gravitation is taken
        // about ClosestParent.
        if (!ReferenceEquals(originParent, ClosestParent))
        {
            Orbit.CciToCci(time, 
                ClosestParent, double3.Zero, double3.Zero,
                originParent, out double3 closestParent2OriginParent, out double3 _, out doubleQuat _);
            // C_origin = P_origin * C_closest,
            // We want B_origin, so we can let O_origin = P_origin
            // B = C - O = C - P_origin,
            // So we want B_origin = C_origin - P_origin!
            positionBub += closestParent2OriginParent;
        }

        var positionLengthSqr = positionBub.LengthSquared();

        // A position within about machine epsilon of the centre returns zero gravitation instead
        // of dividing by a zero length.
        if (MathEx.IsNearlyZero(positionLengthSqr, 2.220446049250313e-16))
            return double3.Zero;

        var positionLength = Math.Sqrt(positionLengthSqr);
        var positionDirBub = positionBub / positionLength;
        return ComputeGravitationBub(positionDirBub, positionLengthSqr);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    readonly double3 ComputeGravitationBub(double3 positionDirBub, double positionLengthSqr)
    {
        var mu = ClosestParent.Mu;
        // Inverse-square law, mu / r^2, pointing back toward the centre. Example: mu = 3.986e14
        // and r = 6.371e6 give r^2 of about 4.06e13 and about 9.82 m/s^2.
        return mu * -positionDirBub / positionLengthSqr;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly double ComputeGravitationMagnitude(double positionMagnitude)
    {
        var positionLengthSqr = positionMagnitude * positionMagnitude;
        var mu = ClosestParent.Mu;
        // Scalar form of the same law, without the near-zero check done by the vector form.
        return mu / positionLengthSqr;
    }

    public void RecomputePositionalValues(
        UniverseTime time, IParentBody originParent, double3 positionCcf,
        in VehicleProperties props)
    {
        GravitationBub = ComputeGravitationBub(time, originParent, positionCcf);
        
        var positionLengthCcfSqr = positionCcf.LengthSquared();
        
        var positionLengthCcf = Math.Sqrt(positionLengthCcfSqr);
        var positionDirCcf = positionCcf / positionLengthCcf;
        
        InPhysicsRadius = true;
        var meanRadius = ClosestParent.MeanRadius;
        // Clamping at zero makes a position below the mean radius read the atmosphere at the
        // surface.
        var altitude = Math.Max(positionLengthCcf - meanRadius, 0d);
        
        var atmosRef = ClosestParent.GetAtmosphereReference();
        // At or above the atmosphere's height, or with no atmosphere, pressure and density are set
        // to zero.
        if (atmosRef != null && altitude < atmosRef.Physical.Height)
        {
            AtmosphericPressure = (float)atmosRef.Physical.GetAtmosphericPressureAtAltitude(altitude);
            AtmosphericDensity = (float)atmosRef.Physical.GetAtmosphericDensityAtAltitude(altitude);
        }
        else
        {
            AtmosphericPressure = 0;
            AtmosphericDensity = 0;
        }

        // A parent that is not a Celestial has no terrain or ocean data, so the terrain sits at
        // the mean radius and there is no ocean.
        if (ClosestParent is not Celestial celestial)
        {
            TerrainRadius = meanRadius;
            OceanRadius = 0;
        }
        else if (meanRadius + altitude < PhysicsRadius)
        {
            // Only reached inside PhysicsRadius. Unless the altitude was clamped, meanRadius plus
            // altitude is simply the distance from the centre.
            var terrainHeight = celestial.GetTerrainHeightFromDirCcf(positionDirCcf, true);
            TerrainRadius = meanRadius + terrainHeight;
            var oceanRef = celestial.BodyTemplate.OceanReference;
            if (oceanRef != null)
            {
                // Uses the renderer's ocean height in this direction when a renderer exists, and
                // otherwise the ocean's fixed Level.
                var oceanRenderer = Program.GetOceanRenderer();
                OceanRadius = oceanRenderer != null
                    ? meanRadius + oceanRenderer.GetOceanHeightAtPositionCcf(celestial, positionDirCcf)
                    : meanRadius + (double)oceanRef.Level;
            }
            else
            {
                OceanRadius = 0;
            }
        }
        else
        {
            // Outside the physics radius both radii are zero, so RecomputeImmersion finds no ocean
            // above terrain and leaves immersion at zero.
            TerrainRadius = 0;
            OceanRadius = 0;
        }

        RecomputeImmersion(in props, positionCcf);
    }

    /// <summary>
    /// Treats the vehicle as its bounding sphere. The immersed share of volume and area grows
    /// linearly with how deep the sphere sits below the ocean radius, up to one full diameter.
    /// Example: r = 2 gives rr = 4, and an overlap of 1 gives v = 0.25, so 25% of TotalVolume and
    /// TotalSurfaceArea.
    /// </summary>
    void RecomputeImmersion(in VehicleProperties props, double3 positionCcf)
    {
        var r = props.ComputeBoundingSphereRadiusAsmb();
        var rr = 2f * r;
        
        double volume = 0, surfaceArea = 0;

        // An ocean surface at or below the terrain counts as no water, and the results stay zero.
        if (OceanRadius > TerrainRadius)
        {
            var positionMassCcf = positionCcf + double3.Unpack(props.MassToGeometryAsmb);
            // Distance of the sphere's lowest point from the centre: the centre of mass distance
            // minus the radius.
            var sphereDepth = positionMassCcf.Length() - r;
            var sphere2OceanOverlap = OceanRadius - sphereDepth;

            // The overlap can be at most the diameter of the sphere,
            // since the sphere diameter is its largest internal chord.
            sphere2OceanOverlap = Math.Min(sphere2OceanOverlap, rr);
            if (sphere2OceanOverlap > 0)
            {
                if (sphere2OceanOverlap >= rr)
                {
                    volume = props.TotalVolume;
                    surfaceArea = props.TotalSurfaceArea;
                }
                else
                {
                    var v = sphere2OceanOverlap / rr;
                    volume = v * props.TotalVolume;
                    surfaceArea = v * props.TotalSurfaceArea;
                }
            }
        }

        OceanVolume = volume;
        OceanSurfaceArea = surfaceArea;
    }

    public void ResetPositionalEnvironmentValues(
        UniverseTime time, IParentBody originParent, double3 positionCci, bool inPhysicsRadius)
    {
        // Only gravitation is recomputed. The other values are cleared, with the terrain put back
        // at the mean radius.
        GravitationBub = ComputeGravitationBub(time, originParent, positionCci);
        InPhysicsRadius = inPhysicsRadius;
        AtmosphericPressure = 0;
        AtmosphericDensity = 0;
        TerrainRadius = ClosestParent.MeanRadius;
        OceanRadius = 0;
        OceanVolume = 0;
        OceanSurfaceArea = 0;
    }
}
