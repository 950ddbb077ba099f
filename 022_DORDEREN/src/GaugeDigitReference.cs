/*
 * Extends the character rect into a digit with an optional border and one value binding, chosen by
 * XML element name, whose packed words fill the second half of the first data word. The second
 * data word keeps the character layout but puts the border colour in Z and the border thickness in
 * the flags byte of W.
 */
using Ellatix.Numerics;
using System;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace DORDEREN
{
    public class GaugeDigitReference : GaugeCharacterReference, IBoundRect<GaugeBinding>
    {
        public override string ClassName => "Digit";

        [XmlElement("Border")]
        public FloatReference? Border = null;
        [XmlElement("BorderColor")]
        public ColorRgbaReference BorderColor = new ColorRgbaReference(new float4(0.0f, 0.0f, 0.0f, 1.0f));
        public const float DEFAULT_BORDER = 0.01f;

        [XmlElement("Value", typeof(GaugeValueBinding))]
        [XmlElement("Unit", typeof(GaugeDigitUnitBinding))]
        [XmlElement("TimeUnit", typeof(GaugeDigitTimeUnitBinding))]
        [XmlElement("DistanceUnit", typeof(GaugeDigitDistanceUnitBinding))]
        [XmlElement("Sign", typeof(GaugeSignBinding))]
        public GaugeBinding? Binding { get; set; }

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            Border?.OnDataLoad(mod);
            BorderColor.OnDataLoad(mod);
            Binding?.OnDataLoad(mod);
        }

        /// <summary>
        /// The border colour is written unless it is opaque black with no indexed colour.
        /// </summary>
        public bool ShouldSerializeBorderColor() => BorderColor.R != 0 || BorderColor.G != 0 || BorderColor.B != 0 || BorderColor.A != 1.0f || BorderColor.IndexedColor != IndexedColor.Invalid;

        /// <summary>
        /// With no binding this packs all zeros; otherwise the binding's two words go into Z and W.
        /// </summary>
        public override uint4 PackData0() => Binding?.PackData() is { } r ? new uint4(0, 0, r.X, r.Y) : uint4.Zero;

        public override uint4 PackData1()
        {
            uint4 baseData = base.PackData1();
            baseData.Z = PackRgba8(BorderColor);
            // The thickness is clamped to 0..1 before packing; with no Border the default 0.01
            // gives (uint)2.55, which is 2, in the flags byte.
            var border = (uint)(Math.Clamp(Border?.Value ?? DEFAULT_BORDER, 0f, 1f) * 255f) & 0xFFu;
            baseData.W = PackScaleWithFlags(border);
            return baseData;
        }
    }
}
