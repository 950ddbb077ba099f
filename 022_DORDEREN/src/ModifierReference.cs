using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// Base reference type for general modifiers.
/// </summary>
public class ModifierReference : IDataReference
{
    [XmlElement("Seed")]
    public IntegerReference Seed;

    [XmlElement("Frequency")]
    public DoubleReference Frequency;

    [XmlElement("Amplitude")]
    public DoubleReference Amplitude;

    [XmlElement("AmplitudeHeightCurve")]
    public CubicHermiteSpline AmplitudeHeightCurve;

    [XmlElement("Order")]
    public IntegerReference Order;

    [XmlAttribute("Type")]
    public string TypeString;

    [XmlIgnore]
    public ProceduralModifiersRenderData.ModifierType Type;

    [XmlIgnore]
    public ProceduralModifiersRenderData.ModifierRequirements Requirements;

    [XmlAttribute("Name")]
    public string Name;

    [XmlAttribute("Biomes")]
    public string RawBiomes;

    [XmlIgnore]
    public uint BiomeMask;

    [XmlIgnore]
    public List<int> BiomeIds;

    [XmlIgnore]
    public List<TextureReference> TextureReferences;

    [XmlIgnore]
    protected const float CURVE_PLOT_HEIGHT = 150;

    [XmlIgnore]
    public virtual List<CubicHermiteSpline> Curves => [AmplitudeHeightCurve];

    /// <summary>
    /// These defaults apply to any element the XML omits. BiomeMask starts with every bit set, so a
    /// modifier affects all biomes until ProcessBiomes narrows it.
    /// </summary>
    public ModifierReference()
    {
        Type = ProceduralModifiersRenderData.ModifierType.Simplex;
        Requirements = ProceduralModifiersRenderData.ModifierRequirements.None;
        BiomeMask = uint.MaxValue;
        BiomeIds = new List<int>();

        TypeString = "";
        Name = "";
        RawBiomes = "";
        Seed = new(0);
        Frequency = new(100);
        Amplitude = new(500);
        AmplitudeHeightCurve = new CubicHermiteSpline
        {
            SplinePoints =
            [
                new SplinePoint { Key = new(0), Value = new(1) },
                new SplinePoint { Key = new(1), Value = new(1) }
            ]
        };
        Order = new(0);

        TextureReferences = [];
    }

    /// <summary>
    /// Creates the <see cref="ProceduralModifiersRenderData.ModifierRenderParams"/> for this modifier.
    /// </summary>
    /// <param name="modifierIndex">Index of the modifier.</param>
    /// <param name="modifierTextureIndex">Index of the first texture (if any) used by this modifier.</param>
    public virtual ProceduralModifiersRenderData.ModifierRenderParams ToRenderData(int modifierIndex, int modifierTextureIndex = 0)
    {
        // Each modifier owns four consecutive curve slots, so modifier 3 starts at slot 12. Only
        // the first slot is used here, and the other three are -1.
        int curveIndex = modifierIndex * 4;
        ProceduralModifiersRenderData.ModifierRenderParams renderParams = new()
        {
            Seed = Seed.Value,
            Frequency = (float)Frequency.Value,
            Amplitude = (float)Amplitude.Value,
            BiomeMask = BiomeMask,
            Order = Order.Value,
            CurveIndex0 = curveIndex,
            CurveIndex1 = -1,
            CurveIndex2 = -1,
            CurveIndex3 = -1,
            Requirements = (uint)Requirements
        };

        return renderParams;
    }

    /// <summary>
    /// Draws the general parameters of the modifier data.
    /// </summary>
    /// <param name="celestial">Celestial body producing the terrain.</param>
    /// <param name="needsUpdate">Boolean toggle indicating if changes were made this frame (to deduce re-uploading data)</param>
    protected virtual void DrawParameters(Celestial celestial, ref bool needsUpdate)
    {
        // The doubles are edited through float controls and written back each time the panel
        // draws, even when nothing changed.
        float frequency = (float)Frequency.Value,
            amplitude = (float)Amplitude.Value;

        needsUpdate |= ImGuiHelper.DrawInt("Order", ref Order.Value);
        needsUpdate |= ImGuiHelper.DrawInt("Seed", ref Seed.Value);
        needsUpdate |= ImGuiHelper.DrawFloat("Frequency", ref frequency, min: 0.001f, max: 500f);
        needsUpdate |= ImGuiHelper.DrawFloat("Amplitude", ref amplitude, max: 5000f);

        Frequency.Value = frequency;
        Amplitude.Value = amplitude;
    }

