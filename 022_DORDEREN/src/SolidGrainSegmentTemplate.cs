using System;
using System.Numerics;
using System.Xml.Serialization;
using Ellatix.Numerics;
using BepuUtilities;

namespace DORDEREN;

/// <summary>
/// XML-deserialized data. Template lives for the entire game session.
///
/// Casing volumetric mass + inert grain state.
/// Per-instance live state lives on <see cref="SolidGrainSegment"/>.
/// </summary>
public class SolidGrainSegmentTemplate : AsmbVolumetricMassTemplate
{
    [XmlElement]
    public DistanceReference OuterRadius = new();

    /// <summary>Casing inner surface to outer surface thickness. Asmb input.</summary>
    [XmlElement]
    public DistanceReference WallThickness = new();

    /// <summary>Casing cylindrical length along Asmb X. Asmb input.</summary>
    [XmlElement]
    public DistanceReference Length = new();

    /// <summary>
    /// Clamped at zero so a wall thicker than the outer radius gives an empty bore and not a
    /// negative radius.
    /// </summary>
    public float ComputeAuthoredInnerRadius() =>
        MathF.Max((float)OuterRadius - (float)WallThickness, 0.0f);

    /// <summary>
    /// Authored grain-filled volume. Mirrors <see cref="ComputeAuthoredCasingPropertiesAsmb"/>'s
    /// rescale semantics: returns the value at the asset's authored size; the runtime
    /// instance ships this scaled by the part's <see cref="ScaleFactors.Volume"/>.
    /// </summary>
    public float ComputeAuthoredGrainVolume()
    {
        var innerRadius = ComputeAuthoredInnerRadius();
        // Volume always uses the default geometry's initial grain area (in units of R²). Example:
        // area 0.8, R = 0.5 m, Length = 4 m gives 0.8 · 0.25 · 4 = 0.8 m³.
        var innerArea = GrainGeometryLibrary.Default.Lut.InitialGrainArea
            * innerRadius * innerRadius;
        return innerArea * (float)Length;
    }

    /// <summary>
    /// Casing-only inert mass properties. The grain propellant is added
    /// later via <see cref="SolidGrainSegment.ComputeMassPropertiesPartAsmb"/>.
    /// Location authored on the template via <see cref="AsmbVolumetricMassTemplate.LocationAsmb"/>.
    /// </summary>
    public OffsetMassProperties ComputeAuthoredCasingPropertiesAsmb()
    {
        var geometry = MassGeometry.ComputeHollowOpenCylinder(
            (float)Length,
            (float)OuterRadius,
            (float)WallThickness);
        // Mass follows from the casing shell volume and the template's density.
        var mass = GetMassFromVolume(geometry.Volume);
        return new OffsetMassProperties
        {
            Offset = (float3)LocationAsmb,
            Props = new MassProperties
            {
                Mass = mass,
                Inertia = geometry.MassSpecificPmi
                    .CreateFromDiagonal()
                    .Scale(mass)
                    .Transform(GetPaf2Asmb()),
            },
        };
    }

    /// <summary>
    /// Model-owned fuel-grain specific inertia about its own grain origin.
    /// The parent applies grain <see cref="SolidGrainSegment.LocationAsmb"/>.
    /// </summary>
    public Symmetric3x3 ComputeAuthoredGrainSpecificInertiaAsmb()
    {
        var innerRadius = ComputeAuthoredInnerRadius();
        // The grain is modeled as a solid cylinder of the inner radius, so its specific inertia
        // does not depend on the port shape.
        var geometry = MassGeometry.ComputeSolidCylinder(
            (float)Length,
            innerRadius);
        return geometry.MassSpecificPmi.CreateFromDiagonal().Transform(GetPaf2Asmb());
    }

    public override bool IsValid() {
        return base.IsValid()
            && OuterRadius.IsValid()
            && WallThickness.IsValid()
            && Length.IsValid();
    }

    public override void OnDataLoad(Mod mod)
    {
        // Base data loads first, then each distance reference.
        base.OnDataLoad(mod);
        OuterRadius.OnDataLoad(mod);
        WallThickness.OnDataLoad(mod);
        Length.OnDataLoad(mod);
    }
}
