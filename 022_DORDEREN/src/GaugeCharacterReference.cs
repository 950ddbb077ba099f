/*
 * Describes a single text character on a gauge, with text, background and disabled colours and a
 * text scale, and packs them into four 32-bit words for rendering. The colour references are
 * loaded along with the rect, and XML output leaves out the background and disabled colours while
 * they hold their defaults. The disabled colour has no word of its own: its red goes into the
 * alpha byte of the text colour, and its green and blue go into the top two bytes of the scale
 * word.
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
    public class GaugeCharacterReference : GaugeRectReference
    {
        public override string ClassName => "Char";

        [XmlElement("TextColor")]
        public ColorRgbReference TextColor = new ColorRgbReference(new float3(1f, 1f, 1f));
        [XmlElement("BackColor")]
        public ColorRgbaReference BackgroundColor = new ColorRgbaReference(new float4(ColorRgbReference.GetIndexedRgb(IndexedColor.AlmostBlack), 0.0f));
        [XmlElement("DisabledColor")]
        public ColorRgbReference DisabledColor = new ColorRgbReference(new float3(0.10f));
        [XmlAttribute("TextScale")]
        public float TextScale = 1.0f;

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            TextColor.OnDataLoad(mod);
            BackgroundColor.OnDataLoad(mod);
            DisabledColor.OnDataLoad(mod);
        }

        /// <summary>
        /// The background is written unless it is all-zero RGBA with no indexed colour.
        /// </summary>
        public bool ShouldSerializeBackgroundColor() => !(BackgroundColor.A == 0.0 && BackgroundColor.R == 0.0 && BackgroundColor.G == 0.0 && BackgroundColor.B == 0.0) || BackgroundColor.IndexedColor != IndexedColor.Invalid;
        /// <summary>
        /// The disabled colour is written unless it is the 0.10 grey with no indexed colour.
        /// </summary>
        public bool ShouldSerializeDisabledColor() => DisabledColor.R != 0.10f || DisabledColor.G != 0.10f || DisabledColor.B != 0.10f || DisabledColor.IndexedColor != IndexedColor.Invalid;

        public override uint4 PackData1()
        {
            float3 disabled = DisabledColor;

            // Z is left zero here for subclasses to fill, and W carries the scale with an empty
            // flags byte.
            return new uint4
            {
                X = PackRgba8(TextColor, disabled.X),
                Y = PackRgba8(BackgroundColor),
                Z = 0U,
                W = PackScaleWithFlags(0U),
            };
        }

        /// <summary>
        /// Each channel is clamped to 0..1 and truncated to a byte, red lowest and alpha highest;
        /// 0.5 becomes 127 and 1.0 becomes 255.
        /// </summary>
        protected static uint PackRgba8(float r, float g, float b, float a)
        {
            uint c = 0;
            c |= (uint)(Math.Clamp(r, 0f, 1f) * 255f);
            c |= (uint)(Math.Clamp(g, 0f, 1f) * 255f) << 8;
            c |= (uint)(Math.Clamp(b, 0f, 1f) * 255f) << 16;
            c |= (uint)(Math.Clamp(a, 0f, 1f) * 255f) << 24;
            return c;
        }

        protected static uint PackRgba8(ColorRgbReference c, float alpha = 1.0f)
        {
            float3 val = c;
            return PackRgba8(val.X, val.Y, val.Z, alpha);
        }

        protected static uint PackRgba8(ColorRgbaReference c)
        {
            float4 val = c;
            return PackRgba8(val.X, val.Y, val.Z, val.W);
        }

        /// <summary>
        /// Scales above 1 all pack as 255, so the byte only covers 0..1, and only the low byte of
        /// flags is kept.
        /// </summary>
        protected uint PackScaleWithFlags(uint flags)
        {
            float3 disabled = DisabledColor;

            // byte 0: TextScale, byte 1: flags
            uint packed = (uint)(Math.Clamp(TextScale, 0f, 1f) * 255f) & 0xFF;
            packed |= ((flags & 0xFFu) << 8);
            packed |= ((uint)(Math.Clamp(disabled.Y, 0f, 1f) * 255f) & 0xFF) << 16;
            packed |= ((uint)(Math.Clamp(disabled.Z, 0f, 1f) * 255f) & 0xFF) << 24;
            return packed;
        }
    }
}
