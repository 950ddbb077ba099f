/*
 * A gauge rect whose label is packed once on load and returned as its first data block, so a later
 * Label change shows only after another load.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class GaugeLabelReference : GaugeCharacterReference, ILabelledGauge
{
    private const int MAX_CHARS = 16;

    [XmlAttribute("Label")]
    public string Label { get; set; } = string.Empty;

    private uint4 _labelText = uint4.Zero;

    public override string ClassName => "Label";

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        _labelText = GaugeLabel.Pack4(Label);
    }

    public override uint4 PackData0() => _labelText;
}
