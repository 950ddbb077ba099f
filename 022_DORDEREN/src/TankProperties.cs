using System;
using System.Xml.Serialization;
using Ellatix.Numerics;
using MathNet.Numerics;

namespace DORDEREN;

/// <summary>
/// A tank's structure mass in assembly space, and the volume and per-unit-mass inertia of what it
/// stores.
/// </summary>
public struct TankProperties
{
    public required OffsetMassProperties Structure;
    public required float StorageVolume;
    public required BepuUtilities.Symmetric3x3 StorageMassSpecificInertia;
}

public struct TankGeometry
{
    public required MassGeometry Structure;
    public required MassGeometry Storage;

    /// <summary>
    /// Clamping wall thickness to zero or more and radius to at least the wall keeps storageRadius
    /// non-negative. For example, radius 1 with wall 0.05 leaves 0.95 for storage. Tau is one full
    /// turn.
    /// </summary>
    public static TankGeometry ComputeSphericalTank(float radius, float wallThickness)
    {
        wallThickness = MathF.Max(wallThickness, 0);
        radius = float.Max(radius, wallThickness);
        var storageRadius = radius - wallThickness;

        var structure = MassGeometry.ComputeHollowSphere(radius, wallThickness, MathF.Tau);
        var storage = MassGeometry.ComputeSolidSphere(storageRadius, MathF.Tau);

        return new TankGeometry { Structure = structure, Storage = storage };
    }

    public static TankGeometry ComputeCylindricalTank(
        float length,
        float domeHeight,
        float radius,
        float wallThickness)
    {
        // Dome height is clamped to at least wall thickness, since negative height is unphysical.
        // Radius is clamped to at least wall thickness, since radius beyond half the length is unphysical.
        // Length is clamped to twice the dome height, since dome height beyond half the total length is unphysical.
        // Wall thickness is clamped to at least zero, since negative wall thickness is unphysical.
        // The clamps are ordered such that the final values satisfy all constraints.
        wallThickness = MathF.Max(wallThickness, 0);
        domeHeight = MathF.Max(domeHeight, wallThickness);
        length = MathF.Max(length, 2 * domeHeight);
        radius = MathF.Max(radius, wallThickness);

        // The clamps keep this at zero or more. A length of 1 with dome height 0.7 grows to 1.4,
        // which leaves no straight section.
        var cylinderLength = length - 2 * domeHeight;

        // Structural mass geometry.
        var structuralCylinder = MassGeometry.ComputeHollowOpenCylinder(
            cylinderLength,
            radius,
            wallThickness,
            MathF.Tau);
        var structuralDome = MassGeometry.ComputeHollowOpenSemiEllipsoid(
            domeHeight,
            radius,
            wallThickness,
            MathF.Tau);
        // The tank axis is X. The fore dome sits past the +X end of the straight section, so its
        // centroid moves out by half the cylinder length.
        var structuralForeDome = structuralDome;
        structuralForeDome.CentroidPaf.X += 0.5f * cylinderLength;
        var structuralAftDome = structuralDome;
        // The aft dome's centroid is mirrored to -X before the same shift. With cylinder length 2
        // and a dome centroid at 0.3, the domes land at +1.3 and -1.3. Mirroring across the YZ
        // plane leaves diagonal moments unchanged, so only the centroid is moved.
        structuralAftDome.CentroidPaf.X = -structuralAftDome.CentroidPaf.X - 0.5f * cylinderLength;

        // The wall is taken off both the radius and the dome height to size the inner cavity.
        var storageRadius = radius - wallThickness;
        var storageHeight = domeHeight - wallThickness;

        // Storage mass geometry.
        var storageCylinder = MassGeometry.ComputeSolidCylinder(
            cylinderLength,
            storageRadius,
            MathF.Tau);
        var storageDome = MassGeometry.ComputeSolidSemiEllipsoid(
            storageHeight,
            storageRadius,
            MathF.Tau);
        var storageForeDome = storageDome;
        storageForeDome.CentroidPaf.X += 0.5f * cylinderLength;
        var storageAftDome = storageDome;
        storageAftDome.CentroidPaf.X = -storageAftDome.CentroidPaf.X - 0.5f * cylinderLength;

        var structure = structuralCylinder + structuralForeDome + structuralAftDome;
        var storage = storageCylinder + storageForeDome + storageAftDome;

        return new TankGeometry { Structure = structure, Storage = storage };
    }

