using System;
using MathNet.Numerics.Distributions;

namespace DORDEREN.Rendering.Rings.Rendering;

public class RingMeshesDistribution
{
    // Estimate the maximum number of viewable meshes withing a ring projection. The purpose is to provide bounds
    // on the number of instances of meshes and impostors that need to be allocated on the GPU.
    public static readonly double RingMeshesSizeDistributionMean      = 0.5;
    public static readonly double RingMeshesSizeDistributionDeviation = 0.5;
    /// <summary>
    /// A rock below this many pixels is not counted at all. Between this size and
    /// meshesMinScreenSize it counts as an impostor.
    /// </summary>
    public static readonly double RingMeshesCullingPixelSize          = 0.1;
    /// <summary>
    /// Sizes the buffers for the worst case, taking the largest per-FOV count over whole degrees
    /// from 15 to 120. ScreenHeight is read from the current game settings, so a resolution change
    /// needs a new call.
    /// </summary>
    public static void ComputeViewableInstances(
        double viewDistance, double ringThickness, double ringObjectSize, double aspectRatio,
        double objectDensityPerMeterCube, double meshesMinScreenSize,
        out int maxViewableMeshes, out int maxViewableImpostors
    ) {
        maxViewableMeshes    = 0;
        maxViewableImpostors = 0;

        double halfThickness = ringThickness * 0.5;
        // The circle cut from the view sphere never exceeds viewDistance in radius, so thickness
        // beyond viewDistance adds no visible volume.
        halfThickness = Math.Min(halfThickness, viewDistance);

        // Account for a supported range of FOVs
        for (int i = 15; i <= 120; ++i)
        {
            float fovRadians = Core.Angle.DegreesToRadians(i);

            // The distance at which the ring meshes may start to be culled
            double pixelCullingMaxViewDistance = GetMaxViewDistanceForPixelSize(
                RingMeshesCullingPixelSize, fovRadians, ringObjectSize,
                DORDEREN.GameSettings.Current.ScreenHeight, aspectRatio
            );
            // Slices run from the camera to the nearer of the culling distance and viewDistance.
            float startDistance = (float)Math.Min(pixelCullingMaxViewDistance, viewDistance);

            EstimateViewableMeshesAndImpostorsForFov(
                0, startDistance, viewDistance, fovRadians, (float)aspectRatio,
                (float)halfThickness, objectDensityPerMeterCube, meshesMinScreenSize, ringObjectSize,
                out int maxMeshes, out int maxImpostors
            );

            // Mesh and impostor maxima are taken independently, so they may come from different
            // FOVs.
            maxViewableMeshes = Math.Max(maxViewableMeshes, maxMeshes);
            maxViewableImpostors = Math.Max(maxViewableImpostors, maxImpostors);
        }
    }

