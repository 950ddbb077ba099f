/*
 * A labelled, clickable gauge rect that forwards hover, click and release to an optional binding,
 * whose type is chosen by XML element name. It passes along the sound configured for each button
 * state. On load it packs the label text once and copies Repeat and SprintMultiplier onto the
 * binding, so RepackButtonText is needed after Label changes at run time. For rendering, the
 * packed label words carry the active color in their top bytes, and the second data block holds
 * the idle color and the binding's state flags.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class GaugeButtonReference : GaugeCharacterReference, IGaugeInteractable, ILabelledGauge, IBoundRect<GaugeButtonBinding>
{
    [XmlAttribute("Label")]
    [System.ComponentModel.DefaultValue("")]
    public string Label { get; set; } = string.Empty;

    [XmlElement("IdleColor")]
    public ColorRgbReference IdleColor = new(new float3(0.175f, 0.18f, 0.19f));

    [XmlElement("ActiveColor")]
    public ColorRgbReference ActiveColor = new(ColorRgbReference.GetIndexedRgb(IndexedColor.Green));

    [XmlElement("WarpTo", typeof(GaugeButtonWarpTo))]
    [XmlElement("GameTime", typeof(GameTimeMode))]
    [XmlElement("NavBallMode", typeof(GaugeButtonNavBallMode))]
    [XmlElement("FlightComputer", typeof(GaugeButtonFlightComputer))]
    [XmlElement("ResourceToggle", typeof(GaugeButtonResourceToggle))]
    [XmlElement("BurnEdit", typeof(GaugeButtonBurn))]
    [XmlElement("Unbound", typeof(GaugeButtonBinding))]
    public GaugeButtonBinding? Binding { get; set; } = new GaugeButtonBinding();

    [XmlElement("SoundEvent")]
    public List<ButtonSoundEvent> Sounds = new();

    [XmlAttribute("Repeat")]
    [System.ComponentModel.DefaultValue(false)]
    public bool Repeat = false;

    [XmlAttribute("SprintMultiplier")]
    [System.ComponentModel.DefaultValue(1.0)]
    public double SprintMultiplier = 1.0;

    private uint4 _buttonText = uint4.Zero;

    public override string ClassName => "Button";

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        IdleColor.OnDataLoad(mod);
        ActiveColor.OnDataLoad(mod);

        _buttonText = GaugeLabel.Pack4(Label);

        Binding?.OnDataLoad(mod);
        if (Binding != null)
        {
            // The binding receives these values only here, so later changes to Repeat or
            // SprintMultiplier don't reach it.
            Binding.Repeat = Repeat;
            Binding.SprintMultiplier = SprintMultiplier;
        }
    }

    public void RepackButtonText()
    {
        _buttonText = GaugeLabel.Pack4(Label);
    }

    SoundReference? GetSound(ButtonState state)
    {
        // The first entry whose Action matches wins, later duplicates for the same state are
        // ignored, and no match returns null.
        foreach (var snd in Sounds)
            if (snd.Action == state)
                return ModLibrary.Get<SoundReference>(snd.SoundId);

        return null;
    }

    public void OnReleased()
    {
        Binding?.OnReleased(GetSound(ButtonState.Released));
    }

    public void OnHovered()
    {
        Binding?.OnHovered(GetSound(ButtonState.Hovered));

        if (Tooltip != null && !GaugeCanvas.ShowDebugging)
            ImGuiHelper.DrawTooltip(Tooltip, null);
    }

    public void OnClicked()
    {
        Binding?.OnClicked(GetSound(ButtonState.Pressed));
    }

    public override uint4 PackData0()
    {
        var packed0 = _buttonText;
        var activeColor = (float3)ActiveColor;
        // Pack4 fills only the low 24 bits of each word, so the top byte is free for a color
        // channel: a channel of 1.0 puts 255 in bits 24-31 of X, Y and Z, while W holds text only.
        packed0.X |= (uint)((byte)(Math.Clamp(activeColor.X, 0f, 1f) * 255) & 0xFF) << 24;
        packed0.Y |= (uint)((byte)(Math.Clamp(activeColor.Y, 0f, 1f) * 255) & 0xFF) << 24;
        packed0.Z |= (uint)((byte)(Math.Clamp(activeColor.Z, 0f, 1f) * 255) & 0xFF) << 24;
        return packed0;
    }

    public override uint4 PackData1()
    {
        var packed1 = base.PackData1();
        packed1.Z = PackRgba8(IdleColor); 
        // Only the low three bits of the binding's first word are kept, which in
        // GaugeButtonNavBallMode are pressed, active and disabled. With no binding the flags are
        // 0.
        packed1.W = PackScaleWithFlags(Binding?.PackData().X & 7 ?? 0);
        return packed1;
    }

    public void OnDrawUi()
    {
        Binding?.OnDrawUi();
    }
}
