/*
 * Defines a fixed palette of named colour presets as static read-only properties nested in
 * DORDERENColor.Xkcd. Each property is expression-bodied, so every read calls
 * Ellatix.Numerics.float3.Rgb with three float literals and returns the result as an
 * Ellatix.Numerics.Color.Preset. That compiles only if Rgb's result is that type or converts
 * implicitly to it. Nothing is cached, no state is shared between properties, and no call order is
 * needed. Every component written here lies from 0 to 1 inclusive.
 */
namespace DORDEREN;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        /// <summary>
        /// The names are fully qualified because no using directive brings Ellatix.Numerics into
        /// scope here; dropping the prefix breaks resolution. Components checked across this list
        /// equal a whole number over 255 to float precision: 0.003921569 is 1/255, 0.5333334 is
        /// 136/255 and 0.6235294 is 159/255.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset TealBlue => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.5333334f, 0.6235294f);
        public static Ellatix.Numerics.Color.Preset LightishBlue => Ellatix.Numerics.float3.Rgb(0.2392157f, 0.4784314f, 0.9921569f);
        public static Ellatix.Numerics.Color.Preset PurpleyBlue => Ellatix.Numerics.float3.Rgb(0.372549f, 0.2039216f, 0.9058824f);
        public static Ellatix.Numerics.Color.Preset LightIndigo => Ellatix.Numerics.float3.Rgb(0.427451f, 0.3529412f, 0.8117647f);
        /// <summary>
        /// A literal 0f is used where a component is exactly zero, as in this third argument. The
        /// other two follow the 255-step pattern: 0.454902 × 255 = 116 and 0.5215687 × 255 = 133.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset SwampGreen => Ellatix.Numerics.float3.Rgb(0.454902f, 0.5215687f, 0f);
        public static Ellatix.Numerics.Color.Preset BrownGreen => Ellatix.Numerics.float3.Rgb(0.4392157f, 0.4235294f, 0.06666667f);
        /// <summary>
        /// Small components stay exact multiples of 1/255: 0.2352941 × 255 = 60 and 0.03137255 ×
        /// 255 = 8, giving the triple (60, 0, 8) on that scale.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset DarkMaroon => Ellatix.Numerics.float3.Rgb(0.2352941f, 0f, 0.03137255f);
        /// <summary>
        /// 0.7960784 × 255 = 203 and 0.9607843 × 255 = 245, with 0f in the middle argument.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset HotPurple => Ellatix.Numerics.float3.Rgb(0.7960784f, 0f, 0.9607843f);
        public static Ellatix.Numerics.Color.Preset DarkForestGreen => Ellatix.Numerics.float3.Rgb(0f, 0.1764706f, 0.01568628f);
        public static Ellatix.Numerics.Color.Preset FadedBlue => Ellatix.Numerics.float3.Rgb(0.3960784f, 0.5490196f, 0.7333333f);
        public static Ellatix.Numerics.Color.Preset DrabGreen => Ellatix.Numerics.float3.Rgb(0.454902f, 0.5843138f, 0.3176471f);
        /// <summary>
        /// 1f is the top of the range and 0.4 is exactly 102/255. When adding an entry, a whole
        /// number n out of 255 is written as n/255 rounded to float, for example 185/255 =
        /// 0.7254902 here.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset LightLimeGreen => Ellatix.Numerics.float3.Rgb(0.7254902f, 1f, 0.4f);
        public static Ellatix.Numerics.Color.Preset SnotGreen => Ellatix.Numerics.float3.Rgb(0.6156863f, 0.7568628f, 0f);
        public static Ellatix.Numerics.Color.Preset Yellowish => Ellatix.Numerics.float3.Rgb(0.9803922f, 0.9333333f, 0.4f);
        public static Ellatix.Numerics.Color.Preset LightBlueGreen => Ellatix.Numerics.float3.Rgb(0.4941176f, 0.9843137f, 0.7019608f);
        /// <summary>
        /// The f suffix makes every literal a float. A double literal such as 0.172549 has no
        /// implicit conversion to float, so dropping the suffix does not compile wherever a float
        /// parameter is expected.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset Bordeaux => Ellatix.Numerics.float3.Rgb(0.4823529f, 0f, 0.172549f);
        public static Ellatix.Numerics.Color.Preset LightMauve => Ellatix.Numerics.float3.Rgb(0.7607843f, 0.572549f, 0.6313726f);
        /// <summary>
        /// This entry and TealBlue share the first argument 1/255 but differ in the other two:
        /// 0.4823529 is 123/255 and 0.572549 is 146/255. Distinct names are separate properties
        /// even when values lie close together.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset Ocean => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.4823529f, 0.572549f);
        public static Ellatix.Numerics.Color.Preset Marigold => Ellatix.Numerics.float3.Rgb(0.9882353f, 0.7529412f, 0.02352941f);
        public static Ellatix.Numerics.Color.Preset MuddyGreen => Ellatix.Numerics.float3.Rgb(0.3960784f, 0.454902f, 0.1960784f);
        public static Ellatix.Numerics.Color.Preset DullOrange => Ellatix.Numerics.float3.Rgb(0.8470588f, 0.5254902f, 0.2313726f);
        public static Ellatix.Numerics.Color.Preset Steel => Ellatix.Numerics.float3.Rgb(0.4509804f, 0.5215687f, 0.5843138f);
        public static Ellatix.Numerics.Color.Preset ElectricPurple => Ellatix.Numerics.float3.Rgb(0.6666667f, 0.1372549f, 1f);
        public static Ellatix.Numerics.Color.Preset FluorescentGreen => Ellatix.Numerics.float3.Rgb(0.03137255f, 1f, 0.03137255f);
        public static Ellatix.Numerics.Color.Preset YellowishBrown => Ellatix.Numerics.float3.Rgb(0.6078432f, 0.4784314f, 0.003921569f);
        public static Ellatix.Numerics.Color.Preset Blush => Ellatix.Numerics.float3.Rgb(0.9490196f, 0.6196079f, 0.5568628f);
        public static Ellatix.Numerics.Color.Preset SoftGreen => Ellatix.Numerics.float3.Rgb(0.4352941f, 0.7607843f, 0.4627451f);
        /// <summary>
        /// Both ends of the range appear in one triple: 1f, then 0.3568628 (91/255), then 0f.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset BrightOrange => Ellatix.Numerics.float3.Rgb(1f, 0.3568628f, 0f);
        public static Ellatix.Numerics.Color.Preset Lemon => Ellatix.Numerics.float3.Rgb(0.9921569f, 1f, 0.3215686f);
        public static Ellatix.Numerics.Color.Preset PurpleGrey => Ellatix.Numerics.float3.Rgb(0.5254902f, 0.4352941f, 0.5215687f);
        public static Ellatix.Numerics.Color.Preset AcidGreen => Ellatix.Numerics.float3.Rgb(0.5607843f, 0.9960784f, 0.03529412f);
        public static Ellatix.Numerics.Color.Preset PaleLavender => Ellatix.Numerics.float3.Rgb(0.9333333f, 0.8117647f, 0.9960784f);
        public static Ellatix.Numerics.Color.Preset VioletBlue => Ellatix.Numerics.float3.Rgb(0.3176471f, 0.03921569f, 0.7882353f);
        public static Ellatix.Numerics.Color.Preset LightForestGreen => Ellatix.Numerics.float3.Rgb(0.3098039f, 0.5686275f, 0.3254902f);
        public static Ellatix.Numerics.Color.Preset BurntRed => Ellatix.Numerics.float3.Rgb(0.6235294f, 0.1372549f, 0.01960784f);
        public static Ellatix.Numerics.Color.Preset KhakiGreen => Ellatix.Numerics.float3.Rgb(0.4470588f, 0.5254902f, 0.2235294f);
        public static Ellatix.Numerics.Color.Preset Cerise => Ellatix.Numerics.float3.Rgb(0.8705882f, 0.04705882f, 0.3843137f);
        public static Ellatix.Numerics.Color.Preset FadedPurple => Ellatix.Numerics.float3.Rgb(0.5686275f, 0.4313726f, 0.6f);
        public static Ellatix.Numerics.Color.Preset Apricot => Ellatix.Numerics.float3.Rgb(1f, 0.6941177f, 0.427451f);
        public static Ellatix.Numerics.Color.Preset DarkOliveGreen => Ellatix.Numerics.float3.Rgb(0.2352941f, 0.3019608f, 0.01176471f);
        public static Ellatix.Numerics.Color.Preset GreyBrown => Ellatix.Numerics.float3.Rgb(0.4980392f, 0.4392157f, 0.3254902f);
        public static Ellatix.Numerics.Color.Preset GreenGrey => Ellatix.Numerics.float3.Rgb(0.4666667f, 0.572549f, 0.4352941f);
        /// <summary>
        /// 0.05882353 × 255 = 15 and 0.8 × 255 = 204, so the triple is (1, 15, 204) on the 255
        /// scale.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset TrueBlue => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.05882353f, 0.8f);
        public static Ellatix.Numerics.Color.Preset PaleViolet => Ellatix.Numerics.float3.Rgb(0.8078431f, 0.682353f, 0.9803922f);
        public static Ellatix.Numerics.Color.Preset PeriwinkleBlue => Ellatix.Numerics.float3.Rgb(0.5607843f, 0.6f, 0.9843137f);
        public static Ellatix.Numerics.Color.Preset LightSkyBlue => Ellatix.Numerics.float3.Rgb(0.7764706f, 0.9882353f, 1f);
        public static Ellatix.Numerics.Color.Preset Blurple => Ellatix.Numerics.float3.Rgb(0.3333333f, 0.2235294f, 0.8f);
        public static Ellatix.Numerics.Color.Preset GreenBrown => Ellatix.Numerics.float3.Rgb(0.3294118f, 0.3058824f, 0.01176471f);
        public static Ellatix.Numerics.Color.Preset Bluegreen => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.4784314f, 0.4745098f);
        public static Ellatix.Numerics.Color.Preset BrightTeal => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.9764706f, 0.7764706f);
        public static Ellatix.Numerics.Color.Preset BrownishYellow => Ellatix.Numerics.float3.Rgb(0.7882353f, 0.6901961f, 0.01176471f);
        public static Ellatix.Numerics.Color.Preset PeaSoup => Ellatix.Numerics.float3.Rgb(0.572549f, 0.6f, 0.003921569f);
        public static Ellatix.Numerics.Color.Preset Forest => Ellatix.Numerics.float3.Rgb(0.04313726f, 0.3333333f, 0.03529412f);
        /// <summary>
        /// The last argument is written 0.5960785 rather than 0.5960784. Both round to the float
        /// nearest 152/255, so the small difference in the final digit does not change the stored
        /// value.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset BarneyPurple => Ellatix.Numerics.float3.Rgb(0.627451f, 0.01568628f, 0.5960785f);
        public static Ellatix.Numerics.Color.Preset Ultramarine => Ellatix.Numerics.float3.Rgb(0.1254902f, 0f, 0.6941177f);
        public static Ellatix.Numerics.Color.Preset Purplish => Ellatix.Numerics.float3.Rgb(0.5803922f, 0.3372549f, 0.5490196f);
        public static Ellatix.Numerics.Color.Preset PukeYellow => Ellatix.Numerics.float3.Rgb(0.7607843f, 0.7450981f, 0.05490196f);
        public static Ellatix.Numerics.Color.Preset BluishGrey => Ellatix.Numerics.float3.Rgb(0.454902f, 0.5450981f, 0.5921569f);
        public static Ellatix.Numerics.Color.Preset DarkPeriwinkle => Ellatix.Numerics.float3.Rgb(0.4f, 0.372549f, 0.8196079f);
        public static Ellatix.Numerics.Color.Preset DarkLilac => Ellatix.Numerics.float3.Rgb(0.6117647f, 0.427451f, 0.6470588f);
        public static Ellatix.Numerics.Color.Preset Reddish => Ellatix.Numerics.float3.Rgb(0.7686275f, 0.2588235f, 0.2509804f);
        public static Ellatix.Numerics.Color.Preset LightMaroon => Ellatix.Numerics.float3.Rgb(0.6352941f, 0.282353f, 0.3411765f);
        public static Ellatix.Numerics.Color.Preset DustyPurple => Ellatix.Numerics.float3.Rgb(0.509804f, 0.372549f, 0.5294118f);
        public static Ellatix.Numerics.Color.Preset TerraCotta => Ellatix.Numerics.float3.Rgb(0.7882353f, 0.3921569f, 0.2313726f);
        public static Ellatix.Numerics.Color.Preset Avocado => Ellatix.Numerics.float3.Rgb(0.5647059f, 0.6941177f, 0.2039216f);
        public static Ellatix.Numerics.Color.Preset MarineBlue => Ellatix.Numerics.float3.Rgb(0.003921569f, 0.2196078f, 0.4156863f);
        public static Ellatix.Numerics.Color.Preset TealGreen => Ellatix.Numerics.float3.Rgb(0.145098f, 0.6392157f, 0.4352941f);
        public static Ellatix.Numerics.Color.Preset SlateGrey => Ellatix.Numerics.float3.Rgb(0.3490196f, 0.3960784f, 0.427451f);
        public static Ellatix.Numerics.Color.Preset LighterGreen => Ellatix.Numerics.float3.Rgb(0.4588235f, 0.9921569f, 0.3882353f);
        public static Ellatix.Numerics.Color.Preset ElectricGreen => Ellatix.Numerics.float3.Rgb(0.1294118f, 0.9882353f, 0.05098039f);
        public static Ellatix.Numerics.Color.Preset DustyBlue => Ellatix.Numerics.float3.Rgb(0.3529412f, 0.5254902f, 0.6784314f);
        public static Ellatix.Numerics.Color.Preset GoldenYellow => Ellatix.Numerics.float3.Rgb(0.9960784f, 0.7764706f, 0.08235294f);
        /// <summary>
        /// Each read builds a fresh value through Rgb. Code that compares presets therefore depends
        /// on how Preset defines equality, not on reading the same property twice.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset BrightYellow => Ellatix.Numerics.float3.Rgb(1f, 0.9921569f, 0.003921569f);
        public static Ellatix.Numerics.Color.Preset LightLavender => Ellatix.Numerics.float3.Rgb(0.8745098f, 0.772549f, 0.9960784f);
        public static Ellatix.Numerics.Color.Preset Umber => Ellatix.Numerics.float3.Rgb(0.6980392f, 0.3921569f, 0f);
        public static Ellatix.Numerics.Color.Preset Poop => Ellatix.Numerics.float3.Rgb(0.4980392f, 0.3686275f, 0f);
        public static Ellatix.Numerics.Color.Preset DarkPeach => Ellatix.Numerics.float3.Rgb(0.8705882f, 0.4941176f, 0.3647059f);
        public static Ellatix.Numerics.Color.Preset JungleGreen => Ellatix.Numerics.float3.Rgb(0.01568628f, 0.509804f, 0.2627451f);
        /// <summary>
        /// Two components at 1f and one at 0.8313726 (212/255) give the triple (255, 255, 212).
        /// </summary>
        public static Ellatix.Numerics.Color.Preset Eggshell => Ellatix.Numerics.float3.Rgb(1f, 1f, 0.8313726f);
        public static Ellatix.Numerics.Color.Preset Denim => Ellatix.Numerics.float3.Rgb(0.2313726f, 0.3882353f, 0.5490196f);
        public static Ellatix.Numerics.Color.Preset YellowBrown => Ellatix.Numerics.float3.Rgb(0.7176471f, 0.5803922f, 0f);
        public static Ellatix.Numerics.Color.Preset DullPurple => Ellatix.Numerics.float3.Rgb(0.5176471f, 0.3490196f, 0.4941176f);
        public static Ellatix.Numerics.Color.Preset ChocolateBrown => Ellatix.Numerics.float3.Rgb(0.254902f, 0.09803922f, 0f);
        /// <summary>
        /// This entry is close to Bordeaux but not equal to it. Both start at 0.4823529 (123/255),
        /// but the middle argument here is 3/255 instead of 0 and the last is 35/255 instead of
        /// 44/255.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset WineRed => Ellatix.Numerics.float3.Rgb(0.4823529f, 0.01176471f, 0.1372549f);
        public static Ellatix.Numerics.Color.Preset NeonBlue => Ellatix.Numerics.float3.Rgb(0.01568628f, 0.8509804f, 1f);
        public static Ellatix.Numerics.Color.Preset DirtyGreen => Ellatix.Numerics.float3.Rgb(0.4f, 0.4941176f, 0.172549f);
        public static Ellatix.Numerics.Color.Preset LightTan => Ellatix.Numerics.float3.Rgb(0.9843137f, 0.9333333f, 0.6745098f);
        public static Ellatix.Numerics.Color.Preset IceBlue => Ellatix.Numerics.float3.Rgb(0.8431373f, 1f, 0.9960784f);
        public static Ellatix.Numerics.Color.Preset CadetBlue => Ellatix.Numerics.float3.Rgb(0.3058824f, 0.454902f, 0.5882353f);
        public static Ellatix.Numerics.Color.Preset DarkMauve => Ellatix.Numerics.float3.Rgb(0.5294118f, 0.2980392f, 0.3843137f);
        /// <summary>
        /// 0.8352941 × 255 = 213, followed by two full components of 1f.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset VeryLightBlue => Ellatix.Numerics.float3.Rgb(0.8352941f, 1f, 1f);
        public static Ellatix.Numerics.Color.Preset GreyPurple => Ellatix.Numerics.float3.Rgb(0.509804f, 0.427451f, 0.5490196f);
        public static Ellatix.Numerics.Color.Preset PastelPink => Ellatix.Numerics.float3.Rgb(1f, 0.7294118f, 0.8039216f);
        public static Ellatix.Numerics.Color.Preset VeryLightGreen => Ellatix.Numerics.float3.Rgb(0.8196079f, 1f, 0.7411765f);
        public static Ellatix.Numerics.Color.Preset DarkSkyBlue => Ellatix.Numerics.float3.Rgb(0.2666667f, 0.5568628f, 0.8941177f);
        public static Ellatix.Numerics.Color.Preset Evergreen => Ellatix.Numerics.float3.Rgb(0.01960784f, 0.2784314f, 0.1647059f);
        public static Ellatix.Numerics.Color.Preset DullPink => Ellatix.Numerics.float3.Rgb(0.8352941f, 0.5254902f, 0.6156863f);
        public static Ellatix.Numerics.Color.Preset Aubergine => Ellatix.Numerics.float3.Rgb(0.2392157f, 0.02745098f, 0.2039216f);
        /// <summary>
        /// Near-zero values are kept distinct from zero: the middle argument is 1/255, not 0f, and
        /// the first is 74/255 (0.2901961).
        /// </summary>
        public static Ellatix.Numerics.Color.Preset Mahogany => Ellatix.Numerics.float3.Rgb(0.2901961f, 0.003921569f, 0f);
        public static Ellatix.Numerics.Color.Preset ReddishOrange => Ellatix.Numerics.float3.Rgb(0.972549f, 0.282353f, 0.1098039f);
        /// <summary>
        /// 0.007843138 is 2/255, written with one more significant digit than most literals here. A
        /// float literal takes the nearest float value, so the number of digits shown does not
        /// change the result.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset DeepGreen => Ellatix.Numerics.float3.Rgb(0.007843138f, 0.3490196f, 0.05882353f);
        public static Ellatix.Numerics.Color.Preset VomitGreen => Ellatix.Numerics.float3.Rgb(0.5372549f, 0.6352941f, 0.01176471f);
        public static Ellatix.Numerics.Color.Preset PurplePink => Ellatix.Numerics.float3.Rgb(0.8784314f, 0.2470588f, 0.8470588f);
        public static Ellatix.Numerics.Color.Preset DustyPink => Ellatix.Numerics.float3.Rgb(0.8352941f, 0.5411765f, 0.5803922f);
        /// <summary>
        /// The final entry follows the same form as the rest, reading as 123, 178 and 116 out of
        /// 255. A new entry needs only another expression-bodied property of the same shape inside
        /// this class.
        /// </summary>
        public static Ellatix.Numerics.Color.Preset FadedGreen => Ellatix.Numerics.float3.Rgb(0.4823529f, 0.6980392f, 0.454902f);
    }
}
