/*
 * Exposes a fixed palette of named colors as static read-only properties nested under
 * DORDERENColor.Xkcd. Each property passes red, green and blue channel values to float3.Rgb and
 * returns the result as a Color.Preset. No field or other state is held: every property is
 * expression-bodied, so each read calls float3.Rgb again instead of returning a stored instance.
 * The properties never refer to one another, so their order carries no meaning, and adding,
 * removing or reordering one leaves the rest unchanged. Every channel value shown lies between 0
 * and 1.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        /// <summary>
        /// Channels are fractions of full intensity: 0.8392157, 0.7058824 and 0.9882353 times 255
        /// give 214, 180 and 252, so this entry matches the 8-bit triple (214, 180, 252).
        /// </summary>
        public static Color.Preset LightViolet =>
            float3.Rgb(0.8392157f, 0.7058824f, 0.9882353f);

        /// <summary>
        /// A channel of exactly zero is written as 0f. Here 0.007843138 is 2/255 and 0.2078431 is
        /// 53/255, giving the very dark triple (2, 0, 53).
        /// </summary>
        public static Color.Preset MidnightBlue =>
            float3.Rgb(0.007843138f, 0f, 0.2078431f);

        public static Color.Preset BluishPurple =>
            float3.Rgb(0.4392157f, 0.2313726f, 0.9058824f);

        /// <summary>
        /// On the 0 to 255 scale this is (253, 60, 6). New entries should keep the same fractional
        /// form, for example 60/255 written as 0.2352941f, rather than raw byte values.
        /// </summary>
        public static Color.Preset RedOrange =>
            float3.Rgb(0.9921569f, 0.2352941f, 0.02352941f);

        public static Color.Preset DarkMagenta =>
            float3.Rgb(0.5882353f, 0f, 0.3372549f);

        public static Color.Preset Greenish =>
            float3.Rgb(0.2509804f, 0.6392157f, 0.4078431f);

        public static Color.Preset OceanBlue =>
            float3.Rgb(0.01176471f, 0.4431373f, 0.6117647f);

        public static Color.Preset Coral =>
            float3.Rgb(0.9882353f, 0.3529412f, 0.3137255f);

        /// <summary>
        /// Two channels sit at exactly 1f and 0.7607843 is 194/255, so this is (255, 255, 194).
        /// </summary>
        public static Color.Preset Cream =>
            float3.Rgb(1f, 1f, 0.7607843f);

        public static Color.Preset ReddishBrown =>
            float3.Rgb(0.4980392f, 0.1686275f, 0.03921569f);

        public static Color.Preset BurntSienna =>
            float3.Rgb(0.6901961f, 0.3058824f, 0.05882353f);

        public static Color.Preset Brick =>
            float3.Rgb(0.627451f, 0.2117647f, 0.1372549f);

        public static Color.Preset Sage =>
            float3.Rgb(0.5294118f, 0.682353f, 0.4509804f);

        public static Color.Preset GreyGreen =>
            float3.Rgb(0.4705882f, 0.6078432f, 0.4509804f);

        /// <summary>
        /// All three channels are at 1f, the top of the range used throughout. Black further down
        /// is the matching all-0f case.
        /// </summary>
        public static Color.Preset White =>
            float3.Rgb(1f, 1f, 1f);

        public static Color.Preset RobinSEggBlue =>
            float3.Rgb(0.5960785f, 0.9372549f, 0.9764706f);

        public static Color.Preset MossGreen =>
            float3.Rgb(0.3960784f, 0.5450981f, 0.2196078f);

        public static Color.Preset SteelBlue =>
            float3.Rgb(0.3529412f, 0.4901961f, 0.6039216f);

        public static Color.Preset Eggplant =>
            float3.Rgb(0.2196078f, 0.03137255f, 0.2078431f);

        public static Color.Preset LightYellow =>
            float3.Rgb(1f, 0.9960784f, 0.4784314f);

        public static Color.Preset LeafGreen =>
            float3.Rgb(0.3607843f, 0.6627451f, 0.01568628f);

        /// <summary>
        /// The channels are not equal: 216, 220 and 214 out of 255. Green is the highest of the
        /// three, so this grey is slightly off neutral.
        /// </summary>
        public static Color.Preset LightGrey =>
            float3.Rgb(0.8470588f, 0.8627451f, 0.8392157f);

        /// <summary>
        /// Red and green are identical at 0.6470588, which is 165/255, and blue is only 2/255.
        /// </summary>
        public static Color.Preset Puke =>
            float3.Rgb(0.6470588f, 0.6470588f, 0.007843138f);

        public static Color.Preset PinkishPurple =>
            float3.Rgb(0.8392157f, 0.282353f, 0.8431373f);

        public static Color.Preset SeaBlue =>
            float3.Rgb(0.01568628f, 0.454902f, 0.5843138f);

        public static Color.Preset PalePurple =>
            float3.Rgb(0.7176471f, 0.5647059f, 0.8313726f);

        /// <summary>
        /// Each channel is one 1/255 step away from SteelBlue, (91, 124, 153) against (90, 125,
        /// 154). The two are easy to mix up when a color is matched by value. The 0.6f here is
        /// exactly 153/255.
        /// </summary>
        public static Color.Preset SlateBlue =>
            float3.Rgb(0.3568628f, 0.4862745f, 0.6f);

        public static Color.Preset BlueGrey =>
            float3.Rgb(0.3764706f, 0.4862745f, 0.5568628f);

        public static Color.Preset HunterGreen =>
            float3.Rgb(0.04313726f, 0.2509804f, 0.03137255f);

        public static Color.Preset Fuchsia =>
            float3.Rgb(0.9294118f, 0.05098039f, 0.8509804f);

        public static Color.Preset Crimson =>
            float3.Rgb(0.5490196f, 0f, 0.05882353f);

        public static Color.Preset PaleYellow =>
            float3.Rgb(1f, 1f, 0.5176471f);

        public static Color.Preset Ochre =>
            float3.Rgb(0.7490196f, 0.5647059f, 0.01960784f);

        /// <summary>
        /// Differs from Mustard, which is a separate entry: this is (210, 189, 10), while Mustard
        /// is (206, 179, 1).
        /// </summary>
        public static Color.Preset MustardYellow =>
            float3.Rgb(0.8235294f, 0.7411765f, 0.03921569f);

        public static Color.Preset LightRed =>
            float3.Rgb(1f, 0.2784314f, 0.2980392f);

        public static Color.Preset Cerulean =>
            float3.Rgb(0.01568628f, 0.5215687f, 0.8196079f);

        public static Color.Preset PalePink =>
            float3.Rgb(1f, 0.8117647f, 0.8627451f);

        public static Color.Preset DeepBlue =>
            float3.Rgb(0.01568628f, 0.007843138f, 0.4509804f);

        public static Color.Preset Rust =>
            float3.Rgb(0.6588235f, 0.2352941f, 0.03529412f);

        public static Color.Preset LightTeal =>
            float3.Rgb(0.5647059f, 0.8941177f, 0.7568628f);

        public static Color.Preset Slate =>
            float3.Rgb(0.3176471f, 0.3960784f, 0.4470588f);

        public static Color.Preset Goldenrod =>
            float3.Rgb(0.9803922f, 0.7607843f, 0.01960784f);

        public static Color.Preset DarkYellow =>
            float3.Rgb(0.8352941f, 0.7137255f, 0.03921569f);

        /// <summary>
        /// (54, 55, 55): red sits one step below the other two channels.
        /// </summary>
        public static Color.Preset DarkGrey =>
            float3.Rgb(0.2117647f, 0.2156863f, 0.2156863f);

        public static Color.Preset ArmyGreen =>
            float3.Rgb(0.2941177f, 0.3647059f, 0.08627451f);

        public static Color.Preset GreyBlue =>
            float3.Rgb(0.4196078f, 0.5450981f, 0.6431373f);

        /// <summary>
        /// Seafoam and SeafoamGreen are separate entries with different values. Green is 249 in
        /// both, but red is 128 against 122 and blue is 173 against 171.
        /// </summary>
        public static Color.Preset Seafoam =>
            float3.Rgb(0.5019608f, 0.9764706f, 0.6784314f);

        public static Color.Preset Puce =>
            float3.Rgb(0.6470588f, 0.4941176f, 0.3215686f);

        public static Color.Preset SpringGreen =>
            float3.Rgb(0.6627451f, 0.9764706f, 0.4431373f);

        public static Color.Preset DarkOrange =>
            float3.Rgb(0.7764706f, 0.3176471f, 0.007843138f);

        public static Color.Preset Sand =>
            float3.Rgb(0.8862745f, 0.7921569f, 0.4627451f);

        public static Color.Preset PastelGreen =>
            float3.Rgb(0.6901961f, 1f, 0.6156863f);

        public static Color.Preset Mint =>
            float3.Rgb(0.6235294f, 0.9960784f, 0.6901961f);

        public static Color.Preset LightOrange =>
            float3.Rgb(0.9921569f, 0.6666667f, 0.282353f);

        public static Color.Preset BrightPink =>
            float3.Rgb(0.9960784f, 0.003921569f, 0.6941177f);

        public static Color.Preset Chartreuse =>
            float3.Rgb(0.7568628f, 0.972549f, 0.03921569f);

        public static Color.Preset DeepPurple =>
            float3.Rgb(0.2117647f, 0.003921569f, 0.2470588f);

        public static Color.Preset DarkBrown =>
            float3.Rgb(0.2039216f, 0.1098039f, 0.007843138f);

        public static Color.Preset Taupe =>
            float3.Rgb(0.7254902f, 0.6352941f, 0.5058824f);

        public static Color.Preset PeaGreen =>
            float3.Rgb(0.5568628f, 0.6705883f, 0.07058824f);

        public static Color.Preset PukeGreen =>
            float3.Rgb(0.6039216f, 0.682353f, 0.02745098f);

        public static Color.Preset KellyGreen =>
            float3.Rgb(0.007843138f, 0.6705883f, 0.1803922f);

        public static Color.Preset SeafoamGreen =>
            float3.Rgb(0.4784314f, 0.9764706f, 0.6705883f);

        public static Color.Preset BlueGreen =>
            float3.Rgb(0.07450981f, 0.4941176f, 0.427451f);

        public static Color.Preset Khaki =>
            float3.Rgb(0.6666667f, 0.6509804f, 0.3843137f);

        public static Color.Preset Burgundy =>
            float3.Rgb(0.3803922f, 0f, 0.1372549f);

        public static Color.Preset DarkTeal =>
            float3.Rgb(0.003921569f, 0.3019608f, 0.3058824f);

        public static Color.Preset BrickRed =>
            float3.Rgb(0.5607843f, 0.07843138f, 0.007843138f);

        public static Color.Preset RoyalPurple =>
            float3.Rgb(0.2941177f, 0f, 0.4313726f);

        public static Color.Preset Plum =>
            float3.Rgb(0.345098f, 0.05882353f, 0.254902f);

        public static Color.Preset MintGreen =>
            float3.Rgb(0.5607843f, 1f, 0.6235294f);

        public static Color.Preset Gold =>
            float3.Rgb(0.8588235f, 0.7058824f, 0.04705882f);

        public static Color.Preset BabyBlue =>
            float3.Rgb(0.6352941f, 0.8117647f, 0.9960784f);

        public static Color.Preset YellowGreen =>
            float3.Rgb(0.7529412f, 0.9843137f, 0.1764706f);

        public static Color.Preset BrightPurple =>
            float3.Rgb(0.7450981f, 0.01176471f, 0.9921569f);

        /// <summary>
        /// Only the red channel is nonzero; 0.5176471 is 132/255.
        /// </summary>
        public static Color.Preset DarkRed =>
            float3.Rgb(0.5176471f, 0f, 0f);

        public static Color.Preset PaleBlue =>
            float3.Rgb(0.8156863f, 0.9960784f, 0.9960784f);

        public static Color.Preset GrassGreen =>
            float3.Rgb(0.2470588f, 0.6078432f, 0.04313726f);

        /// <summary>
        /// Navy and NavyBlue are distinct: this one is (1, 21, 62), and NavyBlue is (0, 17, 70).
        /// </summary>
        public static Color.Preset Navy =>
            float3.Rgb(0.003921569f, 0.08235294f, 0.2431373f);

        public static Color.Preset Aquamarine =>
            float3.Rgb(0.01568628f, 0.8470588f, 0.6980392f);

        public static Color.Preset BurntOrange =>
            float3.Rgb(0.7529412f, 0.3058824f, 0.003921569f);

        /// <summary>
        /// Equal red and blue of 12/255 with full green, giving (12, 255, 12). BrightGreen is a
        /// separate, close entry at (1, 255, 7).
        /// </summary>
        public static Color.Preset NeonGreen =>
            float3.Rgb(0.04705882f, 1f, 0.04705882f);

        public static Color.Preset BrightBlue =>
            float3.Rgb(0.003921569f, 0.3960784f, 0.9882353f);

        public static Color.Preset Rose =>
            float3.Rgb(0.8117647f, 0.3843137f, 0.4588235f);

        public static Color.Preset LightPink =>
            float3.Rgb(1f, 0.8196079f, 0.8745098f);

        public static Color.Preset Mustard =>
            float3.Rgb(0.8078431f, 0.7019608f, 0.003921569f);

        public static Color.Preset Indigo =>
            float3.Rgb(0.2196078f, 0.007843138f, 0.509804f);

        /// <summary>
        /// 0.6666667 and 0.1960784 are 170/255 and 50/255, so this entry is (170, 255, 50).
        /// </summary>
        public static Color.Preset Lime =>
            float3.Rgb(0.6666667f, 1f, 0.1960784f);

        public static Color.Preset SeaGreen =>
            float3.Rgb(0.3254902f, 0.9882353f, 0.6313726f);

        public static Color.Preset Periwinkle =>
            float3.Rgb(0.5568628f, 0.509804f, 0.9960784f);

        public static Color.Preset DarkPink =>
            float3.Rgb(0.7960784f, 0.254902f, 0.4196078f);

        public static Color.Preset OliveGreen =>
            float3.Rgb(0.4039216f, 0.4784314f, 0.01568628f);

        public static Color.Preset Peach =>
            float3.Rgb(1f, 0.6901961f, 0.4862745f);

        public static Color.Preset PaleGreen =>
            float3.Rgb(0.7803922f, 0.9921569f, 0.7098039f);

        public static Color.Preset LightBrown =>
            float3.Rgb(0.6784314f, 0.5058824f, 0.3137255f);

        public static Color.Preset HotPink =>
            float3.Rgb(1f, 0.007843138f, 0.5529412f);

        /// <summary>
        /// All channels are 0f, the low end of the range; White above is the opposite extreme.
        /// </summary>
        public static Color.Preset Black =>
            float3.Rgb(0f, 0f, 0f);

        public static Color.Preset Lilac =>
            float3.Rgb(0.8078431f, 0.6352941f, 0.9921569f);

        /// <summary>
        /// Has a red channel of exactly 0f; 0.06666667 is 17/255 and 0.2745098 is 70/255.
        /// </summary>
        public static Color.Preset NavyBlue =>
            float3.Rgb(0f, 0.06666667f, 0.2745098f);

        public static Color.Preset RoyalBlue =>
            float3.Rgb(0.01960784f, 0.01568628f, 0.6666667f);

        public static Color.Preset Beige =>
            float3.Rgb(0.9019608f, 0.854902f, 0.6509804f);

        public static Color.Preset Salmon =>
            float3.Rgb(1f, 0.4745098f, 0.4235294f);

        public static Color.Preset Olive =>
            float3.Rgb(0.4313726f, 0.4588235f, 0.05490196f);

        public static Color.Preset Maroon =>
            float3.Rgb(0.3960784f, 0f, 0.1294118f);

        /// <summary>
        /// Green at 1f with red at 1/255 and blue at 7/255.
        /// </summary>
        public static Color.Preset BrightGreen =>
            float3.Rgb(0.003921569f, 1f, 0.02745098f);
    }
}
