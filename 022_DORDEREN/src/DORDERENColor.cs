/*
 * Defines a palette of named colors as static members of DORDERENColor, each built by a static
 * Rgb, Rgba or Grayscale helper on byte4, float4 or float3 and typed as Color.Preset. The members
 * come in two forms. The top-level entries are static readonly fields, computed once when the
 * struct's static fields are initialized. The F0 and Xkcd entries are expression-bodied
 * properties, so each read calls the helper again. No member depends on another, so they can be
 * read in any order.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public partial struct DORDERENColor
{
    // Common Colors
    public static readonly Color.Preset LightBlue = byte4.Rgb(66, 200, 245);
    /// <summary>
    /// LightBlue above passes whole-number byte4 channels up to 245, while Orange and every later
    /// entry pass floats that all lie between 0 and 1, so the two styles cannot be swapped without
    /// rescaling the numbers.
    /// </summary>
    public static readonly Color.Preset Orange = float4.Rgb(1f, .5f, 0);
    /// <summary>
    /// Grayscale takes one argument here and two in the entries below; the extra second argument
    /// appears only on the entries named Transparent.
    /// </summary>
    public static readonly Color.Preset DarkGrey = float4.Grayscale(.2f);
    public static readonly Color.Preset LightGrey = float4.Grayscale(.8f);
    /// <summary>
    /// Every translucent preset in this group uses the same .4f value, either as Grayscale's second
    /// argument or as Rgba's fourth, so changing the shared level means editing all eight lines
    /// together.
    /// </summary>
    public static readonly Color.Preset BlackTransparent = float4.Grayscale(0, .4f);
    public static readonly Color.Preset WhiteTransparent = float4.Grayscale(1, .4f);
    public static readonly Color.Preset RedTransparent = float4.Rgba(1, 0, 0, .4f);
    public static readonly Color.Preset GreenTransparent = float4.Rgba(0, 1, 0, .4f);
    public static readonly Color.Preset BlueTransparent = float4.Rgba(0, 0, 1, .4f);
    public static readonly Color.Preset YellowTransparent = float4.Rgba(1, 1, 0, .4f);
    public static readonly Color.Preset CyanTransparent = float4.Rgba(0, 1, 1, .4f);
    public static readonly Color.Preset MagentaTransparent = float4.Rgba(1, 0, 1, .4f);
    /// <summary>
    /// Transparent passes 0 for both Grayscale arguments, unlike BlackTransparent, which keeps .4f
    /// as its second argument.
    /// </summary>
    public static readonly Color.Preset Transparent = float4.Grayscale(0, 0);

    /// <summary>
    /// These members are properties rather than fields, so every access runs float3.Rgb again
    /// instead of returning a value stored once at type initialization.
    /// </summary>
    public static class F0
    {
        /// <summary>
        /// float3.Rgb takes only three channels, so F0 and Xkcd entries never pass the fourth
        /// argument that the float4 fields above use.
        /// </summary>
        public static Color.Preset BadassGreen => float3.Rgb(.7215686f, .792156f, .44705883f);
        public static Color.Preset NotSoGoodOrange => float3.Rgb(1f, .694f, 0f);
        public static Color.Preset UIGrey => float3.Rgb(.2122261f, .2260669f, .2399077f);
        public static Color.Preset UnnamedCyan => float3.Rgb(.3720415f, .7411765f, .7257529f);
        public static Color.Preset NeutralUIGrey => float3.Rgb(.7941176f, .778234f, .7182093f);
    }

    public static partial class Xkcd
    {
        /// <summary>
        /// Xkcd follows the same property pattern as F0. Code that reads an entry many times, for
        /// example inside a per-frame loop, repeats the Rgb call on every access unless it keeps
        /// the result in a local.
        /// </summary>
        public static Color.Preset CloudyBlue => float3.Rgb(.6745098f, .7607843f, .8509804f);
        public static Color.Preset DarkPastelGreen => float3.Rgb(.3372549f, .682353f, .3411765f);
        public static Color.Preset Dust => float3.Rgb(.6980392f, .6f, .4313726f);
        /// <summary>
        /// The factor 1f leaves a float unchanged, so 1f * 0.01568628f gives exactly 0.01568628f.
        /// The same holds for every entry below written in this form.
        /// </summary>
        public static Color.Preset ElectricLime => float3.Rgb(.6588235f, 1f, 1f * 0.01568628f);
        public static Color.Preset FreshGreen => float3.Rgb(.4117647f, .8470588f, .3098039f);
        public static Color.Preset LightEggplant => float3.Rgb(.5372549f, .2705882f, .5215687f);
        public static Color.Preset NastyGreen => float3.Rgb(.4392157f, .6980392f, .2470588f);
        /// <summary>
        /// Two of the three channels are exactly 1f, the top of the 0 to 1 range the float entries
        /// keep to.
        /// </summary>
        public static Color.Preset ReallyLightBlue => float3.Rgb(.8313726f, 1f, 1f);
        public static Color.Preset Tea => float3.Rgb(.3960784f, .6705883f, .4862745f);
        public static Color.Preset WarmPurple => float3.Rgb(.5843138f, .1803922f, .5607843f);
        public static Color.Preset YellowishTan => float3.Rgb(.9882353f, .9882353f, .5058824f);
        public static Color.Preset Cement => float3.Rgb(.6470588f, .6392157f, .5686275f);
        public static Color.Preset DarkGrassGreen => float3.Rgb(.2196078f, .5019608f, 1f * 0.01568628f);
        public static Color.Preset DustyTeal => float3.Rgb(.2980392f, .5647059f, .5215687f);
        public static Color.Preset GreyTeal => float3.Rgb(.3686275f, .6078432f, .5411765f);
        public static Color.Preset MacaroniAndCheese => float3.Rgb(.9372549f, .7058824f, .2078431f);
        public static Color.Preset PinkishTan => float3.Rgb(.8509804f, .6078432f, .509804f);
        public static Color.Preset Spruce => float3.Rgb(1f * 0.03921569f, .372549f, .2196078f);
        /// <summary>
        /// Both multiplied literals evaluate to their plain values, so this reads as
        /// Rgb(0.04705882f, 0.02352941f, .9686275f).
        /// </summary>
        public static Color.Preset StrongBlue => float3.Rgb(1f * 0.04705882f, 1f * 0.02352941f, .9686275f);
        public static Color.Preset ToxicGreen => float3.Rgb(.3803922f, .8705882f, .1647059f);
        public static Color.Preset WindowsBlue => float3.Rgb(.2156863f, .4705882f, .7490196f);
        public static Color.Preset BlueBlue => float3.Rgb(.1333333f, .2588235f, .7803922f);
        public static Color.Preset BlueWithAHintOfPurple => float3.Rgb(.3254902f, .2352941f, .7764706f);
        public static Color.Preset Booger => float3.Rgb(.6078432f, .7098039f, .2352941f);
        public static Color.Preset BrightSeaGreen => float3.Rgb(1f * 0.01960784f, 1f, .6509804f);
        public static Color.Preset DarkGreenBlue => float3.Rgb(.1215686f, .3882353f, .3411765f);
        public static Color.Preset DeepTurquoise => float3.Rgb(1f * 0.003921569f, .4509804f, .454902f);
        public static Color.Preset GreenTeal => float3.Rgb(1f * 0.04705882f, .7098039f, .4666667f);
        /// <summary>
        /// The middle channel is the only one written with a 1f factor; it still equals
        /// 0.02745098f.
        /// </summary>
        public static Color.Preset StrongPink => float3.Rgb(1f, 1f * 0.02745098f, .5372549f);
        public static Color.Preset Bland => float3.Rgb(.6862745f, .6588235f, .5450981f);
        public static Color.Preset DeepAqua => float3.Rgb(.03137255f, .4705882f, .4980392f);
        public static Color.Preset LavenderPink => float3.Rgb(.8666667f, .5215687f, .8431373f);
        public static Color.Preset LightMossGreen => float3.Rgb(.6509804f, .7843137f, .4588235f);
        public static Color.Preset LightSeafoamGreen => float3.Rgb(.654902f, 1f, .7098039f);
        public static Color.Preset OliveYellow => float3.Rgb(.7607843f, .7176471f, .03529412f);
        public static Color.Preset PigPink => float3.Rgb(.9058824f, .5568628f, .6470588f);
        public static Color.Preset DeepLilac => float3.Rgb(.5882353f, .4313726f, .7411765f);
        public static Color.Preset Desert => float3.Rgb(.8f, .6784314f, .3764706f);
        public static Color.Preset DustyLavender => float3.Rgb(.6745098f, .5254902f, .6588235f);
        public static Color.Preset PurpleyGrey => float3.Rgb(.5803922f, .4941176f, .5803922f);
        public static Color.Preset Purply => float3.Rgb(.5960785f, .2470588f, .6980392f);
        public static Color.Preset CandyPink => float3.Rgb(1f, .3882353f, .9137255f);
        public static Color.Preset LightPastelGreen => float3.Rgb(.6980392f, .9843137f, .6470588f);
        public static Color.Preset BoringGreen => float3.Rgb(.3882353f, .7019608f, .3960784f);
        public static Color.Preset KiwiGreen => float3.Rgb(.5568628f, .8980392f, .2470588f);
        public static Color.Preset LightGreyGreen => float3.Rgb(.7176471f, .8823529f, .6313726f);
        public static Color.Preset OrangePink => float3.Rgb(1f, .4352941f, .3215686f);
        public static Color.Preset TeaGreen => float3.Rgb(.7411765f, .972549f, .6392157f);
        public static Color.Preset VeryLightBrown => float3.Rgb(.8274510f, .7137255f, .5137255f);
        public static Color.Preset EggShell => float3.Rgb(1f, .9882353f, .7686275f);
        public static Color.Preset EggplantPurple => float3.Rgb(.2627451f, 1f * 0.01960784f, .254902f);
        public static Color.Preset PowderPink => float3.Rgb(1f, .6980392f, .8156863f);
        public static Color.Preset ReddishGrey => float3.Rgb(.6f, .4588235f, .4392157f);
        public static Color.Preset BabyShitBrown => float3.Rgb(.6784314f, .5647059f, 1f * 0.05098039f);
        /// <summary>
        /// Liliac, like Toupe and LightLavendar below, is used exactly as spelled; callers bind to
        /// these identifiers, so renaming one breaks every reference to it.
        /// </summary>
        public static Color.Preset Liliac => float3.Rgb(.7686275f, .5568628f, .9921569f);
        public static Color.Preset StormyBlue => float3.Rgb(.3137255f, .4823529f, .6117647f);
        public static Color.Preset UglyBrown => float3.Rgb(.4901961f, .4431373f, .01176471f);
        public static Color.Preset Custard => float3.Rgb(1f, .9921569f, .4705882f);
        public static Color.Preset DarkishPink => float3.Rgb(.854902f, .2745098f, .4901961f);
        /// <summary>
        /// 1f * 0.0f evaluates to 0, the same blue channel that KelleyGreen writes as a leading 0f.
        /// </summary>
        public static Color.Preset DeepBrown => float3.Rgb(.254902f, 1f * 0.007843138f, 1f * 0.0f);
        public static Color.Preset GreenishBeige => float3.Rgb(.7882353f, .8196079f, .4745098f);
        public static Color.Preset Manilla => float3.Rgb(1f, .9803922f, .5254902f);
        public static Color.Preset OffBlue => float3.Rgb(.3372549f, .5176471f, .682353f);
        public static Color.Preset BattleshipGrey => float3.Rgb(.4196078f, .4862745f, .5215687f);
        /// <summary>
        /// The blue channel uses the same 1f-factor form, here with a leading-dot literal, and
        /// equals .03921569f.
        /// </summary>
        public static Color.Preset BrownyGreen => float3.Rgb(.4352941f, .4235294f, 1f * .03921569f);
        public static Color.Preset Bruise => float3.Rgb(.4941176f, .2509804f, .4431373f);
        public static Color.Preset KelleyGreen => float3.Rgb(0f, .5764706f, .2156863f);
        public static Color.Preset SicklyYellow => float3.Rgb(.8156863f, .8941177f, .1607843f);
        public static Color.Preset SunnyYellow => float3.Rgb(1f, .9764706f, .09019608f);
        public static Color.Preset Azul => float3.Rgb(.1137255f, .3647059f, .9254902f);
        /// <summary>
        /// Darkgreen differs in casing from names such as DarkGreenBlue, and Green_Yellow is the
        /// only entry with an underscore. C# identifiers are case-sensitive, so these must be
        /// referenced exactly as written.
        /// </summary>
        public static Color.Preset Darkgreen => float3.Rgb(.01960784f, .2862745f, .02745098f);
        public static Color.Preset Green_Yellow => float3.Rgb(.7098039f, .8078431f, .03137255f);
        public static Color.Preset Lichen => float3.Rgb(.5607843f, .7137255f, .4823529f);
        public static Color.Preset LightLightGreen => float3.Rgb(.7843137f, 1f, .6901961f);
        public static Color.Preset PaleGold => float3.Rgb(.9921569f, .8705882f, .4235294f);
        public static Color.Preset SunYellow => float3.Rgb(1f, .8745098f, .1333333f);
        public static Color.Preset TanGreen => float3.Rgb(.6627451f, .7450981f, .4392157f);
        public static Color.Preset Burple => float3.Rgb(.4078431f, .1960784f, .8901961f);
        public static Color.Preset Butterscotch => float3.Rgb(.9921569f, .6941177f, .2784314f);
        public static Color.Preset Toupe => float3.Rgb(.7803922f, .6745098f, .4901961f);
        public static Color.Preset DarkCream => float3.Rgb(1f, .9529412f, .6039216f);
        /// <summary>
        /// Only the blue channel is scaled by 1f. The result is Rgb(.5215687f, .05490196f,
        /// .01568628f).
        /// </summary>
        public static Color.Preset IndianRed => float3.Rgb(.5215687f, .05490196f, 1f * .01568628f);
        public static Color.Preset LightLavendar => float3.Rgb(.9372549f, .7529412f, .9960784f);
        public static Color.Preset PoisonGreen => float3.Rgb(.2509804f, .9921569f, .07843138f);
        public static Color.Preset BabyPukeGreen => float3.Rgb(.7137255f, .7686275f, .02352941f);
        /// <summary>
        /// .0f is zero, so this entry has no blue component; BrightYellowGreen and KelleyGreen are
        /// the entries here that put a literal zero in a channel.
        /// </summary>
        public static Color.Preset BrightYellowGreen => float3.Rgb(.6156863f, 1f, .0f);
        public static Color.Preset CharcoalGrey => float3.Rgb(.2352941f, .254902f, .2588235f);
        /// <summary>
        /// Squash is the last Xkcd entry and, like every property in this class, builds a new value
        /// on each read.
        /// </summary>
        public static Color.Preset Squash => float3.Rgb(.9490196f, .6705883f, .08235294f);
    }
}