    /// <summary>
    /// Draws the GUI of the modifier and commits changes.
    /// </summary>
    /// <param name="celestial">Celestial body producing the terrain.</param>
    /// <param name="needsUpdate">Boolean toggle indicating if changes were made this frame (to deduce re-uploading data)</param>
    public void DrawGui(Celestial celestial, ref bool needsUpdate)
    {
        string headerName = string.IsNullOrEmpty(Name) ? $"[{Type}] Unnamed Modifier {Order}" : $"[{Type}] {Name}";

        if (ImGui.CollapsingHeader(headerName))
        {
            ImGui.Indent();

            ImGuiHelper.BeginColumns();
            DrawParameters(celestial, ref needsUpdate);
            ImGuiHelper.EndColumns();

            DrawPlanetMaps(celestial, ref needsUpdate);
            DrawCurves(ref needsUpdate);
            // Runs after the controls so the requirement flags follow toggles made this frame.
            UpdateFlags();

            ImGui.Unindent();
        }
    }

    /// <summary>
    /// Draws the GUI for all associated splines (curves).
    /// </summary>
    protected virtual void DrawCurves(ref bool needsUpdate)
    {
        // Text after ## is not shown, but it keeps the header ID distinct per modifier name.
        if (ImGui.CollapsingHeader($"Amplitude Height Curve##{Name}"))
        {
            ImGui.Indent();
            ImGui.TextWrapped("X = Normalized Height, Y = Amplitude Scale");
            ImGui.Separator();
            CubicHermiteSplineEditor.EditSpline("Amplitude Height Curve", AmplitudeHeightCurve, CURVE_PLOT_HEIGHT, ref needsUpdate, new float2(0, 1));
            ImGui.Unindent();
        }
    }

    /// <summary>
    /// Draws the GUI for any required data.
    /// </summary>
    protected virtual void DrawPlanetMaps(Celestial celestial, ref bool needsUpdate)
    {
    }

    /// <summary>
    /// Toggles specified requirement, if condition is true.
    /// </summary>
    public void ToggleFlag(ref ProceduralModifiersRenderData.ModifierRequirements flags, ProceduralModifiersRenderData.ModifierRequirements flag, bool condition)
    {
        flags = condition ? flags | flag : flags & ~flag;
    }

    /// <summary>
    /// Updates all required flags when any parameter changes.
    /// </summary>
    public virtual void UpdateFlags()
    {
    }

    /// <summary>
    /// Called after the reference has been loaded.
    /// </summary>
    /// <param name="mod">The mod from which this reference was loaded.</param>
    public virtual void OnDataLoad(Mod mod)
    {
        // Enum.TryParse also accepts numeric strings, even undefined values, which is why IsValid
        // range-checks Type. On failure the constructor's default Type stays.
        if (Enum.TryParse(TypeString, out ProceduralModifiersRenderData.ModifierType type))
            Type = type;
        else
            DefaultCategory.Log.Error($"Failed to parse procedural Modifier type from string: {TypeString}");

        Frequency?.OnDataLoad(mod);
        Amplitude?.OnDataLoad(mod);
        AmplitudeHeightCurve?.OnDataLoad(mod);

        // Runs last so the derived flags see the loaded values.
        UpdateFlags();
    }

    /// <summary>
    /// Used to parse and store the BiomeId references gathered from the raw XML modifier
    /// </summary>
    public void ProcessBiomes(BiomesReference biomesReference)
    {
        if (!string.IsNullOrEmpty(RawBiomes))
        {
            // Naming any biome restricts the mask to just those biomes. A list of only commas or
            // spaces yields no names and a mask of 0, so the modifier applies nowhere. Example:
            // ids 2 and 5 give 0b100100 = 36.
            BiomeMask = 0;

            string[] biomeNames = RawBiomes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string biomeName in biomeNames)
            {
                int biomeId = biomesReference.GetBiomeId(biomeName);
                // Ids should lie in 0..31. The uint shift count is taken modulo 32, so id 33 sets
                // bit 1.
                BiomeMask |= 1u << biomeId;
            }
        }
        else
        {
            BiomeMask = uint.MaxValue;
        }
    }

    /// <summary>
    /// Determines whether the reference has valid data.
    /// </summary>
    public virtual bool IsValid()
    {
        // An empty Name makes the modifier invalid.
        return Seed.IsValid()
               && !string.IsNullOrEmpty(Name)
               && Type >= 0
               && Type < ProceduralModifiersRenderData.ModifierType.Num
               && Frequency.IsValid()
               && Amplitude.IsValid();
    }

    /// <summary>
    /// Adds this modifier's contribution to heightKm and gradient. The base version adds nothing.
    /// </summary>
    public virtual void Evaluate(ProceduralModifiersRenderData renderData, ref ProceduralModifiersRenderData.ModifierInputData modData, ref float heightKm, ref float3 gradient)
    {
    }
}
