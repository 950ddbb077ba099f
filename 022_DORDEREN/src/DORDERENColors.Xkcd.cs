/*
 * Supplies a fixed palette of named colours as static read-only properties on the nested Xkcd
 * class of DORDERENColor, each one `Preset` built from three float channels passed to float3.Rgb
 * in red, green, blue order. Xkcd is declared partial, so its members here merge with any other
 * declaration of the same class and share one name space. Every shown channel lies in the range 0
 * to 1, and each matches a whole number divided by 255, so a value can be checked against an 8-bit
 * triple by multiplying by 255. The properties hold no state and need no call order.
 */
namespace DORDEREN;

using Ellatix.Numerics;
using Preset = Ellatix.Numerics.Color.Preset;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        /// <summary>
        /// Expression-bodied, so every read calls float3.Rgb again instead of returning a cached
        /// field. Ivory's channels 1, 1 and 0.7960784 correspond to 255, 255 and 203 out of 255:
        /// full red and green with slightly reduced blue.
        /// </summary>
        public static Preset Ivory => float3.Rgb(1f, 1f, 0.7960784f);
        public static Preset VeryLightPurple => float3.Rgb(0.9647059f, 0.8078431f, 0.9882353f);
        public static Preset LightNavy => float3.Rgb(0.08235294f, 0.3137255f, 0.5176471f);
        /// <summary>
        /// Channels keep about seven significant digits, so 0.01960784 here is 5/255 rounded into
        /// float precision; comparing against these values by exact equality relies on the same
        /// literal being used.
        /// </summary>
        public static Preset PinkRed => float3.Rgb(0.9607843f, 0.01960784f, 0.3098039f);
        public static Preset OliveBrown => float3.Rgb(0.3921569f, 0.3294118f, 0.01176471f);
        /// <summary>
        /// PoopBrown and ShitBrown further down differ by one or two steps of 1/255 per channel;
        /// they are separate properties, and callers get the exact triple only by using the
        /// matching name.
        /// </summary>
        public static Preset PoopBrown => float3.Rgb(0.4784314f, 0.3490196f, 0.003921569f);
        public static Preset MustardGreen => float3.Rgb(0.6588235f, 0.7098039f, 0.01568628f);
        public static Preset OceanGreen => float3.Rgb(0.2392157f, 0.6f, 0.4509804f);
        /// <summary>
        /// The smallest nonzero step in this table is 0.003921569, which is 1/255. VeryDarkBlue is
        /// 0, 1 and 51 out of 255, since 0.2 × 255 = 51.
        /// </summary>
        public static Preset VeryDarkBlue => float3.Rgb(0f, 0.003921569f, 0.2f);
        public static Preset DustyGreen => float3.Rgb(0.4627451f, 0.6627451f, 0.4509804f);
        /// <summary>
        /// LightNavy above and LightNavyBlue here are distinct entries with different channels,
        /// about 21, 80, 132 versus 46, 90, 136 out of 255.
        /// </summary>
        public static Preset LightNavyBlue => float3.Rgb(0.1803922f, 0.3529412f, 0.5333334f);
        public static Preset MintyGreen => float3.Rgb(0.04313726f, 0.9686275f, 0.4901961f);
        public static Preset Adobe => float3.Rgb(0.7411765f, 0.4235294f, 0.282353f);
        public static Preset Barney => float3.Rgb(0.6745098f, 0.1137255f, 0.7215686f);
        public static Preset JadeGreen => float3.Rgb(0.1686275f, 0.6862745f, 0.4156863f);
        public static Preset BrightLightBlue => float3.Rgb(0.1490196f, 0.9686275f, 0.9921569f);
        public static Preset LightLime => float3.Rgb(0.682353f, 0.9921569f, 0.4235294f);
        public static Preset DarkKhaki => float3.Rgb(0.6078432f, 0.5607843f, 0.3333333f);
        /// <summary>
        /// OrangeYellow traces to 255, 173 and 1 out of 255: 0.6784314 × 255 ≈ 173.0 and
        /// 0.003921569 × 255 ≈ 1.0.
        /// </summary>
        public static Preset OrangeYellow => float3.Rgb(1f, 0.6784314f, 0.003921569f);
        public static Preset Ocre => float3.Rgb(0.7764706f, 0.6117647f, 0.01568628f);
        public static Preset Maize => float3.Rgb(0.9568627f, 0.8156863f, 0.3294118f);
        public static Preset FadedPink => float3.Rgb(0.8705882f, 0.6156863f, 0.6745098f);
        public static Preset BritishRacingGreen => float3.Rgb(0.01960784f, 0.282353f, 0.05098039f);
        public static Preset Sandstone => float3.Rgb(0.7882353f, 0.682353f, 0.454902f);
        public static Preset MudBrown => float3.Rgb(0.3764706f, 0.2745098f, 0.05882353f);
        public static Preset LightSeaGreen => float3.Rgb(0.5960785f, 0.9647059f, 0.6901961f);
        public static Preset RobinEggBlue => float3.Rgb(0.5411765f, 0.945098f, 0.9960784f);
        public static Preset AquaMarine => float3.Rgb(0.1803922f, 0.9098039f, 0.7333333f);
        public static Preset DarkSeaGreen => float3.Rgb(0.06666667f, 0.5294118f, 0.3647059f);
        public static Preset SoftPink => float3.Rgb(0.9921569f, 0.6901961f, 0.7529412f);
        public static Preset OrangeyBrown => float3.Rgb(0.6941177f, 0.3764706f, 0.007843138f);
        public static Preset CherryRed => float3.Rgb(0.9686275f, 0.007843138f, 0.1647059f);
        public static Preset BurntYellow => float3.Rgb(0.8352941f, 0.6705883f, 0.03529412f);
        public static Preset BrownishGrey => float3.Rgb(0.5254902f, 0.4666667f, 0.372549f);
        public static Preset Camel => float3.Rgb(0.7764706f, 0.6235294f, 0.3490196f);
        public static Preset PurplishGrey => float3.Rgb(0.4784314f, 0.4078431f, 0.4980392f);
        public static Preset Marine => float3.Rgb(0.01568628f, 0.1803922f, 0.3764706f);
        public static Preset GreyishPink => float3.Rgb(0.7843137f, 0.5529412f, 0.5803922f);
        public static Preset PaleTurquoise => float3.Rgb(0.6470588f, 0.9843137f, 0.8352941f);
        public static Preset PastelYellow => float3.Rgb(1f, 0.9960784f, 0.4431373f);
        public static Preset BlueyPurple => float3.Rgb(0.3843137f, 0.254902f, 0.7803922f);
        /// <summary>
        /// CanaryYellow and PastelYellow share red 1 and green 0.9960784 (254/255) and differ only
        /// in blue, 64 versus 113 out of 255.
        /// </summary>
        public static Preset CanaryYellow => float3.Rgb(1f, 0.9960784f, 0.2509804f);
        public static Preset FadedRed => float3.Rgb(0.827451f, 0.2862745f, 0.3058824f);
        public static Preset Sepia => float3.Rgb(0.5960785f, 0.3686275f, 0.1686275f);
        public static Preset Coffee => float3.Rgb(0.6509804f, 0.5058824f, 0.2980392f);
        public static Preset BrightMagenta => float3.Rgb(1f, 0.03137255f, 0.9098039f);
        public static Preset Mocha => float3.Rgb(0.6156863f, 0.4627451f, 0.3176471f);
        public static Preset Ecru => float3.Rgb(0.9960784f, 1f, 0.7921569f);
        public static Preset Purpleish => float3.Rgb(0.5960785f, 0.3372549f, 0.5529412f);
        /// <summary>
        /// Exact zeros are written as 0f. Cranberry is 158, 0 and 58 out of 255, since 0.6196079 ×
        /// 255 ≈ 158.0 and 0.227451 × 255 ≈ 58.0.
        /// </summary>
        public static Preset Cranberry => float3.Rgb(0.6196079f, 0f, 0.227451f);
        public static Preset DarkishGreen => float3.Rgb(0.1568628f, 0.4862745f, 0.2156863f);
        public static Preset BrownOrange => float3.Rgb(0.7254902f, 0.4117647f, 0.007843138f);
        public static Preset DuskyRose => float3.Rgb(0.7294118f, 0.4078431f, 0.4509804f);
        public static Preset Melon => float3.Rgb(1f, 0.4705882f, 0.3333333f);
        public static Preset SicklyGreen => float3.Rgb(0.5803922f, 0.6980392f, 0.1098039f);
        public static Preset Silver => float3.Rgb(0.772549f, 0.7882353f, 0.7803922f);
        /// <summary>
        /// Short decimals such as 0.4 are still multiples of 1/255: 0.4 × 255 = 102, so PurplyBlue
        /// is 102, 26 and 238 out of 255.
        /// </summary>
        public static Preset PurplyBlue => float3.Rgb(0.4f, 0.1019608f, 0.9333333f);
        /// <summary>
        /// PurpleishBlue sits close to PurplyBlue, at 97, 64 and 239 out of 255; both names resolve
        /// to separate values.
        /// </summary>
        public static Preset PurpleishBlue => float3.Rgb(0.3803922f, 0.2509804f, 0.9372549f);
        public static Preset HospitalGreen => float3.Rgb(0.6078432f, 0.8980392f, 0.6666667f);
        public static Preset ShitBrown => float3.Rgb(0.4823529f, 0.345098f, 0.01568628f);
        public static Preset MidBlue => float3.Rgb(0.1529412f, 0.4156863f, 0.7019608f);
        public static Preset Amber => float3.Rgb(0.9960784f, 0.7019608f, 0.03137255f);
        public static Preset EasterGreen => float3.Rgb(0.5490196f, 0.9921569f, 0.4941176f);
        public static Preset SoftBlue => float3.Rgb(0.3921569f, 0.5333334f, 0.9176471f);
        public static Preset CeruleanBlue => float3.Rgb(0.01960784f, 0.4313726f, 0.9333333f);
        public static Preset GoldenBrown => float3.Rgb(0.6980392f, 0.4784314f, 0.003921569f);
        public static Preset BrightTurquoise => float3.Rgb(0.05882353f, 0.9960784f, 0.9764706f);
        public static Preset RedPink => float3.Rgb(0.9803922f, 0.1647059f, 0.3333333f);
        public static Preset RedPurple => float3.Rgb(0.509804f, 0.02745098f, 0.2784314f);
        public static Preset GreyishBrown => float3.Rgb(0.4784314f, 0.4156863f, 0.3098039f);
        public static Preset Vermillion => float3.Rgb(0.9568627f, 0.1960784f, 0.04705882f);
        public static Preset Russet => float3.Rgb(0.6313726f, 0.2235294f, 0.01960784f);
        public static Preset SteelGrey => float3.Rgb(0.4352941f, 0.509804f, 0.5411765f);
        public static Preset LighterPurple => float3.Rgb(0.6470588f, 0.3529412f, 0.9568627f);
        public static Preset BrightViolet => float3.Rgb(0.6784314f, 0.03921569f, 0.9921569f);
        /// <summary>
        /// PrussianBlue has zero red, and 0.2705882 and 0.4666667 give 69 and 119 out of 255.
        /// </summary>
        public static Preset PrussianBlue => float3.Rgb(0f, 0.2705882f, 0.4666667f);
        public static Preset SlateGreen => float3.Rgb(0.3960784f, 0.5529412f, 0.427451f);
        public static Preset DirtyPink => float3.Rgb(0.7921569f, 0.4823529f, 0.5019608f);
        public static Preset DarkBlueGreen => float3.Rgb(0f, 0.3215686f, 0.2862745f);
        public static Preset Pine => float3.Rgb(0.1686275f, 0.3647059f, 0.2039216f);
        public static Preset YellowyGreen => float3.Rgb(0.7490196f, 0.945098f, 0.1568628f);
        public static Preset DarkGold => float3.Rgb(0.7098039f, 0.5803922f, 0.0627451f);
        public static Preset Bluish => float3.Rgb(0.1607843f, 0.4627451f, 0.7333333f);
        public static Preset DarkishBlue => float3.Rgb(0.003921569f, 0.254902f, 0.509804f);
        /// <summary>
        /// DullRed repeats 0.2470588 (63/255) for green and blue, so only red, at 187/255,
        /// separates it from a grey.
        /// </summary>
        public static Preset DullRed => float3.Rgb(0.7333333f, 0.2470588f, 0.2470588f);
        public static Preset PinkyRed => float3.Rgb(0.9882353f, 0.1490196f, 0.2784314f);
        /// <summary>
        /// Bronze is 168, 121 and 0 out of 255; the trailing 0f leaves blue entirely absent.
        /// </summary>
        public static Preset Bronze => float3.Rgb(0.6588235f, 0.4745098f, 0f);
        public static Preset PaleTeal => float3.Rgb(0.509804f, 0.7960784f, 0.6980392f);
        public static Preset MilitaryGreen => float3.Rgb(0.4f, 0.4862745f, 0.2431373f);
        public static Preset BarbiePink => float3.Rgb(0.9960784f, 0.2745098f, 0.6470588f);
        public static Preset BubblegumPink => float3.Rgb(0.9960784f, 0.5137255f, 0.8f);
        public static Preset PeaSoupGreen => float3.Rgb(0.5803922f, 0.6509804f, 0.09019608f);
        public static Preset DarkMustard => float3.Rgb(0.6588235f, 0.5372549f, 0.01960784f);
        /// <summary>
        /// Shit, at 127, 95 and 0 out of 255, is near OliveBrown and the other browns listed here
        /// but is a separate constant.
        /// </summary>
        public static Preset Shit => float3.Rgb(0.4980392f, 0.372549f, 0f);
        public static Preset MediumPurple => float3.Rgb(0.6196079f, 0.2627451f, 0.6352941f);
        public static Preset VeryDarkGreen => float3.Rgb(0.02352941f, 0.1803922f, 0.01176471f);
        public static Preset Dirt => float3.Rgb(0.5411765f, 0.4313726f, 0.2705882f);
        public static Preset DuskyPink => float3.Rgb(0.8f, 0.4784314f, 0.5450981f);
        public static Preset RedViolet => float3.Rgb(0.6196079f, 0.003921569f, 0.4078431f);
        public static Preset LemonYellow => float3.Rgb(0.9921569f, 1f, 0.2196078f);
        public static Preset Pistachio => float3.Rgb(0.7529412f, 0.9803922f, 0.5450981f);
        public static Preset DullYellow => float3.Rgb(0.9333333f, 0.8627451f, 0.3568628f);
        public static Preset DarkLimeGreen => float3.Rgb(0.4941176f, 0.7411765f, 0.003921569f);
        /// <summary>
        /// DenimBlue traces to 59, 91 and 146 out of 255; as with every entry, a changed literal
        /// changes the returned colour for all callers at once, since nothing else stores these
        /// channels.
        /// </summary>
        public static Preset DenimBlue => float3.Rgb(0.2313726f, 0.3568628f, 0.572549f);
    }
}