    /// <summary>
    /// Sums expected rock counts over slices of the frustum. The return value counts every rock
    /// above the culling size. The outs split that into mesh and impostor counts, each rounded up
    /// on its own.
    /// </summary>
    private static int EstimateViewableMeshesAndImpostorsForFov
    (
        double startDistance, double endDistance, double viewDistance, double fovRadians, double aspectRatio,
        double ringHalfThickness, double meshesDensity, double meshesMinScreenSize, double ringObjectSize, 
        out int totalMeshInstances, out int totalImpostorInstances
    ) {
        // Split the view volume along the view direction
        // For each slice, compute its dimensions on the view plane
        // For each dimension, compute the intersection volume between the slice volume and the ring
        // Compute the intersection volume for every slice
        // Multiply the intersection density with the ring meshes density per meter on the x.y-view plane
        // Compute the maximum possible radius of a mesh rendered at the slice's start distance
        // Compute the probability that meshes have large enough radius for mesh/impostor rendering: p(r >= radius)
        // Compute the number of viewable meshes as p(r >= radius) * totalMeshesDensity
        // Compute the number of viewable impostors as p(r < radius) * totalMeshesDensity
        // Add to the total for the current fov 

        const int numSlices = 1024; // >= ScreenHeight for good practice
        // If start and end distances are equal, every slice has zero volume and all counts are 0.
        double stepDistance = (endDistance - startDistance) / numSlices;

        double totalViewableMeshes = 0;
        double totalMeshInstancesD = 0;
        double totalImpostorInstancesD = 0;
        totalMeshInstances = 0;
        totalImpostorInstances = 0;

        // Keeps a half-thickness of at least two object sizes so a very thin ring still holds
        // whole rocks. This can push it back above the caller's viewDistance cap.
        ringHalfThickness = Math.Max(ringHalfThickness, 2 * ringObjectSize);
        double screenHeight = DORDEREN.GameSettings.Current.ScreenHeight;

        for (int stepI = 0; stepI < numSlices; ++stepI)
        {
            // The distance from the center of the ring to the plane of the slice
            double sliceDistance = startDistance + (stepI + 1) * stepDistance;

            // The vertical half-extent of the slice rectangle
            double halfHeight = Math.Tan(fovRadians / 2) * sliceDistance;

            // The horizontal half-extent of the slice rectangle
            double halfWidth = halfHeight * aspectRatio;
            // Width is computed before this clamp, so only the height is limited by the ring
            // thickness.
            halfHeight = Math.Min(halfHeight, ringHalfThickness);

            // The radius of the ellipsoid representing the ring
            double ringCenter2dDistance = Math.Sqrt(Math.Max(viewDistance * viewDistance - sliceDistance * sliceDistance, 0));

            // The volume slice which lies inside the ring
            double intersectionArea = ComputeCircleRectangleIntersectionArea(
                ringCenter2dDistance, 2 * halfWidth, 2 * halfHeight
            );
            double sliceVolume            = intersectionArea * stepDistance;
            // Expected rock count in the slice: density per cubic metre times slice volume.
            double slicePopulationDensity = meshesDensity * sliceVolume;

            // The radius of a mesh on the ring's inside edge would provide a necessary condition for the minimum pixel size
            double meshMinimumRadiusImpostorThreshold = GetRadiusForPixelSizeAndDistance(
                RingMeshesCullingPixelSize, sliceDistance, fovRadians, screenHeight
            );
            // The radius of a mesh on the ring's inside edge necessary for a mesh to appear larger than 1 pixel on the screen
            double meshMinimumRadiusUseMesh = GetRadiusForPixelSizeAndDistance(
                meshesMinScreenSize, sliceDistance, fovRadians, screenHeight
            );

            // The fraction of meshes that are large enough to yield renderable impostors
            double p_superthreshold_impostor = GetProbabilitySizeGreaterThan(
                meshMinimumRadiusImpostorThreshold, ringObjectSize,
                RingMeshesSizeDistributionMean, RingMeshesSizeDistributionDeviation
            );
            // The fraction of meshes that are large enough to yield renderable mesh instances
            double p_superthreshold_mesh = GetProbabilitySizeGreaterThan(
                meshMinimumRadiusUseMesh, ringObjectSize,
                RingMeshesSizeDistributionMean, RingMeshesSizeDistributionDeviation
            );

            // The number of viewable meshes in the slice
            // The number of mesh instances in the slice
            // The number of impostor instances in the slice
            double numViewableMeshesInSlice   = slicePopulationDensity * p_superthreshold_impostor;
            double numMeshInstancesInSlice    = slicePopulationDensity * p_superthreshold_mesh;
            // Impostors are rocks above the culling size but below the mesh size. The difference
            // stays non-negative only while meshesMinScreenSize is at least
            // RingMeshesCullingPixelSize.
            double numImpostorInstancesInSlice = slicePopulationDensity * (p_superthreshold_impostor - p_superthreshold_mesh);

            totalViewableMeshes    += numViewableMeshesInSlice;
            totalMeshInstancesD    += numMeshInstancesInSlice;
            totalImpostorInstancesD += numImpostorInstancesInSlice;
        }

        // Rounding up reserves a slot for any fractional expected count.
        totalMeshInstances    = (int)Math.Ceiling(totalMeshInstancesD);
        totalImpostorInstances = (int)Math.Ceiling(totalImpostorInstancesD);
        return (int)Math.Ceiling(totalViewableMeshes);
    }

    /// <summary>
    /// Rock size is a normal variable in units of objectSize, and this returns P(size &gt;=
    /// threshold). A threshold of 0.5·objectSize gives z = 0 and p = 0.5. A threshold of 0 gives z
    /// = -1 and p ≈ 0.84.
    /// </summary>
    private static double GetProbabilitySizeGreaterThan
    (
        double threshold, double objectSize, double gaussianMean, double gaussianSigma
    ) {
        // Object sizes are normal random variables
        // ObjectSize = NormalRv(mean, deviation)
        // Convert threshold to 'units of objectSize'
        threshold /= objectSize;

        // Sizes at or above objectSize are treated as absent, so the normal tail beyond it is
        // dropped.
        if (threshold >= 1.0)
            return 0.0;

        // Compute the probability that the ring mesh radius >= threshold
        // First transform to Z-space
        double normalRv = (threshold - gaussianMean) / gaussianSigma;

        // The probability of being greater than the threshold
        double p = 1.0 - Normal.CDF(0.0, 1.0, normalRv);
        return Math.Clamp(p, 0.0, 1.0);
    }

