/*
 * Extends the crater height modifier with parameters for vertex color ejecta: three scalar
 * references and a radial noise curve. The constructor switches Type to the ejecta variant and
 * asks for color output. ToRenderData adds the extra values to the base packing. The editor, load
 * and validation overrides each run the base step first, then handle the added members.
 */
using System.Xml.Serialization;
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// A variant of SimpleCraters that also produces vertex color ejecta.
/// </summary>
public class SimpleCratersEjectaModifierReference : SimpleCratersModifierReference
{
    [XmlElement("RadialNoiseFrequency")]
    public DoubleReference ColorRadialNoiseFrequency;

    [XmlElement("EjectaChance")]
    public DoubleReference EjectaChance;

    [XmlElement("RadialNoisePower")]
    public DoubleReference ColorRadialNoisePower;

    [XmlElement("RadialNoiseCurve")]
    public CubicHermiteSpline RadialNoiseCurve;

    public SimpleCratersEjectaModifierReference() : base()
    {
        ColorRadialNoiseFrequency = new DoubleReference(1.0);
        EjectaChance = new DoubleReference(1.0);
        ColorRadialNoisePower = new DoubleReference(2.0);
        RadialNoiseCurve = new()
        {
            SplinePoints = [new() { Key = new(0.0), Value = new(0.0) }, new() { Key = new(1.0), Value = new(1.0) }]
        };

        Type = ProceduralModifiersRenderData.ModifierType.SimpleCratersEjecta;
        // Replaces the base class's None requirement, so this variant requests color data from the
        // renderer.
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.Color;
    }

    [XmlIgnore]
    public override List<CubicHermiteSpline> Curves
    {
        get
        {
            // Position 2 here lines up with the lutOffset + 2 written to CurveIndex2, as the
            // crater shape curve at position 1 lines up with CurveIndex1 in the base.
            return [AmplitudeHeightCurve, CraterShapeCurve, RadialNoiseCurve];
        }
    }

    public override ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        // Same stride of four LUT entries per modifier index as the base, so for modifierIndex 3
        // the radial noise curve sits at 14.
        var lutOffset = modifierIndex * 4;
        // The base already fills FloatParam1–5, IntParam1 and CurveIndex1, so the ejecta values
        // take slots 6–8 and CurveIndex2.
        var data = base.ToRenderData(modifierIndex, modifierTextureIndex);

        // Float params - pass through to modifier's shader
        data.FloatParam6 = (float)ColorRadialNoiseFrequency.Value;
        data.FloatParam7 = (float)ColorRadialNoisePower.Value;
        data.FloatParam8 = (float)EjectaChance.Value;

        // Int params
        data.IntParam1 = RadiusNoiseOctaves.Value;

        // Curve references
        data.CurveIndex2 = lutOffset + 2;

        data.NoiseType = Type;

        return data;
    }

    protected override void DrawParameters(Celestial celestial, ref bool needsUpdate)
    {
        base.DrawParameters(celestial, ref needsUpdate);

        // Values are copied to floats for the sliders and written back afterwards, whether or not
        // a slider changed.
        var ejectaChance = (float)EjectaChance.Value;
        var colorNoiseFreq = (float)ColorRadialNoiseFrequency.Value;
        var colorNoisePower = (float)ColorRadialNoisePower.Value;

        needsUpdate |= ImGuiHelper.DrawFloat("Ejecta Chance"u8, ref ejectaChance, min: 0.0f, max: 1.0f);

        needsUpdate |= ImGuiHelper.DrawFloat("Color Radial Frequency"u8, ref colorNoiseFreq, min: 0.0f, max: 10.0f);
        needsUpdate |= ImGuiHelper.DrawFloat("Color Radial Power"u8, ref colorNoisePower, min: 0.1f, max: 5.0f);

        ColorRadialNoiseFrequency.Value = colorNoiseFreq;
        ColorRadialNoisePower.Value = colorNoisePower;
        EjectaChance.Value = ejectaChance;
    }

    protected override void DrawCurves(ref bool needsUpdate)
    {
        base.DrawCurves(ref needsUpdate);

        // The text after ## is an ImGui ID suffix, which keeps headers of several modifiers with
        // the same label distinct.
        if (ImGui.CollapsingHeader($"Color Radial Noise Curve##{Name}", default))
        {
            ImGui.Indent(0);
            ImGui.TextWrapped("X = Radius from Center, Y = Color Noise Amplitude Scale"u8);
            ImGui.Separator();
            CubicHermiteSplineEditor.EditSpline("Color Radial Noise Curve"u8, RadialNoiseCurve, 150.0f, ref needsUpdate, new((float)0, (float)1));
            ImGui.Unindent(0);
        }
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        ColorRadialNoiseFrequency.OnDataLoad(mod);
        ColorRadialNoisePower.OnDataLoad(mod);
        EjectaChance.OnDataLoad(mod);
        RadialNoiseCurve.OnDataLoad(mod);
    }

    public override bool IsValid()
    {
        // && short-circuits, so the first invalid member ends the check.
        return base.IsValid() &&
            ColorRadialNoiseFrequency.IsValid() &&
            ColorRadialNoisePower.IsValid() &&
            RadialNoiseCurve.IsValid() &&
            EjectaChance.IsValid();
    }
}
