/*
 * Provides the editing UI and the XML writing for one explosion volume template and for the look
 * shared by all explosion volumes. The Draw methods bind ImGui widgets straight to the objects'
 * fields, then call each object's Sanitize once all widgets have run. The Append methods write the
 * same objects into a StringBuilder as XML elements, formatting every float through F. Template
 * attributes past the first four are compared against a default-constructed template and left out
 * when unchanged. The look is always written in full.
 */
using System;
using System.Globalization;
using System.Text;
using Ellatix.ImGuiApi;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

/// <summary>
/// The ImGui fields and the XML serializer for explosion volume templates and the explosion volume look.
/// </summary>
public static class ExplosionVolumeDebugEditor
{
    /// <summary>
    /// The one width passed to BeginColumns for every two-column label/value block except the
    /// colour stops, which use BeginColumns(2) with no widths.
    /// </summary>
    private const float LABEL_COLUMN_WIDTH = 0.6f;

    /// <summary>
    /// A fresh template built with its parameterless constructor, so its fields hold the code
    /// defaults that AppendTemplateXml compares against. It is created once, and nothing in this
    /// class writes to it.
    /// </summary>
    private static readonly ExplosionVolumeTemplate Defaults = new ExplosionVolumeTemplate();

    /// <summary>
    /// Edits the template in place: each widget receives a ref to a template field, so a change
    /// lands directly on the caller's object. Each Begin/EndColumns pair encloses one section, and
    /// the TextDisabled lines between pairs are section headings drawn outside the columns.
    /// </summary>
    public static void DrawTemplateFields(ExplosionVolumeTemplate template)
    {
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Life (s)"u8, ref template.LifeSeconds, min: 0.05f, max: 60f);
        ImGuiHelper.DrawFloat("Glow (s, 0 = whole life)"u8, ref template.GlowSeconds, min: 0f, max: 60f);
        ImGuiHelper.DrawFloat("Life Intensity Exponent"u8, ref template.LifeIntensityExponent, min: 0f, max: 1f);
        ImGuiHelper.EndColumns();

        ImGui.TextDisabled("Erosion (the shaping noise carving the ball)"u8);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Noise Repetitions Per Radius"u8, ref template.NoiseScale, min: 0.05f, max: 10f);
        ImGuiHelper.DrawFloat("Noise Smoothing (mip, 0.5 = finest)"u8, ref template.NoiseSmoothing, min: 0.5f, max: 4f);
        ImGuiHelper.DrawFloat("Erosion Depth (fraction of the profile)"u8, ref template.ErosionDepth, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Detail Erosion (finer octave frays the edge)"u8, ref template.DetailErosion, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Edge Sharpness"u8, ref template.EdgeSharpness, min: 0f, max: 0.99f);
        ImGuiHelper.DrawFloat("Erosion Ramp (s, smooth flash first)"u8, ref template.ErosionRampSeconds, min: 0f, max: 10f);
        ImGuiHelper.EndColumns();

        ImGui.TextDisabled("Motion"u8);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Roll Speed (m/s, +up core/down sides)"u8, ref template.RollSpeed, min: -40f, max: 40f);
        ImGuiHelper.DrawFloat("Roll Decay (1/s)"u8, ref template.RollDecay, min: 0f, max: 5f);
        ImGuiHelper.DrawFloat("Flow Loop (noise periods per copy)"u8, ref template.FlowLoopPeriods, min: 0.05f, max: 20f);
        ImGuiHelper.EndColumns();

        ImGui.TextDisabled("Billows"u8);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawInt("Billow Count"u8, ref template.BillowCount, min: 0, max: 8);
        ImGuiHelper.DrawFloat("Billow Radius (radii)"u8, ref template.BillowRadius, min: 0.05f, max: 0.9f);
        ImGuiHelper.DrawFloat("Billow Speed (m/s)"u8, ref template.BillowSpeed, min: 0f, max: 200f);
        ImGuiHelper.DrawFloat("Billow Decay (1/s)"u8, ref template.BillowDecay, min: 0f, max: 5f);
        ImGuiHelper.DrawFloat("Billow Bulge (radii)"u8, ref template.BillowBulge, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Billow Drift (rad/s)"u8, ref template.BillowDrift, min: 0f, max: 3f);
        ImGuiHelper.DrawFloat("Billow Spread (cap widening)"u8, ref template.BillowSpread, min: 0f, max: 2f);
        ImGuiHelper.DrawFloat("Profile Advection (silhouette follows the roll)"u8, ref template.ProfileAdvection, min: 0f, max: 1f);
        ImGuiHelper.EndColumns();

        ImGui.TextDisabled("Colour by structure"u8);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Gap Glow (thin coverage hotter)"u8, ref template.GapGlow, min: 0f, max: 2f);
        ImGuiHelper.DrawFloat("Soot Density Boost"u8, ref template.SootDensityBoost, min: 0f, max: 3f);
        ImGuiHelper.DrawFloat("Flame Variation (billow hearts hotter)"u8, ref template.FlameVariation, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Exterior Soot (outer gas sootens first)"u8, ref template.ExteriorSoot, min: 0f, max: 3f);
        ImGuiHelper.DrawFloat("Noise Expansion Response"u8, ref template.NoiseExpansionResponse, min: 0f, max: 2f);
        ImGuiHelper.DrawFloat("Velocity Response"u8, ref template.VelocityResponse, min: 0f, max: 2f);
        ImGuiHelper.DrawFloat("Velocity Drag (1/s at sea level)"u8, ref template.VelocityDrag, min: 0f, max: 200f);
        ImGuiHelper.DrawFloat("Motion Stretch (start radii per 100 m/s, air only)"u8, ref template.MotionStretch, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Glow Light Scale (0 = off)"u8, ref template.GlowLightScale, min: 0f, max: 1000f);
        ImGuiHelper.DrawFloat("Glow Light Range (radii)"u8, ref template.GlowLightRangeRadii, min: 0f, max: 50f);
        ImGuiHelper.DrawFloat("Radius Growth Exponent (1 = S-curve)"u8, ref template.RadiusGrowthExponent, min: 0.1f, max: 3f);
        ImGuiHelper.DrawFloat("Mass Conservation (density thins as the ball grows)"u8, ref template.MassConservation, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Ground Sit (radii the centre holds above the ground)"u8, ref template.GroundSit, min: 0f, max: 1.5f);
        ImGuiHelper.DrawFloat("Vacuum Expansion (x sea-level growth, 1 = none)"u8, ref template.VacuumExpansion, min: 1f, max: 6f);
        ImGuiHelper.EndColumns();

        ImGui.TextDisabled("Radius, density and life are at sea level; thinner air spreads and shortens them"u8);
        // The range given here applies to the Start, Peak and End stops of the radius envelope,
        // while DrawEnvelope always limits Peak At to 0..1.
        DrawEnvelope("Radius (m)"u8, template.Radius, min: 0.1f, max: 2000f);
        DrawEnvelope("Fade"u8, template.Fade, min: 0f, max: 1f);
        DrawEnvelope("Density"u8, template.Density, min: 0f, max: 10f);
        DrawEnvelope("Emission (radiance at 3000 K)"u8, template.Emission, min: 0f, max: 200f);
        ImGui.TextDisabled("Glow envelopes run over Glow seconds, the rest over Life"u8);
        DrawEnvelope("Core Temperature (K)"u8, template.CoreTemperature, min: 0f, max: 10000f);
        DrawEnvelope("Rim Temperature (K)"u8, template.RimTemperature, min: 0f, max: 10000f);
        DrawEnvelope("Soot Threshold (noise)"u8, template.SootThreshold, min: 0f, max: 2f);
        DrawEnvelope("Hot Core Fraction (silhouette)"u8, template.HotCoreFraction, min: 0f, max: 1f);
        DrawEnvelope("Core Hollow (middle thinned, 0 = solid)"u8, template.CoreHollow, min: 0f, max: 1f);
        ImGui.TextDisabled("Color Stops"u8);
        // This block calls BeginColumns without the width array, unlike the other sections.
        ImGuiHelper.BeginColumns(2);
        ImGuiHelper.DrawColorRef("Color Start"u8, template.ColorStops.Start);
        ImGuiHelper.DrawColorRef("Color Mid"u8, template.ColorStops.Mid);
        ImGuiHelper.DrawColorRef("Color End"u8, template.ColorStops.End);
        ImGuiHelper.DrawFloat("Color Mid At"u8, ref template.ColorStops.MidAt, min: 0f, max: 1f);
        ImGuiHelper.EndColumns();
        // Runs after every widget above, so it sees all of this call's edits, including those made
        // through DrawEnvelope.
        template.Sanitize();
    }

    /// <summary>
    /// Shows one envelope under its label as four rows. Start, Peak and End share the caller's
    /// min/max, and Peak At is a 0..1 position.
    /// </summary>
    private static void DrawEnvelope(ImString label, ParticleEnvelopeStops envelope, float min, float max)
    {
        ImGui.TextDisabled(label);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Start"u8, ref envelope.Start, min: min, max: max);
        ImGuiHelper.DrawFloat("Peak"u8, ref envelope.Peak, min: min, max: max);
        ImGuiHelper.DrawFloat("Peak At"u8, ref envelope.PeakAt, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("End"u8, ref envelope.End, min: min, max: max);
        ImGuiHelper.EndColumns();
    }

    /// <summary>
    /// Writes one template element: an opening tag with attributes, nine envelope children, a
    /// ColorStops child with three colour elements, then the closing tag. Id, LifeSeconds,
    /// LifeIntensityExponent, NoiseScale and EdgeSharpness are always written. The remaining
    /// scalars go through AppendAttribute and appear only when they differ from Defaults.
    /// </summary>
    public static void AppendTemplateXml(StringBuilder sb, ExplosionVolumeTemplate template, string indent)
    {
        // InvariantCulture everywhere: default float formatting follows the user's culture and would emit
        // comma decimals in a file other cultures then read as zeros.
        sb.Append(indent).Append("<ExplosionVolumeTemplate Id=\"").Append(template.Id)
            .Append("\" LifeSeconds=\"").Append(F(template.LifeSeconds))
            .Append("\" LifeIntensityExponent=\"").Append(F(template.LifeIntensityExponent))
            .Append("\" NoiseScale=\"").Append(F(template.NoiseScale))
            .Append("\" EdgeSharpness=\"").Append(F(template.EdgeSharpness));
        // The builder now sits just after EdgeSharpness's value with its closing quote not yet
        // written. Each AppendAttribute call that writes closes that quote and leaves its own
        // value open, e.g. EdgeSharpness="0.5 then " ErosionDepth="0.3. A call that writes nothing
        // leaves the open quote for the next one.
        AppendAttribute(sb, "ErosionDepth", template.ErosionDepth, Defaults.ErosionDepth);
        AppendAttribute(sb, "DetailErosion", template.DetailErosion, Defaults.DetailErosion);
        AppendAttribute(sb, "NoiseSmoothing", template.NoiseSmoothing, Defaults.NoiseSmoothing);
        AppendAttribute(sb, "GlowSeconds", template.GlowSeconds, Defaults.GlowSeconds);
        AppendAttribute(sb, "RollSpeed", template.RollSpeed, Defaults.RollSpeed);
        AppendAttribute(sb, "RollDecay", template.RollDecay, Defaults.RollDecay);
        AppendAttribute(sb, "FlowLoopPeriods", template.FlowLoopPeriods, Defaults.FlowLoopPeriods);
        AppendAttribute(sb, "BillowCount", template.BillowCount, Defaults.BillowCount);
        AppendAttribute(sb, "BillowRadius", template.BillowRadius, Defaults.BillowRadius);
        AppendAttribute(sb, "BillowSpeed", template.BillowSpeed, Defaults.BillowSpeed);
        AppendAttribute(sb, "BillowDecay", template.BillowDecay, Defaults.BillowDecay);
        AppendAttribute(sb, "BillowBulge", template.BillowBulge, Defaults.BillowBulge);
        AppendAttribute(sb, "BillowDrift", template.BillowDrift, Defaults.BillowDrift);
        AppendAttribute(sb, "BillowSpread", template.BillowSpread, Defaults.BillowSpread);
        AppendAttribute(sb, "ProfileAdvection", template.ProfileAdvection, Defaults.ProfileAdvection);
        AppendAttribute(sb, "GapGlow", template.GapGlow, Defaults.GapGlow);
        AppendAttribute(sb, "SootDensityBoost", template.SootDensityBoost, Defaults.SootDensityBoost);
        AppendAttribute(sb, "FlameVariation", template.FlameVariation, Defaults.FlameVariation);
        AppendAttribute(sb, "ExteriorSoot", template.ExteriorSoot, Defaults.ExteriorSoot);
        AppendAttribute(sb, "NoiseExpansionResponse", template.NoiseExpansionResponse, Defaults.NoiseExpansionResponse);
        AppendAttribute(sb, "VelocityResponse", template.VelocityResponse, Defaults.VelocityResponse);
        AppendAttribute(sb, "VelocityDrag", template.VelocityDrag, Defaults.VelocityDrag);
        AppendAttribute(sb, "ErosionRampSeconds", template.ErosionRampSeconds, Defaults.ErosionRampSeconds);
        AppendAttribute(sb, "MotionStretch", template.MotionStretch, Defaults.MotionStretch);
        AppendAttribute(sb, "GlowLightScale", template.GlowLightScale, Defaults.GlowLightScale);
        AppendAttribute(sb, "GlowLightRangeRadii", template.GlowLightRangeRadii, Defaults.GlowLightRangeRadii);
        AppendAttribute(sb, "RadiusGrowthExponent", template.RadiusGrowthExponent, Defaults.RadiusGrowthExponent);
        AppendAttribute(sb, "MassConservation", template.MassConservation, Defaults.MassConservation);
        AppendAttribute(sb, "GroundSit", template.GroundSit, Defaults.GroundSit);
        AppendAttribute(sb, "VacuumExpansion", template.VacuumExpansion, Defaults.VacuumExpansion);
        // Closes whichever attribute value was left open last, whether EdgeSharpness's or the last
        // attribute written above, and ends the opening tag.
        sb.AppendLine("\">");
        // Child elements are indented four spaces past the template element; the colour stops' own
        // children go four further.
        string inner = indent + "    ";
        AppendEnvelopeXml(sb, "Radius", template.Radius, inner);
        AppendEnvelopeXml(sb, "Fade", template.Fade, inner);
        AppendEnvelopeXml(sb, "Density", template.Density, inner);
        AppendEnvelopeXml(sb, "Emission", template.Emission, inner);
        AppendEnvelopeXml(sb, "CoreTemperature", template.CoreTemperature, inner);
        AppendEnvelopeXml(sb, "RimTemperature", template.RimTemperature, inner);
        AppendEnvelopeXml(sb, "SootThreshold", template.SootThreshold, inner);
        AppendEnvelopeXml(sb, "HotCoreFraction", template.HotCoreFraction, inner);
        AppendEnvelopeXml(sb, "CoreHollow", template.CoreHollow, inner);
        // ColorStops is the only nested element with children, so it is written as an open/close
        // pair. Its MidAt goes on the opening tag, and each colour supplies its own attribute text
        // through ToXmlAttributes.
        sb.Append(inner).Append("<ColorStops MidAt=\"").Append(F(template.ColorStops.MidAt)).AppendLine("\">");
        sb.Append(inner).Append("    <Start ").Append(template.ColorStops.Start.ToXmlAttributes()).AppendLine("/>");
        sb.Append(inner).Append("    <Mid ").Append(template.ColorStops.Mid.ToXmlAttributes()).AppendLine("/>");
        sb.Append(inner).Append("    <End ").Append(template.ColorStops.End.ToXmlAttributes()).AppendLine("/>");
        sb.Append(inner).AppendLine("</ColorStops>");
        sb.Append(indent).AppendLine("</ExplosionVolumeTemplate>");
    }

    /// <summary>Only values that differ from the code default: new optional fields keep existing files
    /// byte-for-byte stable until somebody actually tunes them.</summary>
    private static void AppendAttribute(StringBuilder sb, string name, float value, float defaultValue)
    {
        // Exact float comparison: a tuned value that ends up equal to the default is dropped
        // again. The leading quote closes the previous attribute, which keeps the chaining
        // described in AppendTemplateXml; the value's own quote is left for the next writer.
        if (value != defaultValue)
        {
            sb.Append("\" ").Append(name).Append("=\"").Append(F(value));
        }
    }

    /// <summary>
    /// The integer overload, used for BillowCount. It appends the value with the builder's default
    /// Append(int) rather than F, and follows the same open-quote chaining.
    /// </summary>
    private static void AppendAttribute(StringBuilder sb, string name, int value, int defaultValue)
    {
        if (value != defaultValue)
        {
            sb.Append("\" ").Append(name).Append("=\"").Append(value);
        }
    }

    /// <summary>
    /// Writes one self-closing element whose tag is the envelope's name, with all four stops always
    /// present and no default filtering.
    /// </summary>
    private static void AppendEnvelopeXml(StringBuilder sb, string name, ParticleEnvelopeStops envelope, string indent)
    {
        sb.Append(indent).Append('<').Append(name).Append(" Start=\"").Append(F(envelope.Start))
            .Append("\" Peak=\"").Append(F(envelope.Peak))
            .Append("\" PeakAt=\"").Append(F(envelope.PeakAt))
            .Append("\" End=\"").Append(F(envelope.End))
            .AppendLine("\"/>");
    }

    /// <summary>
    /// Same pattern as DrawTemplateFields: widgets edit the look's fields by ref, then Sanitize
    /// runs on the result.
    /// </summary>
    public static void DrawLookFields(ExplosionVolumeLook look)
    {
        ImGui.TextDisabled("Every explosion volume, and the fires' light on the plume trails"u8);
        ImGuiHelper.BeginColumns(2, new float[] { LABEL_COLUMN_WIDTH });
        ImGuiHelper.DrawFloat("Glow Brightness"u8, ref look.GlowBrightness, min: 0f, max: 20f);
        ImGuiHelper.DrawFloat("Heat Contrast (>1 redder rim, <1 flatter)"u8, ref look.HeatContrast, min: 0.1f, max: 5f);
        ImGuiHelper.DrawFloat("Heat Scale (>1 hotter, <1 cooler)"u8, ref look.HeatScale, min: 0.1f, max: 5f);
        ImGuiHelper.DrawFloat("Glow Saturation"u8, ref look.GlowSaturation, min: 0f, max: 3f);
        ImGuiHelper.DrawFloat("Soot Temperature (fraction of rim)"u8, ref look.SootTemperatureFraction, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Soot Albedo Darkening"u8, ref look.SootAlbedoDarkening, min: 0f, max: 1f);
        ImGuiHelper.DrawFloat("Smoke Albedo Scale"u8, ref look.SmokeAlbedoScale, min: 0f, max: 5f);
        ImGuiHelper.DrawFloat("Fire Light On Smoke"u8, ref look.FireLightScale, min: 0f, max: 10f);
        ImGuiHelper.DrawFloat("Fire Light On Plumes (x fire light)"u8, ref look.TrailFireLightScale, min: 0f, max: 10f);
        ImGuiHelper.EndColumns();
        look.Sanitize();
    }

    /// <summary>Writes every look value as an attribute of one element.</summary>
    public static void AppendLookXml(StringBuilder sb, ExplosionVolumeLook look, string indent)
    {
        // Unlike the template, no attribute is compared with a default, so every field appears
        // each time and the element is self-closing.
        sb.Append(indent).Append("<ExplosionVolumeLook Id=\"").Append(look.Id)
            .Append("\" GlowBrightness=\"").Append(F(look.GlowBrightness))
            .Append("\" HeatContrast=\"").Append(F(look.HeatContrast))
            .Append("\" HeatScale=\"").Append(F(look.HeatScale))
            .Append("\" GlowSaturation=\"").Append(F(look.GlowSaturation))
            .Append("\" SootTemperatureFraction=\"").Append(F(look.SootTemperatureFraction))
            .Append("\" SootAlbedoDarkening=\"").Append(F(look.SootAlbedoDarkening))
            .Append("\" SmokeAlbedoScale=\"").Append(F(look.SmokeAlbedoScale))
            .Append("\" FireLightScale=\"").Append(F(look.FireLightScale))
            .Append("\" TrailFireLightScale=\"").Append(F(look.TrailFireLightScale))
            .AppendLine("\"/>");
    }

    /// <summary>
    /// Single formatting point for every float written by this class. "G" is the general format,
    /// and the invariant culture fixes '.' as the decimal separator, so 0.5f is written as "0.5".
    /// </summary>
    private static string F(float v) => v.ToString("G", CultureInfo.InvariantCulture);
}