    /// <summary>
    /// A tank along X whose straight section is a frustum from the base radius (at -X) to the top
    /// radius (at +X), closed by a semi-ellipsoidal dome of its own height at each end. The clamps
    /// follow the cylindrical tank's: the wall is at least zero, radii and dome heights at least
    /// the wall, and the length at least the two domes. The storage is the frustum's cavity (the
    /// solid frustum less its wall) and the domes' inner ellipsoids.
    /// </summary>
    public static TankGeometry ComputeConicalTank(
        float length,
        float radiusBase,
        float radiusTop,
        float domeHeightBase,
        float domeHeightTop,
        float wallThickness)
    {
        wallThickness = MathF.Max(wallThickness, 0);
        radiusBase = MathF.Max(radiusBase, wallThickness);
        radiusTop = MathF.Max(radiusTop, wallThickness);
        domeHeightBase = MathF.Max(domeHeightBase, wallThickness);
        domeHeightTop = MathF.Max(domeHeightTop, wallThickness);
        length = MathF.Max(length, domeHeightBase + domeHeightTop);

        var frustumLength = length - domeHeightBase - domeHeightTop;

        var structuralFrustum = ComputeCentredFrustum(frustumLength, radiusBase, radiusTop, wallThickness);
        var solidFrustum = ComputeCentredFrustum(frustumLength, radiusBase, radiusTop, null);
        var storageFrustum = solidFrustum - structuralFrustum;

        // The top dome sits past the +X end; the base dome is mirrored to -X, as for the
        // cylindrical tank.
        var structuralTopDome = MassGeometry.ComputeHollowOpenSemiEllipsoid(domeHeightTop, radiusTop, wallThickness, MathF.Tau);
        structuralTopDome.CentroidPaf.X += 0.5f * frustumLength;
        var structuralBaseDome = MassGeometry.ComputeHollowOpenSemiEllipsoid(domeHeightBase, radiusBase, wallThickness, MathF.Tau);
        structuralBaseDome.CentroidPaf.X = -structuralBaseDome.CentroidPaf.X - 0.5f * frustumLength;

        var storageTopDome = MassGeometry.ComputeSolidSemiEllipsoid(domeHeightTop - wallThickness, radiusTop - wallThickness, MathF.Tau);
        storageTopDome.CentroidPaf.X += 0.5f * frustumLength;
        var storageBaseDome = MassGeometry.ComputeSolidSemiEllipsoid(domeHeightBase - wallThickness, radiusBase - wallThickness, MathF.Tau);
        storageBaseDome.CentroidPaf.X = -storageBaseDome.CentroidPaf.X - 0.5f * frustumLength;

        var structure = structuralFrustum + structuralTopDome + structuralBaseDome;
        var storage = storageFrustum + storageTopDome + storageBaseDome;

        return new TankGeometry { Structure = structure, Storage = storage };
    }

    /// <summary>
    /// A frustum centred on the origin along X with the base radius at -X and the top radius at
    /// +X: a hollow open one with the given wall, or solid without. Equal radii make a cylinder.
    /// The mass geometry builds frusta with the larger end at x = 0, so the result is moved (and
    /// mirrored when the top is the larger end).
    /// </summary>
    private static MassGeometry ComputeCentredFrustum(float length, float radiusBase, float radiusTop, float? wallThickness)
    {
        if (MathF.Abs(radiusBase - radiusTop) <= 1e-6f * MathF.Max(radiusBase, radiusTop))
        {
            return wallThickness is { } wallCylinder
                ? MassGeometry.ComputeHollowOpenCylinder(length, radiusBase, wallCylinder, MathF.Tau)
                : MassGeometry.ComputeSolidCylinder(length, radiusBase, MathF.Tau);
        }

        var larger = MathF.Max(radiusBase, radiusTop);
        var smaller = MathF.Min(radiusBase, radiusTop);
        var frustum = wallThickness is { } wall
            ? MassGeometry.ComputeHollowOpenTruncatedCone(length, larger, smaller, wall, MathF.Tau)
            : MassGeometry.ComputeSolidTruncatedCone(length, larger, smaller, MathF.Tau);

        // Built from x = 0 (larger end) to x = length. A larger base goes to -X: shift by half the
        // length; a larger top goes to +X: mirror about the middle.
        frustum.CentroidPaf.X = radiusBase >= radiusTop
            ? frustum.CentroidPaf.X - 0.5f * length
            : 0.5f * length - frustum.CentroidPaf.X;
        return frustum;
    }
}

