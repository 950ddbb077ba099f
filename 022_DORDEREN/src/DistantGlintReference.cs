using System;
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class DistantGlintReference : SerializedId, IKeyed
{
    [XmlIgnore]
    public int LookupIndex { get; set; }

    [XmlElement("ShapeIrregularityCurve")]
    public CubicHermiteSpline ShapeIrregularityCurve   = new();

    [XmlElement("AutoIrregularityCurve")]
    public CubicHermiteSpline AutoIrregularityCurve = new();

    [XmlElement("SpecularCurve")]
    public CubicHermiteSpline SpecularCurve  = new();

    [XmlElement("UseAutoIrregularityCurve")]
    public bool               UseAutoIrregularityCurve = true;

    [XmlElement("UsePresetSpecularCurve")]
    public bool               UsePresetSpecularCurve   = true;

    /// <summary>
    /// Picks the auto or manual curve by the flag each time it is read.
    /// </summary>
    [XmlIgnore]
    public CubicHermiteSpline ActiveIrregularityCurve => UseAutoIrregularityCurve ? AutoIrregularityCurve : ShapeIrregularityCurve;

    /// <summary>
    /// With the preset flag set, the shared DistantGlintSettings curve is used instead of this
    /// glint's own.
    /// </summary>
    [XmlIgnore]
    public CubicHermiteSpline ActiveSpecularCurve     => UsePresetSpecularCurve ? DistantGlintSettings.PresetSpecularCurve : SpecularCurve;

    public override TableString.Row ToRow()
    {
        Span<string> values = ["distant glint", Id];
        return TableString.Row.Create(values);
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        // Preload passes stop after the base load, before curves are filled or the reference is
        // registered.
        if (mod.Preload) return;

        // Empty curves become FlatZero before their own OnDataLoad, so each curve has points.
        if (ShapeIrregularityCurve.SplinePoints.Count == 0) ShapeIrregularityCurve   = CubicHermiteSpline.FlatZero();
        if (AutoIrregularityCurve.SplinePoints.Count == 0) AutoIrregularityCurve = CubicHermiteSpline.FlatZero();
        if (SpecularCurve.SplinePoints.Count == 0)  SpecularCurve  = CubicHermiteSpline.FlatZero();
        ShapeIrregularityCurve.OnDataLoad(mod);
        AutoIrregularityCurve.OnDataLoad(mod);
        SpecularCurve.OnDataLoad(mod);

        ModLibrary.Register(this);
    }

    public static CubicHermiteSpline BuildIrregularityCurve(Vehicle vehicle)
    {
        var bbh = vehicle.BoundingBoxHalfExtentsAsmb;
        // Throws only when all three extents are zero or negative.
        if (bbh.X <= 0 && bbh.Y <= 0 && bbh.Z <= 0)
            throw new InvalidOperationException("Vehicle bounding box extents must have at least one positive dimension to build an irregularity curve.");

        return BuildBoundingBoxCurve(bbh.X, bbh.Y, bbh.Z);
    }

    public static CubicHermiteSpline BuildBoundingBoxCurve(double halfX, double halfY, double halfZ)
    {
        // Sample a 360° rotation, 73 samples at 5° increments. Store raw width, then normalize by the max.
        Span<double> widths = stackalloc double[73];
        // Starting at 1e-5 keeps the division below finite even if every width is zero.
        var maxWidth         = 1e-5;

        // 73 samples cover 0 to 360 degrees in 5 degree steps, with both ends included.
        for (var i = 0; i < 73; i++)
        {
            var     index       = i * 5;
            var     radians      = index * Math.PI / 180.0;
            var     glintWidth  = BoundingBoxScreenWidth(halfX, halfY, halfZ, radians);
            widths[i]           = glintWidth;
            if (glintWidth > maxWidth) maxWidth = glintWidth;
        }

        var curve = new CubicHermiteSpline();
        for (var i = 0; i < 73; i++)
        {
            var index      = i * 5;
            // Normalized so the widest angle maps to 1. For a cube with half extents 1 the width
            // is cos + sin, so 0 degrees gives 1 / 1.414 ≈ 0.71 and 45 degrees gives 1.
            var widthScale = widths[i] / maxWidth;
            curve.SplinePoints.Add(new SplinePoint
            {
                Key        = new DoubleReference(index),
                Value      = new DoubleReference(widthScale),
                InTangent  = new DoubleReference(0.0),
                OutTangent = new DoubleReference(0.0),
            });
        }

        return curve;
    }

    /// <summary>
    /// Averages the half-width the box projects at the given angle for rotations about each of the
    /// three axes; the absolute values give angles 180 degrees apart the same width.
    /// </summary>
    public static double BoundingBoxScreenWidth(double halfX, double halfY, double halfZ, double radians)
    {
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));

        var pitchHalfWidth = halfY * cos + halfZ * sin;
        var rollHalfWidth  = halfX * cos + halfZ * sin;
        var yawHalfWidth   = halfX * cos + halfY * sin;
        return (pitchHalfWidth + rollHalfWidth + yawHalfWidth) / 3.0;
    }

    /// <summary>
    /// Deep copy: each point gets new DoubleReference objects holding the same numbers, so editing
    /// the copy leaves the source unchanged.
    /// </summary>
    public static CubicHermiteSpline CloneCurve(CubicHermiteSpline source)
    {
        var curve = new CubicHermiteSpline();
        foreach (var point in source.SplinePoints)
        {
            curve.SplinePoints.Add(new SplinePoint
            {
                Key        = new DoubleReference(point.Key.Value),
                Value      = new DoubleReference(point.Value.Value),
                InTangent  = new DoubleReference(point.InTangent.Value),
                OutTangent = new DoubleReference(point.OutTangent.Value),
            });
        }

        return curve;
    }
}
