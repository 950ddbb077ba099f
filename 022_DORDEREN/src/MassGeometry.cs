/*
 * Computes volume, centroid and per-unit-volume principal moments of inertia (PMI) for primitive
 * solids, then turns them into mass properties for parts. Revolved shapes go through one shared
 * routine, FromProfileMoments, which takes the sweep angle into account. Hollow shapes are built
 * as an outer solid minus an inner solid with the overloaded minus operator, which re-centres both
 * moment sets on the combined centroid. XML-loaded templates pick a shape, convert its volume to
 * mass through a material, density or fixed mass, and rotate and offset the result into assembly
 * coordinates. InertMass stores the combined result on a part and recomputes it when the part is
 * rescaled.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Serialization;
using Ellatix.Numerics;
using BepuUtilities;

namespace DORDEREN;

/// <summary>
/// Value type holding a volume, its centroid in the shape's PAF frame, and diagonal moments per
/// unit volume about that centroid. Because the moments are per unit volume, multiplying by any
/// mass gives the inertia, so geometry stays independent of density.
/// </summary>
public struct MassGeometry
{
    public const float FullTurn = float.Pi * 2.0f;

    /// <summary>
    /// Builds a fresh all-zero instance on each access; the operators return it when a combined
    /// volume vanishes.
    /// </summary>
    public static MassGeometry Zero => new MassGeometry
    {
        Volume = 0.0f,
        CentroidPaf = float3.Zero,
        MassSpecificPmi = float3.Zero
    };
    
    public required float Volume;
    public required float3 CentroidPaf;

    /// <summary>
    /// PMI of this volume around its own centroid, or mass-specific if you will
    /// </summary>
    public required float3 MassSpecificPmi;
    
    /// <summary>
    /// Merges two volumes. The volume adds, the centroid is the volume-weighted mean, and each PMI
    /// is first moved to the new centroid before a volume-weighted average. Example: volume 2 at
    /// x=0 plus volume 1 at x=3 gives volume 3 with centroid x=1; the second part is offset by -2
    /// along x, so its X moment gains 0 while its Y and Z moments each gain 4.
    /// </summary>
    public static MassGeometry operator +(MassGeometry a, MassGeometry b)
    {
        var volume = a.Volume + b.Volume;
        // Near-zero total volume returns Zero before any division by volume, so Zero + Zero stays
        // Zero instead of producing NaN.
        if (MathF.Abs(volume) <= MathEx.FloatEpsilon)
            return Zero;

        var compositeCentroid = (a.CentroidPaf * a.Volume + b.CentroidPaf * b.Volume) / volume;
        
        var aMassSpecificPmiAtComposite = a.GetMassSpecificPmiAtOffset(compositeCentroid - a.CentroidPaf);
        var bMassSpecificPmiAtComposite = b.GetMassSpecificPmiAtOffset(compositeCentroid - b.CentroidPaf);
        var compositePmi = (aMassSpecificPmiAtComposite * a.Volume + bMassSpecificPmiAtComposite * b.Volume) / volume;
        
        return new MassGeometry
        {
            Volume = volume,
            CentroidPaf = compositeCentroid,
            MassSpecificPmi = compositePmi
        };
    }

    /// <summary>
    /// Removes b from a, mirroring the plus operator with subtraction. Example: volume 8 at the
    /// origin minus volume 1 at x=1.75 gives volume 7 with centroid x=(0-1.75)/7=-0.25. Hollow
    /// shapes rely on this with b as the inner solid.
    /// </summary>
    public static MassGeometry operator -(MassGeometry a, MassGeometry b)
    {
        var volume = a.Volume - b.Volume;
        // Equal volumes, such as an inner solid identical to the outer one, return Zero instead of
        // dividing by zero.
        if (MathF.Abs(volume) <= MathEx.FloatEpsilon)
            return Zero;

        var compositeCentroid = (a.CentroidPaf * a.Volume - b.CentroidPaf * b.Volume) / volume;

        var aMassSpecificPmiAtComposite = a.GetMassSpecificPmiAtOffset(compositeCentroid - a.CentroidPaf);
        var bMassSpecificPmiAtComposite = b.GetMassSpecificPmiAtOffset(compositeCentroid - b.CentroidPaf);
        // Both moment sets are referred to the new centroid before subtracting, so the inner
        // solid's moments are removed about the same point as the outer's.
        var compositePmi = (aMassSpecificPmiAtComposite * a.Volume - bMassSpecificPmiAtComposite * b.Volume) / volume;
        
        return new MassGeometry
        {
            Volume = volume,
            CentroidPaf = compositeCentroid,
            MassSpecificPmi = compositePmi
        };
    }

    /// <summary>
    /// Parallel-axis shift of the diagonal moments only: each axis gains the squared offset along
    /// the other two axes. Example: offset (1,2,0) adds 4 to X, 1 to Y and 5 to Z. Cross terms are
    /// not produced.
    /// </summary>
    public readonly float3 GetMassSpecificPmiAtOffset(float3 offsetPaf)
    {
        var x = offsetPaf.X;
        var y = offsetPaf.Y;
        var z = offsetPaf.Z;

        var x2 = x * x;
        var y2 = y * y;
        var z2 = z * z;
        
        return new float3
        {
            X = MassSpecificPmi.X + y2 + z2,
            Y = MassSpecificPmi.Y + x2 + z2,
            Z = MassSpecificPmi.Z + x2 + y2
        };
    }

    /// <summary>
    /// Shared builder for every revolved shape. X is the axis of revolution: centroidX sits on it
    /// and the X moment is the axial one. The radiusSquared, radiusCubed and radiusFourth slots
    /// receive shape-specific profile quantities rather than plain powers; for a sphere they hold
    /// 4/3 r³, a constant times r⁴, and 16/15 r⁵. Volume is half the sweep times radiusSquared.
    /// </summary>
    private static MassGeometry FromProfileMoments(
        float sweepAngle,
        float radiusSquared,
        float radiusCubed,
        float radiusFourth,
        float centroidX,
        float axialSpread)
    {
        // Sweeps above a full turn count as a full turn, and negative sweeps as zero, which yields
        // zero volume.
        var normalizedSweep = float.Clamp(sweepAngle, 0.0f, FullTurn);
        var isFullTurn = normalizedSweep >= FullTurn;
        var halfSweep = 0.5f * normalizedSweep;
       
        // Both sin(a)/a factors are forced to 0 for a full turn, where the mass is symmetric about
        // X, and for a zero sweep, to avoid 0/0. Example for a half turn (pi): the centroid factor
        // is sin(pi/2)/(pi/2) ≈ 0.6366 and the PMI factor is sin(pi)/pi = 0.
        var swirlCentroidFactor = isFullTurn || halfSweep <= 0.0f ? 0.0f : MathF.Sin(halfSweep) / halfSweep;
        var swirlPmiFactor = isFullTurn || normalizedSweep <= 0.0f ? 0.0f : MathF.Sin(normalizedSweep) / normalizedSweep;

        // Returns empty geometry before the divisions by radiusSquared; zero-radius shapes and the
        // inner solids of fully filled hollow shapes land here.
        if (radiusSquared <= 0.0f)
            return new MassGeometry
            {
                Volume = 0.0f,
                CentroidPaf = float3.Zero,
                MassSpecificPmi = float3.Zero
            };

        // Partial sweeps push the centroid off the axis along Z. Example: half-turn solid cylinder
        // of radius 1, where radiusCubed/radiusSquared = r = 1: centroidZ = (4/6) × 0.6366 × 1 ≈
        // 0.424.
        var centroidZ = (4.0f / 6.0f) * swirlCentroidFactor * radiusCubed / radiusSquared;
        var centroidZSquared = centroidZ * centroidZ;
        // For a solid cylinder these are r²/2 about the axis and r²/4 as the transverse share.
        var radiusSquaredPmi = 0.5f * radiusFourth / radiusSquared;
        var radiusQuarticPmi = 0.25f * radiusFourth / radiusSquared;

        // An offset along Z affects only the X and Y moments, so only those two subtract
        // centroidZ² to move from the axis to the centroid. Example, full-turn sphere of radius 1:
        // Volume = 0.5·2π·4/3 ≈ 4.19, X = 0.5·(16/15)/(4/3) = 0.4, and Y = Z = 0.2 + 0.25·0.8 =
        // 0.4.
        return new MassGeometry
        {
            Volume = 0.5f * normalizedSweep * radiusSquared,
            CentroidPaf = new float3(centroidX, 0.0f, centroidZ),
            MassSpecificPmi = new float3
            {
                X = radiusSquaredPmi - centroidZSquared,
                Y = axialSpread + (1.0f + swirlPmiFactor) * radiusQuarticPmi - centroidZSquared,
                Z = axialSpread + (1.0f - swirlPmiFactor) * radiusQuarticPmi 
            }
        };
    }

    public static MassGeometry ComputeSolidSphere(float radius, float sweepAngle = FullTurn)
    {
        radius = float.Max(radius, 0.0f);
        var radiusSquared = radius * radius;
        var radiusCubed = radiusSquared * radius;

        // A sphere centred at the origin. The scaled r⁴ argument feeds only centroidZ, so it
        // matters only for partial sweeps; axialSpread is 0.2 r².
        return MassGeometry.FromProfileMoments(
            sweepAngle,
            4.0f / 3.0f * radiusCubed,
            1.1780972f * radiusSquared * radiusSquared,
            (16.0f / 15.0f) * radiusCubed * radiusSquared,
            0.0f,
            0.2f * radiusSquared);
    }

    public static MassGeometry ComputeHollowSphere(float radius, float wallThickness, float sweepAngle = FullTurn)
    {
        wallThickness = MathF.Max(wallThickness, 0.0f);
        // Raising radius to at least the wall thickness keeps innerRadius at or above 0. A wall as
        // thick as the radius makes the inner solid empty, and the result equals the solid sphere.
        radius = float.Max(radius, wallThickness);
        var innerRadius = radius - wallThickness;

        var outer = MassGeometry.ComputeSolidSphere(radius, sweepAngle);
        var inner = MassGeometry.ComputeSolidSphere(innerRadius, sweepAngle);
        return outer - inner;
    }

    public static MassGeometry ComputeSolidCylinder(float height, float radius, float sweepAngle = FullTurn)
    {
        var clampedRadius = float.Max(radius, 0.0f);
        var clampedHeight = float.Max(height, 0.0f);
        var radiusSquared = clampedRadius * clampedRadius;

        // Cylinder centred on x=0. Example: radius 1, height 2, full turn gives volume 2π, X =
        // 0.5, and Y = Z = 4/12 + 0.25 ≈ 0.583.
        return MassGeometry.FromProfileMoments(
            sweepAngle,
            radiusSquared * clampedHeight,
            radiusSquared * clampedRadius * clampedHeight,
            radiusSquared * radiusSquared * clampedHeight,
            0.0f,
            (1.0f / 12.0f) * clampedHeight * clampedHeight);
    }

    public static MassGeometry ComputeHollowOpenCylinder(float height, float radius, float wallThickness, float sweepAngle = FullTurn)
    {
        var outerRadius = float.Max(radius, 0.0f);
        // Keeps the inner radius between 0 and the outer radius. A wall thicker than the radius
        // gives a zero inner cylinder and thus a solid one.
        var innerRadius = outerRadius - float.Min(outerRadius, float.Max(wallThickness, 0.0f));
        var clampedHeight = float.Max(height, 0.0f);

        var outer = MassGeometry.ComputeSolidCylinder(clampedHeight, outerRadius, sweepAngle);
        var inner = MassGeometry.ComputeSolidCylinder(clampedHeight, innerRadius, sweepAngle);
        
        return outer - inner;
    }

    public static MassGeometry ComputeSolidCone(float height, float radius, float sweepAngle = FullTurn)
    {
        var clampedRadius = float.Max(radius, 0.0f);
        var clampedHeight = float.Max(height, 0.0f);
        var radiusSquared = clampedRadius * clampedRadius;

        // centroidX of h/4 places the base at x=0 and the apex at x=h. 3h²/80 is the transverse
        // spread about the centroid.
        return MassGeometry.FromProfileMoments(
            sweepAngle,
            radiusSquared * clampedHeight / 3.0f,
            radiusSquared * clampedRadius * clampedHeight / 4.0f,
            radiusSquared * radiusSquared * clampedHeight / 5.0f,
            clampedHeight / 4.0f,
            3.0f / 80.0f * clampedHeight * clampedHeight);
    }

    public static MassGeometry ComputeHollowOpenCone(float height, float radius, float wallThickness, float sweepAngle = FullTurn)
    {
        wallThickness = MathF.Max(wallThickness, 0.0f);
        height = MathF.Max(height, 0.0f);
        radius = MathF.Max(radius, 0.0f);

        var hypotenuse = MathF.Sqrt(height * height + radius * radius);
        // Converts the wall thickness normal to the slant surface into shifts of radius and
        // height. Example: h=3, r=4, t=0.3: hypotenuse 5, axialOffset 0.5, radialOffset 0.375, so
        // the inner cone is 2.625 high with radius 3.5, keeping the 4:3 ratio. Note that
        // axialOffset trims the radius and radialOffset trims the height.
        var axialOffset = height > 0.0f ? wallThickness * hypotenuse / height : wallThickness;
        var radialOffset = radius > 0.0f ? wallThickness * hypotenuse / radius : wallThickness;

        // Outer dimensions are raised to the offsets so the inner cone's height and radius cannot
        // go negative.
        var outerRadius = float.Max(radius, axialOffset);
        var outerHeight = float.Max(height, radialOffset);

        var outer = MassGeometry.ComputeSolidCone(
            outerHeight,
            outerRadius,
            sweepAngle);

        var inner = MassGeometry.ComputeSolidCone(
            outerHeight - radialOffset,
            outerRadius - axialOffset,
            sweepAngle);

        return outer - inner;
    }

    public static MassGeometry ComputeSolidTruncatedCone(float height, float radiusBase, float radiusTop, float sweepAngle = FullTurn)
    {
        radiusTop = MathF.Max(radiusTop, 0.0f);
        // A top wider than the base raises the base to the top radius, so the equal-radius branch
        // builds a cylinder of radiusTop.
        radiusBase = MathF.Max(radiusBase, radiusTop);
        height = MathF.Max(height, 0.0f);

        // Equal radii make a cylinder. It is moved so that its base sits at x = 0.
        if (radiusBase <= radiusTop)
        {
            var cylinder = MassGeometry.ComputeSolidCylinder(height, radiusBase, sweepAngle);
            cylinder.CentroidPaf.X += 0.5f * height;
            return cylinder;
        }
        
        // Extends the frustum to a full cone and cuts off its tip. Example: h=2, rb=3, rt=1: slope
        // 1, virtualHeight 3; the tip cone is 1 high with radius 1.
        var slope = height 
                    / (radiusBase - radiusTop);
        var virtualHeight = slope * radiusBase;

        var topMass = MassGeometry.ComputeSolidCone(
            virtualHeight,
            radiusBase,
            sweepAngle);

        var baseMass = MassGeometry.ComputeSolidCone(
            virtualHeight - height,
            radiusTop,
            sweepAngle);
        
        // The tip cone is built with its base at x=0, so shifting by height moves it to the
        // frustum top. In the example its centroid goes from 0.25 to 2.25.
        baseMass.CentroidPaf.X += height;
        return topMass - baseMass;
    }

    public static MassGeometry ComputeHollowOpenTruncatedCone(float height, float radiusBase, float radiusTop, float wallThickness,
        float sweepAngle = FullTurn)
    {
        wallThickness = MathF.Max(wallThickness, 0.0f);
        height = MathF.Max(height, 0.0f);
        radiusTop = MathF.Max(radiusTop, 0.0f);
        radiusBase = MathF.Max(radiusBase, radiusTop);
        
        var deltaR = radiusBase - radiusTop;
        // Offset of the radii that gives the requested wall thickness normal to the slant.
        // Example: h=4, rb=5, rt=2, t=0.8: slant 5, offset 0.8·5/4 = 1.0.
        var axialOffset = height > 0.0f ? wallThickness * MathF.Sqrt(height * height + deltaR * deltaR) / height : wallThickness;
        // Raising the top radius to at least the offset keeps the inner top radius non-negative;
        // the base radius is then kept at least the top radius.
        var topRadiusPost = float.Max(radiusTop, axialOffset);
        var baseRadiusPost = float.Max(radiusBase, topRadiusPost);

        // Inner frustum radii; in the example these are 1 at the top and 4 at the base, at the
        // same height as the outer frustum.
        var topRadiusPre = topRadiusPost - axialOffset;
        var baseRadiusPre = baseRadiusPost - axialOffset;

        var outer = MassGeometry.ComputeSolidTruncatedCone(
            height,
            baseRadiusPost,
            topRadiusPost,
            sweepAngle);

        var inner = MassGeometry.ComputeSolidTruncatedCone(
            height,
            baseRadiusPre,
            topRadiusPre,
            sweepAngle);

        return outer - inner;
    }

    public static MassGeometry ComputeSolidSemiEllipsoid(float height, float radius, float sweepAngle = FullTurn)
    {
        var clampedRadius = float.Max(radius, 0.0f);
        var clampedHeight = float.Max(height, 0.0f);
        var radiusSquared = clampedRadius * clampedRadius;

        // Base at x=0 with its centroid at 3h/8. A full turn gives volume 0.5·2π·(2/3)r²h =
        // (2/3)πr²h.
        return MassGeometry.FromProfileMoments(
            sweepAngle,
            (2.0f / 3.0f) * radiusSquared * clampedHeight,
            0.5890486f * radiusSquared * clampedRadius * clampedHeight,
            (8.0f / 15.0f) * radiusSquared * radiusSquared * clampedHeight,
            3.0f / 8.0f * clampedHeight,
            19.0f / 320.0f * clampedHeight * clampedHeight);
    }

    public static MassGeometry ComputeSolidOgive(float height, float radius, float sweepAngle = FullTurn)
    {
        var radius0 = MathF.Max(radius, 0.0f);
        // The height is kept at least the radius, the range the ogive formulas below are evaluated
        // on.
        var height0 = MathF.Max(height, radius0);
        
        // rho is the arc radius satisfying rho² = h² + (rho - r)², so rho0 = rho - r is the arc
        // centre's distance from the axis. Example: r=1, h=3 gives rho=5 and rho0=4. A zero radius
        // sets rho to 0 instead of dividing by zero.
        var rho = radius0 > 0.0f
            ? (radius0 * radius0 + height0 * height0) / (2.0f * radius0)
            : 0.0f;
        var rho0 = rho - radius0;

        var rho2 = rho * rho;
        var rho03 = rho0 * rho0;
        var height2 = height0 * height0;
        // The argument is capped at 1 so rounding cannot push Asin out of its domain.
        var theta = rho > 0.0f ? MathF.Asin(float.Min(height0 / rho, 1.0f)) : 0.0f;
        
        // zeroth moments
        var m1 = height0 * rho0 / 2.0f + rho2 / 2.0f * theta;
        
        // first moments
        var m20 = (rho2 * rho - rho03 * rho0) / 3.0f;
        var m21 = height0 / 8.0f * (2.0f * height2 - rho2) * rho0 + rho2 * rho2 / 8.0f * theta;
        
        // second moments
        var m30 = height0 / 8.0f * (5.0f * rho2 - 2.0f * height2) * rho0 + 3.0f * rho2 * rho2 / 8.0f * theta;
        var m31 = rho2 * height0 - height2 * height0 / 3.0f;
        var m32 = m31 + rho03 * height0 - 2.0f * rho0 * m1;
        var m33 = rho2 * height2 / 2.0f - height2 * height2 / 4.0f + rho03 * height2 / 2.0f - 2.0f * rho0 * m20;
        
        // third moments
        var m40 = rho2 * height2 * height0 / 3.0f - height2 * height2 * height0 / 5.0f + rho03 * height2 * height0 / 3.0f - 2.0f * rho0 * m21;
        var m41 = m30 - 3.0f * rho0 * m31 + 3.0f * rho03 * m1 - rho03 * rho0 * height0;
        var m42 = rho2 * rho2 * height0 - 2.0f * rho2 * height2 * height0 / 3.0f + height2 * height2 * height0 / 5.0f - 4.0f * rho0 * m30 + 6.0f * rho03 * m31 - 4.0f * rho03 * rho0 * m1 + rho03 * rho03 * height0;

        // A zero radius leaves rho and rho0 at 0, making m32 = -h³/3 ≤ 0, so this returns empty
        // geometry.
        if (m32 <= 0.0f)
            return new MassGeometry
            {
                Volume = 0.0f,
                CentroidPaf = float3.Zero,
                MassSpecificPmi = float3.Zero
            };

        // m32, m41 and m42 fill the slots that a sphere fills with scaled powers of r. The
        // centroid and axial spread come from the ratios m33/m32 and m40/m32 minus the centroid
        // squared.
        var centroid = m33 / m32;
        var pmiX = m40 / m32 - centroid * centroid;
        return MassGeometry.FromProfileMoments(sweepAngle, m32, m41, m42, centroid, pmiX);
    }

    public static MassGeometry ComputeHollowOpenOgive(float height, float radius, float wallThickness, float sweepAngle = FullTurn)
    {
        wallThickness = MathF.Max(wallThickness, 0.0f);
        var radius0 = float.Max(radius, wallThickness);
        var height0 = float.Max(height, radius0);
        var rho = (radius0 * radius0 + height0 * height0) / (2.0f * radius0);
        var rho0 = rho - radius0;
        
        // The inner ogive shares the arc centre at rho0 with a radius shrunk by the wall. Keeping
        // rho1 ≥ rho0 keeps radius1 and the square-root argument non-negative.
        var rho1 = MathF.Max(rho - wallThickness, rho0);
        var radius1 = rho1 - rho0;
        // Example: r=1, h=3, t=0.5: rho=5, rho0=4, rho1=4.5, radius1=0.5, and height1 =
        // sqrt(20.25-16) ≈ 2.06.
        var height1 = MathF.Sqrt(rho1 * rho1 - rho0 * rho0);

        var outer = MassGeometry.ComputeSolidOgive(height0, radius0, sweepAngle);
        var inner = MassGeometry.ComputeSolidOgive(height1, radius1, sweepAngle);
        
        return outer - inner;
    }

    public static MassGeometry ComputeHollowOpenSemiEllipsoid(float height, float radius, float wallThickness, float sweepAngle = FullTurn)
    {
        wallThickness = float.Max(wallThickness, 0.0f);
        height = float.Max(height, 0.0f);
        radius = float.Max(radius, 0.0f);
        var surfaceArea = FullTurn * MathF.Pow((MathF.Pow(radius * radius, 16075.0f / 10000.0f)
                                                + 2 * MathF.Pow(radius * height, 16075.0f / 10000.0f)) / 3.0f, 
            622084.0f / 1000000.0f);
        var totalSurfaceArea = 2.0943952f * (radius * radius + 2.0f * radius * height);
        // Scales the wall by the ratio of the two area expressions and subtracts that one offset
        // from both height and radius. When both are zero, the offset falls back to the wall
        // thickness.
        var offsetForEqualMinerMargin = totalSurfaceArea > 0.0f ? wallThickness * surfaceArea / totalSurfaceArea : wallThickness;
        // Raising both dimensions to the offset keeps the inner semi-ellipsoid's dimensions
        // non-negative.
        var postHeight = float.Max(height, offsetForEqualMinerMargin);
        var postRadius = float.Max(radius, offsetForEqualMinerMargin);
        var outer = MassGeometry.ComputeSolidSemiEllipsoid(postHeight, postRadius, sweepAngle);
        var inner = MassGeometry.ComputeSolidSemiEllipsoid(postHeight - offsetForEqualMinerMargin, postRadius - offsetForEqualMinerMargin, sweepAngle);
        return outer - inner;
    }

    public static MassGeometry ComputeSolidCuboid(float lengthX, float lengthY, float lengthZ)
    {
        lengthX = MathF.Max(lengthX, 0.0f);
        lengthY = MathF.Max(lengthY, 0.0f);
        lengthZ = MathF.Max(lengthZ, 0.0f);
        var lengthX2 = lengthX * lengthX;
        var lengthY2 = lengthY * lengthY;
        var lengthZ2 = lengthZ * lengthZ;
        var volume = lengthX * lengthY * lengthZ;
        // Box centred at the origin with no sweep. Example: 1×2×3 gives volume 6 and X = (4+9)/12
        // = 13/12.
        return new MassGeometry
        {
            Volume = volume,
            CentroidPaf = float3.Zero,
            MassSpecificPmi = new float3
            {
                X = (1.0f / 12.0f) * (lengthY2 + lengthZ2),
                Y = (1.0f / 12.0f) * (lengthX2 + lengthZ2),
                Z = (1.0f / 12.0f) * (lengthX2 + lengthY2)
            }
        };
    }

    public static MassGeometry ComputeHollowCuboid(float lengthX, float lengthY, float lengthZ, float wallThickness)
    {
        wallThickness = MathF.Max(wallThickness, 0.0f);
        var offset = 2 * wallThickness;
        // Each side must fit two walls, so the inner box cannot have negative sides. Example: a
        // unit cube with a 0.1 wall leaves a 0.8 cube, giving volume 1 - 0.512 = 0.488.
        lengthX = MathF.Max(lengthX, offset);
        lengthY = MathF.Max(lengthY, offset);
        lengthZ = MathF.Max(lengthZ, offset);
        var preOuterMass = MassGeometry.ComputeSolidCuboid(lengthX, lengthY, lengthZ);
        var preInnerMass = MassGeometry.ComputeSolidCuboid(lengthX - offset, lengthY - offset, lengthZ - offset);
        return preOuterMass - preInnerMass;
    }
}

/// <summary>
/// Adds all inert masses to a part.
/// </summary>
public partial class InertMass : Module<InertMass>, IDisposable, IRescale
{
    /// <summary>
    /// Combined inert mass of the parent part in assembly coordinates; written on creation and on
    /// every rescale.
    /// </summary>
    public required OffsetMassProperties MassPropertiesAsmb;

    public void SetScale(in ScaleFactors scale)
    {
        // Rebuilds the total from the parent's data at the new scale, ignoring the count returned
        // through out.
        MassPropertiesAsmb = ComputeTotalAsmb(Parent, in scale, out var _);
    }

    /// <summary>
    /// Applies a uniform scale factor for mass, volume, and moments of inertia to a template.
    /// </summary>
    public static OffsetMassProperties Rescale(in OffsetMassProperties authored, in ScaleFactors scale)
    {
        // The offset goes through the scale's own offset rule, mass is multiplied by the volume
        // factor, and inertia by the inertia factor, each narrowed from double to float.
        return new OffsetMassProperties
        {
            Offset = scale.ScaleOffset(authored.Offset),
            Props = new MassProperties
            {
                Mass = authored.Props.Mass * (float)scale.Volume,
                Inertia = authored.Props.Inertia.Scale((float)scale.Inertia)
            }
        };
    }
    
    /// <summary>
    /// Returns the part's existing component, or creates one.
    /// </summary>
    public static InertMass GetOrCreate(Part part)
    {
        var existing = part.InertMass;
        if (existing != null)
            return existing;

        var created = new InertMass
        {
            Parent = part,
            MassPropertiesAsmb = OffsetMassProperties.Zero
        };

        // Registering in both Modules and the InertMass field lets the next call find it and skip
        // a duplicate.
        part.Modules.Add(created);
        part.InertMass = created;
        return created;
    }
    
    public static void CreateComponents(Part part, PartTemplate template, PartInstance _instance)
    {
        // sanity
        foreach (var massTemplate in template.InertMasses)
        {
            var massProperties = massTemplate.GetMassPropertiesAsmb();
            // Only logs non-finite results; nothing is removed, and the loop does not change what
            // is summed below.
            if (!(
                    float.IsFinite(massProperties.Props.Mass) 
                    && massProperties.Props.Inertia.IsFinite()
                    && float.IsFinite(massProperties.Offset.X)
                    && float.IsFinite(massProperties.Offset.Y)
                    && float.IsFinite(massProperties.Offset.Z)
                ))
            {
                Log.Error($"Non-finite mass properties from {massTemplate.GetType().Name} on part " +
                                 $"'{template.Id}': mass {massProperties.Props.Mass}, offset {massProperties.Offset}, " +
                                 $"pmi {massProperties.Props.Inertia.GetDiagonal()}");
            }
        }
        
        // The total is computed at a ScaleFactors built from 1.0.
        var postScale = new ScaleFactors(1.0d);
        var totalMassPropertiesAsmb = ComputeTotalAsmb(part, in postScale, out var found);
        // No contributing masses means no component is created at all.
        if (found == 0)
            return;
        
        var component = InertMass.GetOrCreate(part);
        component.MassPropertiesAsmb = totalMassPropertiesAsmb;
    }
}

/// <summary>
/// Mass-specific principal moments loaded as XML attributes, each defaulting to 1.0.
/// </summary>
public class InertiaTemplate : IDataReference
{
    [XmlAttribute] public double Ixx = 1.0;
    [XmlAttribute] public double Iyy = 1.0;
    [XmlAttribute] public double Izz = 1.0;

    public virtual bool IsValid()
    {
        return Ixx > 0.0
               && Iyy > 0.0
               && Izz > 0.0;
    }

    public virtual void OnDataLoad(Mod mod)
    {
        // Each non-positive moment is logged and reset to 1.0, so later tensor use gets positive
        // diagonals.
        ValidateMoment(ref Ixx, nameof(Ixx));
        ValidateMoment(ref Iyy, nameof(Iyy));
        ValidateMoment(ref Izz, nameof(Izz));

        static void ValidateMoment(ref double value, string name)
        {
            if (value <= 0.0)
            {
                Log.Error($"All principal moments of inertia must be > 0, got: {name}={value}");
                value = 1.0;
            }
        }
    }

    public float3 GetPrincipalMoments() => new((float)Ixx, (float)Iyy, (float)Izz);
    /// <summary>
    /// Diagonal tensor built from the three moments, with no products of inertia.
    /// </summary>
    public Symmetric3x3 GetInertiaTensor() => Symmetric3x3Ex.CreateFromDiagonal(GetPrincipalMoments());
}

/// <summary>
/// Base for templates placed in an assembly: a location plus an XYZ Euler rotation in radians from
/// the PAF frame to the assembly.
/// </summary>
public abstract class AsmbTransformTemplate : IDataReference
{
    /// <summary>
    /// Location of this mass in assembly coordinates.
    /// </summary>
    [XmlElement] public Vector3Reference LocationAsmb = new(double3.Zero);
    
    /// <summary>
    /// Rotation of PAF within assembly coordinates.
    /// </summary>
    [XmlElement] public Vector3Reference Paf2Asmb = new(double3.Zero);

    public floatQuat GetPaf2Asmb()
    {
        // The rotation is built in double precision, then packed into a float quaternion.
        var paf2Asmb = QuaternionEx.CreateFromXyzRadians((double3)Paf2Asmb);
        return floatQuat.Pack(ref paf2Asmb);
    }
    
    public virtual bool IsValid() => LocationAsmb.IsValid() && Paf2Asmb.IsValid();

    public virtual void OnDataLoad(Mod mod)
    {
        LocationAsmb.OnDataLoad(mod);
        Paf2Asmb.OnDataLoad(mod);
    }
}

public abstract class AsmbVolumetricMassTemplate : AsmbTransformTemplate
{
    [XmlElement] public MassReference Mass = new();
    [XmlElement] public DensityReference Density = new();
    [XmlElement] public SerializedReference Material = new();

    public override bool IsValid()
    {
        // Valid when the transform is valid and at least one of mass, density or material is
        // valid.
        return base.IsValid() 
               && (Mass.IsValid() || Density.IsValid() || Material.IsValid());
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        Mass.OnDataLoad(mod);
        Density.OnDataLoad(mod);
        Material.OnDataLoad(mod);
    }
    
    /// <summary>
    /// Priority is material, then density, then a fixed mass. Example: density 1000 and volume
    /// 0.002 give mass 2. A fixed Mass ignores the volume, and having none of the three throws.
    /// </summary>
    public float GetMassFromVolume(float volume)
    {
        // don't try to use the substance storage methods because we want to support perfect 
        // equality of GetStorageDensity() and GetDensity()/GetMass() ratios
        if (Material.IsValid())
        {
            var density = GetMaterialDensity();
            return (float)density * volume;
        }
        
        if (Density.IsValid())
        {
            return (float)(double)Density * volume;
        }

        if (Mass.IsValid())
        {
            return (float)(double)Mass;
        }

        throw new Exception("No material, density, or mass specified");
    }
    
    /// <summary>
    /// Returns the template material's storage density, in kg/m^3.
    /// Only incompressible materials (solid, liquid) are allowed.
    /// </summary>
    public float GetMaterialDensity()
    {
        // Looks up the substance phase; the lookup helper throws if it is missing. Only Solid and
        // Liquid storage densities are accepted; any other phase throws below.
        var substance = SubstanceLibrary.GetSubstancePhaseOrThrow(Material.Hash, Material.Id);

        if (substance is Solid solid)
            return solid.StorageDensity;

        if (substance is Liquid liquid)
            return liquid.StorageDensity;

        throw new Exception("Density for inert masses can only reference incompressible materials (solids, liquids). Got: " +
                            substance.Name);
    }
}

public abstract class AsmbMassTemplate : AsmbVolumetricMassTemplate
{
    public abstract OffsetMassProperties GetMassPropertiesPaf();

    /// <summary>
    /// Turns PAF-frame mass properties into assembly ones: the offset is rotated, then LocationAsmb
    /// is added; inertia is rotated, and mass passes through unchanged.
    /// </summary>
    public OffsetMassProperties GetMassPropertiesAsmb()
    {
        // Builds the same packed rotation that GetPaf2Asmb returns.
        var paf2AsmbDouble = QuaternionEx.CreateFromXyzRadians((double3)Paf2Asmb);
        var paf2Asmb = floatQuat.Pack(ref paf2AsmbDouble);
        
        var massPropsPaf = GetMassPropertiesPaf();

        return new OffsetMassProperties
        {
            Offset = (float3)LocationAsmb + massPropsPaf.Offset.Transform(paf2Asmb),
            Props = new MassProperties
            {
                Mass = massPropsPaf.Props.Mass,
                Inertia = massPropsPaf.Props.Inertia.Transform(paf2Asmb)
            }
        };
    }
}

/// <summary>
/// Used for custom mass. If you have a fully known moment of inertia, etc... This is what you want.
/// </summary>
public class CustomMassTemplate : AsmbMassTemplate
{
    [XmlElement] public InertiaTemplate MassSpecificInertia = new();

    /// <summary>
    /// Inertia is the mass-specific tensor times Mass. Example: mass 2 and Ixx 0.5 give 1.0. The
    /// offset is zero, so the mass sits at LocationAsmb.
    /// </summary>
    public override OffsetMassProperties GetMassPropertiesPaf()
    {
        var massSpecificInertia = MassSpecificInertia.GetInertiaTensor();
        var inertia = massSpecificInertia.Scale((float)(double)Mass);
        return new OffsetMassProperties
        {
            Offset = float3.Zero,
            Props = new MassProperties
            {
                Mass = (float)(double)Mass,
                Inertia = inertia
            }
        };
    }

    public override bool IsValid()
    {
        // Requires Mass itself; density or material alone are not enough here, because
        // GetMassPropertiesPaf reads Mass directly.
        return base.IsValid()
               && Mass.IsValid()
               && MassSpecificInertia.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        MassSpecificInertia.OnDataLoad(mod);

        // Runs after base loading so the loaded value is checked; a non-positive mass is logged
        // and replaced with 1.0.
        if ((double)Mass <= 0.0)
        {
            Log.Error($"Mass must be > 0, got: {Mass}");
            Mass = new MassReference(1.0);
        }
    }
}

/// <summary>
/// Base for templates that derive mass from a MassGeometry volume.
/// </summary>
public abstract class AsmbGeometricMassTemplate : AsmbMassTemplate
{
    public abstract MassGeometry GetMassGeometryPaf();

    public override OffsetMassProperties GetMassPropertiesPaf()
    {
        var massGeometry = GetMassGeometryPaf();
        // Example: a full-turn solid cylinder with r=1, h=2 and density 1000 has volume 2π ≈
        // 6.283, giving mass ≈ 6283 and axial inertia 0.5·6283 ≈ 3142.
        var mass = GetMassFromVolume(massGeometry.Volume);
        return new OffsetMassProperties
        {
            Offset = massGeometry.CentroidPaf,
            Props = new MassProperties
            {
                Mass = mass,
                Inertia = Symmetric3x3Ex.CreateFromDiagonal(massGeometry.MassSpecificPmi).Scale(mass)
            }
        };
    }
}

/// <summary>
/// Base for shapes swept around X; all of them reach FromProfileMoments through the solid shape
/// builders.
/// </summary>
public abstract class AsmbRevolvedMassTemplate : AsmbGeometricMassTemplate
{
    /// <summary>
    /// Sweep angle. If null, 360 degree sweep assumed.
    /// </summary>
    [XmlElement]
    public RadianReference? Sweep;

    protected abstract MassGeometry GetRevolvedGeometryPaf(float sweepAngle);

    public sealed override MassGeometry GetMassGeometryPaf()
    {
        // A missing Sweep means a full turn. Out-of-range values are clamped later by
        // FromProfileMoments, with negatives giving zero volume.
        return GetRevolvedGeometryPaf(Sweep == null ? MassGeometry.FullTurn : (float)Sweep.GetRadians());
    }

    public override bool IsValid()
    {
        // An absent Sweep is valid; a present one must validate.
        return base.IsValid() 
               && (Sweep == null || Sweep.IsValid());
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Sweep?.OnDataLoad(mod);
    }
}

/// <summary>
/// Solid sphere of the given radius, optionally swept.
/// </summary>
public class SolidSphereMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Radius = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Radius.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var radius = (float)(double)Radius;
        return MassGeometry.ComputeSolidSphere(radius, sweepAngle);
    }
}

/// <summary>
/// Sphere shell; a wall at least as thick as the radius yields a solid sphere.
/// </summary>
public class HollowSphereMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Radius = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Radius.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var radius = (float)(double)Radius;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowSphere(radius, wallThickness, sweepAngle);
    }
}

/// <summary>
/// Solid cylinder whose Length is passed as the height along X.
/// </summary>
public class SolidCylinderMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Length = new();
    [XmlElement] public DistanceReference Radius = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Length.IsValid()
               && Radius.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var length = (float)(double)Length;
        var radius = (float)(double)Radius;
        return MassGeometry.ComputeSolidCylinder(length, radius, sweepAngle);
    }
}

/// <summary>
/// Open cylindrical shell with an outer radius and a wall measured inward from it.
/// </summary>
public class HollowOpenCylinderMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Length = new();
    [XmlElement] public DistanceReference OuterRadius = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Length.IsValid()
               && OuterRadius.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        OuterRadius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var length = (float)(double)Length;
        var outerRadius = (float)(double)OuterRadius;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowOpenCylinder(length, outerRadius, wallThickness, sweepAngle);
    }
}

/// <summary>
/// Open semi-ellipsoid shell; Length is passed as the height.
/// </summary>
public class HollowOpenSemiEllipsoidMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Length = new();
    [XmlElement] public DistanceReference Radius = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Length.IsValid()
               && Radius.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var length = (float)(double)Length;
        var radius = (float)(double)Radius;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowOpenSemiEllipsoid(length, radius, wallThickness, sweepAngle);
    }
}

/// <summary>
/// Solid ogive; heights below the radius are raised to the radius when computed.
/// </summary>
public class SolidOgiveMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Height = new();
    [XmlElement] public DistanceReference Radius = new();

    public override bool IsValid()
    {
        return base.IsValid()
               && Height.IsValid()
               && Radius.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Height.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
    }
    
    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var height = (float)(double)Height;
        var radius = (float)(double)Radius;
        return MassGeometry.ComputeSolidOgive(height, radius, sweepAngle);
    }
}

/// <summary>
/// Ogive shell whose inner surface shares the outer arc's centre.
/// </summary>
public class HollowOpenOgiveMassTemplate : AsmbRevolvedMassTemplate
{
    [XmlElement] public DistanceReference Height = new();
    [XmlElement] public DistanceReference Radius = new();
    [XmlElement] public DistanceReference WallThickness = new();

    public override bool IsValid()
    {
        return base.IsValid() 
               && Height.IsValid() 
               && Radius.IsValid()
               && WallThickness.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        
        Height.OnDataLoad(mod);
        Radius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    protected override MassGeometry GetRevolvedGeometryPaf(float sweepAngle)
    {
        var height = (float)(double)Height;
        var radius = (float)(double)Radius;
        var wallThickness = (float)(double)WallThickness;
        return MassGeometry.ComputeHollowOpenOgive(height, radius, wallThickness, sweepAngle);
    }
}