    /// <summary>
    /// Radius that spans pixelSize pixels at a given depth: r = distance · (pixelSize /
    /// (screenHeight/2)) · tan(fov/2). With a 90° FOV and a 1000-pixel screen, 1 pixel at 500 m
    /// gives r = 1.
    /// </summary>
    private static double GetRadiusForPixelSizeAndDistance(double pixelSize, double distance, double fovRadians, double screenHeight)
    {
        double halfHeight = Math.Tan(fovRadians * 0.5);
        double focalLength = 1 / halfHeight;

        double screenHalfHeight     = screenHeight * 0.5;
        double pixelSizeInProjection = pixelSize / screenHalfHeight;

        // Using the pinhole camera model: Radius = Distance x PixelSizeInProjection / FocalLength
        return distance * pixelSizeInProjection / focalLength;
    }
    
    /// <summary>
    /// Inverse of GetRadiusForPixelSizeAndDistance: finds the depth at which objectRadius shrinks
    /// to pixelSize, then scales it out to a frustum corner.
    /// </summary>
    private static double GetMaxViewDistanceForPixelSize(double pixelSize, double fovRadians, double objectRadius, double screenHeight, double aspectRatio)
    {
        double halfHeight = Math.Tan(fovRadians * 0.5);
        double focalLength = 1.0 / halfHeight;

        double screenHalfHeight     = screenHeight * 0.5;
        double pixelSizeInProjection = pixelSize / screenHalfHeight;

        double distance = focalLength * objectRadius / pixelSizeInProjection;
        double invFocal = 1.0 / focalLength;
        double x = invFocal * aspectRatio;
        // With t = tan(fov/2), the result is depth · sqrt(1 + t² + (t·aspect)²). For a 90° FOV,
        // aspect 1, a 1000-pixel screen, pixel size 0.1 and radius 1, the depth is 5000 and the
        // result ≈ 8660.
        double distUnitIntoRadians = 1.0 / Math.Sqrt(1.0 + invFocal * invFocal + x * x);
        return distance / distUnitIntoRadians;
    }

    /// <summary>
    /// Area shared by a circle of radius r and a w × h rectangle with the same centre. Any
    /// non-positive input gives 0.
    /// </summary>
    private static double ComputeCircleRectangleIntersectionArea(double r, double w, double h)
    {
        if (r <= 0 || w <= 0 || h <= 0)
            return 0.0;

        double halfW = 0.5 * w;
        double halfH = 0.5 * h;
        double radiusSquared = r * r;

        // Rectangle completely inside circle?
        if ((halfW * halfW + halfH * halfH) <= radiusSquared)
        {
            return w * h;
        }

        // Circle completely inside rectangle?
        if (halfW >= r && halfH >= r)
        {
            return Math.PI * radiusSquared;
        }

        // Partial overlap — general analytic formula
        // Area = sum of circular segments subtracted from rectangle

        // Integrate horizontally
        // Top half of circle: y from h/2 to r, x from leftBound to rightBound
        // Bottom half similarly

        // Half width of rectangle, but limited by circle
        double halfWeff = Math.Min(halfW, r);

        // Handle cases where rectangle's height exceeds circle's diameter partially
        if (halfH >= r)
        {
            // Rectangle taller than circle
            // Integrate horizontally across the rectangle, using circle segment boundaries
            double y = Math.Sqrt(Math.Max(0, radiusSquared - halfWeff * halfWeff));
            // Circle clipped to the band |x| <= a with a = halfWeff: 2·(a·sqrt(r² − a²) +
            // r²·asin(a/r)). With a = r this is π·r².
            return 2.0 * (halfWeff * y + radiusSquared * SafeAsin(halfWeff / r));
        }
        else
        {
            // Rectangle shorter than circle
            // Integrate vertically, using circle segment boundaries
            double y = Math.Sqrt(Math.Max(0, radiusSquared - halfH * halfH));
            // y is the circle's half-width at the rectangle's top edge. If it reaches halfWeff,
            // the corners lie inside the circle.
            if (y >= halfWeff)
            {
                // Circle covers whole rectangle
                return 4.0 * halfH * halfWeff;
            }
            else
            {
                // Circle overlaps width only partially
                double areaTopBottom = 2.0 * halfH * y;
                double areaSides = 2.0 * halfWeff * Math.Sqrt(Math.Max(0, radiusSquared - halfWeff * halfWeff));
                double circularSegments = 2.0 * radiusSquared * (SafeAsin(halfWeff / r) - SafeAsin(y / r));
                // Adds the full-height strip |x| <= y and the side caps for y < |x| <= halfWeff.
                // The strip's 4·halfH·y and the caps' −2·y·halfH combine into areaTopBottom.
                return areaTopBottom + areaSides + circularSegments;
            }
        }
    }

    /// <summary>
    /// Clamps to ±π/2, so an argument rounded just past ±1 gives a finite angle instead of
    /// Math.Asin's NaN.
    /// </summary>
    private static double SafeAsin(double value)
    {
        if (value <= -1.0) return -Math.PI / 2;
        if (value >= 1.0) return Math.PI / 2;
        return Math.Asin(value);
    }
}