public static class ConsumerRoleExtensions
{
    /// <summary>
    /// True only when every bit of other is also set in self. An empty other always gives true.
    /// </summary>
    public static bool IsSet(this ConsumerRole self, ConsumerRole other) => (self & other) == other;
}

public abstract class AsmbTankTemplate : AsmbVolumetricMassTemplate
{
    [XmlElement("RoleAffinity")]
    public ConsumerRole RoleAffinity = ConsumerRole.Engine;

    public abstract TankGeometry GetTankGeometryPaf();

    /// <summary>
    /// Structure mass comes from its volume. Its per-unit-mass inertia is scaled by that mass and
    /// rotated from part axes into assembly axes.
    /// </summary>
    public TankProperties GetTankPropertiesAsmb()
    {
        var geometry = GetTankGeometryPaf();
        var structureMass = GetMassFromVolume(geometry.Structure.Volume);

        // Convert structure mass stats from part coordinates to assembly coordinates.
        var xformQuat = QuaternionEx.CreateFromXyzRadians((double3)Paf2Asmb);
        // The part-to-assembly rotation is narrowed to single precision for the inertia and
        // centroid transforms.
        var xform = floatQuat.Pack(ref xformQuat);
        var specificInertia = Symmetric3x3Ex.CreateFromDiagonal(geometry.Structure.MassSpecificPmi);
        var structureInertia = Symmetric3x3Ex.Scale(ref specificInertia, structureMass);
        structureInertia = Symmetric3x3Ex.Transform(ref structureInertia, ref xform);

        // Storage inertia stays per unit mass because no contents mass is applied here. Only its
        // axes are rotated.
        var storageSpecificInertia = Symmetric3x3Ex.CreateFromDiagonal(geometry.Storage.MassSpecificPmi);
        var storageSpecificInertiaAsmb = Symmetric3x3Ex.Transform(
            ref storageSpecificInertia,
            ref xform);

        // Return results.
        return new TankProperties
        {
            Structure = new OffsetMassProperties
            {
                Offset = LocationAsmb + Float3Ex.Transform(geometry.Structure.CentroidPaf, xform),
                Props = new MassProperties { Mass = structureMass, Inertia = structureInertia },
            },
            StorageVolume = geometry.Storage.Volume,
            StorageMassSpecificInertia = storageSpecificInertiaAsmb,
        };
    }
}

public class SphericalTankTemplate : AsmbTankTemplate
{
    [XmlElement]
    public DistanceReference OuterRadius = new();

    [XmlElement]
    public DistanceReference WallThickness = new();

    public override bool IsValid() =>
        base.IsValid() &&
        OuterRadius.IsValid() &&
        WallThickness.IsValid();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        OuterRadius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    public override TankGeometry GetTankGeometryPaf()
    {
        var radius = (float)(double)OuterRadius;
        var wallThickness = (float)(double)WallThickness;

        return TankGeometry.ComputeSphericalTank(radius, wallThickness);
    }
}

public class CylindricalTankTemplate : AsmbTankTemplate
{
    [XmlElement]
    public DistanceReference Length = new();

    /// <summary>
    /// Dome height is this fraction of the outer radius. The default 1/√2 ≈ 0.707 gives a radius of
    /// 2 a dome about 1.41 high. Only finiteness is checked, so a zero or negative fraction ends up
    /// clamped to the wall thickness.
    /// </summary>
    [XmlElement]
    public double DomeHeightFraction = 1 / Math.Sqrt(2.0);

    [XmlElement]
    public DistanceReference OuterRadius = new();

    [XmlElement]
    public DistanceReference WallThickness = new();

    public override bool IsValid() =>
        base.IsValid() &&
        Length.IsValid() &&
        double.IsFinite(DomeHeightFraction) &&
        OuterRadius.IsValid() &&
        WallThickness.IsValid();

    /// <summary>
    /// DomeHeightFraction is a plain number and has no load step.
    /// </summary>
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        Length.OnDataLoad(mod);
        OuterRadius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
    }

    public override TankGeometry GetTankGeometryPaf()
    {
        var length = (float)(double)Length;
        var radius = (float)(double)OuterRadius;
        var wallThickness = (float)(double)WallThickness;
        var domeHeight = radius * (float)DomeHeightFraction;

        var geometry = TankGeometry.ComputeCylindricalTank(
            length,
            domeHeight,
            radius,
            wallThickness);
        return geometry;
    }
}
