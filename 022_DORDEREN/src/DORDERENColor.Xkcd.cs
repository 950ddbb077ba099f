/*
 * Supplies named color constants, grouped as Xkcd inside DORDERENColor, where every entry is a
 * read-only static property that calls float3.Rgb with three literal channel values and returns
 * the result as a Preset. Callers reach a color by member name, such as DORDERENColor.Xkcd.Ruby,
 * and need no setup or call order, since no entry reads shared state or another entry. Every
 * channel literal lies within 0 to 1, with 1f as full intensity and 0f as none.
 */
using Ellatix.Numerics;
using Preset = Ellatix.Numerics.Color.Preset;

namespace DORDEREN;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        /// <summary>
        /// Each property is expression-bodied, so float3.Rgb runs again on every read instead of a
        /// value being stored once; a caller reading the same entry in a tight loop can keep the
        /// result in a local. Arguments go in red, green, blue order, which entries such as
        /// VividBlue bear out with their large third channel.
        /// </summary>
        public static Preset LightLightBlue => float3.Rgb(0.7921569F, 1f, 0.9843137F);
        public static Preset LightMint => float3.Rgb(0.7137255F, 1f, 0.7333333F);
        public static Preset RawUmber => float3.Rgb(0.654902F, 0.3686275F, 0.03529412F);
        public static Preset VividBlue => float3.Rgb(0.08235294F, 0.1803922F, 1f);
        public static Preset DeepLavender => float3.Rgb(0.5529412F, 0.3686275F, 0.7176471F);
        public static Preset DullTeal => float3.Rgb(0.372549F, 0.6196079F, 0.5607843F);
        public static Preset LightGreenishBlue => float3.Rgb(0.3882353F, 0.9686275F, 0.7058824F);
        public static Preset MudGreen => float3.Rgb(0.3764706F, 0.4F, 0.007843138F);
        public static Preset Pinky => float3.Rgb(0.9882353F, 0.5254902F, 0.6666667F);
        /// <summary>
        /// A channel may be exactly 0f, as green is here; 0f and 1f mark the ends of the range, so
        /// a new entry should keep its literals inside 0 to 1 like every other entry.
        /// </summary>
        public static Preset RedWine => float3.Rgb(0.5490196F, 0f, 0.2039216F);
        public static Preset ShitGreen => float3.Rgb(0.4588235F, 0.5019608F, 0f);
        public static Preset TanBrown => float3.Rgb(0.6705883F, 0.4941176F, 0.2980392F);
        public static Preset Darkblue => float3.Rgb(0.01176471F, 0.02745098F, 0.3921569F);
        public static Preset Rosa => float3.Rgb(0.9960784F, 0.5254902F, 0.6431373F);
        public static Preset Lipstick => float3.Rgb(0.8352941F, 0.09019608F, 0.3058824F);
        public static Preset PaleMauve => float3.Rgb(0.9960784F, 0.8156863F, 0.9882353F);
        public static Preset Claret => float3.Rgb(0.4078431F, 0f, 0.09411765F);
        public static Preset Dandelion => float3.Rgb(0.9960784F, 0.8745098F, 0.03137255F);
        public static Preset Orangered => float3.Rgb(0.9960784F, 0.2588235F, 0.05882353F);
        public static Preset PoopGreen => float3.Rgb(0.4352941F, 0.4862745F, 0f);
        public static Preset Ruby => float3.Rgb(0.7921569F, 0.003921569F, 0.2784314F);
        /// <summary>
        /// Dark is its own entry, separate from Darkblue; its three channels are small and close
        /// together, but none is zero, so it is not pure black.
        /// </summary>
        public static Preset Dark => float3.Rgb(0.1058824F, 0.1411765F, 0.1921569F);
        public static Preset GreenishTurquoise => float3.Rgb(0f, 0.9843137F, 0.6901961F);
        public static Preset PastelRed => float3.Rgb(0.8588235F, 0.345098F, 0.3372549F);
        public static Preset PissYellow => float3.Rgb(0.8666667F, 0.8392157F, 0.09411765F);
        public static Preset BrightCyan => float3.Rgb(0.254902F, 0.9921569F, 0.9960784F);
        public static Preset DarkCoral => float3.Rgb(0.8117647F, 0.3215686F, 0.3058824F);
        public static Preset AlgaeGreen => float3.Rgb(0.1294118F, 0.7647059F, 0.4352941F);
        public static Preset DarkishRed => float3.Rgb(0.6627451F, 0.01176471F, 0.03137255F);
        public static Preset ReddyBrown => float3.Rgb(0.4313726F, 0.0627451F, 0.01960784F);
        public static Preset BlushPink => float3.Rgb(0.9960784F, 0.509804F, 0.5490196F);
        public static Preset CamouflageGreen => float3.Rgb(0.2941177F, 0.3803922F, 0.07450981F);
        public static Preset LawnGreen => float3.Rgb(0.3019608F, 0.6431373F, 0.03529412F);
        public static Preset Putty => float3.Rgb(0.7450981F, 0.682353F, 0.5411765F);
        public static Preset VibrantBlue => float3.Rgb(0.01176471F, 0.2235294F, 0.972549F);
        public static Preset DarkSand => float3.Rgb(0.6588235F, 0.5607843F, 0.3490196F);
        /// <summary>
        /// The underscore is part of the member name and must stay as written, because callers bind
        /// to exact identifiers and similar names such as Purple_Pink and Grey_Blue also exist.
        /// </summary>
        public static Preset Purple_Blue => float3.Rgb(0.3647059F, 0.1294118F, 0.8156863F);
        public static Preset Saffron => float3.Rgb(0.9960784F, 0.6980392F, 0.03529412F);
        public static Preset Twilight => float3.Rgb(0.3058824F, 0.3176471F, 0.5450981F);
        public static Preset WarmBrown => float3.Rgb(0.5882353F, 0.3058824F, 0.007843138F);
        /// <summary>
        /// Bluegrey, Blue_Grey, Greyblue and Grey_Blue are four distinct members with different
        /// channel values, not aliases, so renaming or merging any of them changes what callers
        /// receive.
        /// </summary>
        public static Preset Bluegrey => float3.Rgb(0.5215687F, 0.6392157F, 0.6980392F);
        public static Preset BubbleGumPink => float3.Rgb(1f, 0.4117647F, 0.6862745F);
        public static Preset DuckEggBlue => float3.Rgb(0.7647059F, 0.9843137F, 0.9568627F);
        public static Preset GreenishCyan => float3.Rgb(0.1647059F, 0.9960784F, 0.7176471F);
        public static Preset Petrol => float3.Rgb(0f, 0.372549F, 0.4156863F);
        public static Preset Royal => float3.Rgb(0.04705882F, 0.09019608F, 0.5764706F);
        /// <summary>
        /// Butter holds two channels at the ceiling of 1f, so any tint change here can only lower
        /// those two or move blue, which sits near one half.
        /// </summary>
        public static Preset Butter => float3.Rgb(1f, 1f, 0.5058824F);
        public static Preset DustyOrange => float3.Rgb(0.9411765F, 0.5137255F, 0.227451F);
        public static Preset OffYellow => float3.Rgb(0.945098F, 0.9529412F, 0.2470588F);
        public static Preset PaleOliveGreen => float3.Rgb(0.6941177F, 0.8235294F, 0.4823529F);
        public static Preset Orangish => float3.Rgb(0.9882353F, 0.509804F, 0.2901961F);
        public static Preset Leaf => float3.Rgb(0.4431373F, 0.6666667F, 0.2039216F);
        public static Preset LightBlueGrey => float3.Rgb(0.7176471F, 0.7882353F, 0.8862745F);
        /// <summary>
        /// Green and blue repeat the same small literal, so they are equal and only red carries the
        /// hue.
        /// </summary>
        public static Preset DriedBlood => float3.Rgb(0.2941177F, 0.003921569F, 0.003921569F);
        public static Preset LightishPurple => float3.Rgb(0.6470588F, 0.3215686F, 0.9019608F);
        public static Preset RustyRed => float3.Rgb(0.6862745F, 0.1843137F, 0.05098039F);
        public static Preset LavenderBlue => float3.Rgb(0.5450981F, 0.5333334F, 0.972549F);
        public static Preset LightGrassGreen => float3.Rgb(0.6039216F, 0.9686275F, 0.3921569F);
        public static Preset LightMintGreen => float3.Rgb(0.6509804F, 0.9843137F, 0.6980392F);
        public static Preset Sunflower => float3.Rgb(1f, 0.772549F, 0.07058824F);
        public static Preset Velvet => float3.Rgb(0.4588235F, 0.03137255F, 0.3176471F);
        public static Preset BrickOrange => float3.Rgb(0.7568628F, 0.2901961F, 0.03529412F);
        public static Preset LightishRed => float3.Rgb(0.9960784F, 0.1843137F, 0.2901961F);
        /// <summary>
        /// Despite its name, PureBlue is not exactly 0, 0, 1: red and green are small non-zero
        /// values and blue stops short of 1f, so code that tests for an exact primary color will
        /// not match this entry.
        /// </summary>
        public static Preset PureBlue => float3.Rgb(0.007843138F, 0.01176471F, 0.8862745F);
        public static Preset TwilightBlue => float3.Rgb(0.03921569F, 0.2627451F, 0.4784314F);
        public static Preset VioletRed => float3.Rgb(0.6470588F, 0f, 0.3333333F);
        public static Preset YellowyBrown => float3.Rgb(0.682353F, 0.5450981F, 0.04705882F);
        public static Preset Carnation => float3.Rgb(0.9921569F, 0.4745098F, 0.5607843F);
        public static Preset MuddyYellow => float3.Rgb(0.7490196F, 0.6745098F, 0.01960784F);
        public static Preset DarkSeafoamGreen => float3.Rgb(0.2431373F, 0.6862745F, 0.4627451F);
        public static Preset DeepRose => float3.Rgb(0.7803922F, 0.2784314F, 0.4039216F);
        public static Preset DustyRed => float3.Rgb(0.7254902F, 0.282353F, 0.3058824F);
        public static Preset Grey_Blue => float3.Rgb(0.3921569F, 0.4901961F, 0.5568628F);
        public static Preset LemonLime => float3.Rgb(0.7490196F, 0.9960784F, 0.1568628F);
        public static Preset Purple_Pink => float3.Rgb(0.8431373F, 0.145098F, 0.8705882F);
        public static Preset BrownYellow => float3.Rgb(0.6980392F, 0.5921569F, 0.01960784F);
        public static Preset PurpleBrown => float3.Rgb(0.4039216F, 0.227451F, 0.2470588F);
        public static Preset Wisteria => float3.Rgb(0.6588235F, 0.4901961F, 0.7607843F);
        public static Preset BananaYellow => float3.Rgb(0.9803922F, 0.9960784F, 0.2941177F);
        public static Preset LipstickRed => float3.Rgb(0.7529412F, 0.007843138F, 0.1843137F);
        public static Preset WaterBlue => float3.Rgb(0.05490196F, 0.5294118F, 0.8F);
        public static Preset BrownGrey => float3.Rgb(0.5529412F, 0.5176471F, 0.4078431F);
        public static Preset VibrantPurple => float3.Rgb(0.6784314F, 0.01176471F, 0.8705882F);
        public static Preset BabyGreen => float3.Rgb(0.5490196F, 1f, 0.6196079F);
        public static Preset BarfGreen => float3.Rgb(0.5803922F, 0.6745098F, 0.007843138F);
        public static Preset EggshellBlue => float3.Rgb(0.7686275F, 1f, 0.9686275F);
        public static Preset SandyYellow => float3.Rgb(0.9921569F, 0.9333333F, 0.4509804F);
        public static Preset CoolGreen => float3.Rgb(0.2f, 0.7215686F, 0.3921569F);
        /// <summary>
        /// Pale is a short name with its own values, next to entries such as PaleMauve and
        /// PaleSkyBlue. The entries follow no alphabetical or hue order, so a new color can go
        /// anywhere in the list without changing any other value.
        /// </summary>
        public static Preset Pale => float3.Rgb(1f, 0.9764706F, 0.8156863F);
        public static Preset Blue_Grey => float3.Rgb(0.4588235F, 0.5529412F, 0.6392157F);
        public static Preset HotMagenta => float3.Rgb(0.9607843F, 0.01568628F, 0.7882353F);
        public static Preset Greyblue => float3.Rgb(0.4666667F, 0.6313726F, 0.7098039F);
        public static Preset Purpley => float3.Rgb(0.5294118F, 0.3372549F, 0.8941177F);
        public static Preset BabyShitGreen => float3.Rgb(0.5333334F, 0.5921569F, 0.09019608F);
        public static Preset BrownishPink => float3.Rgb(0.7607843F, 0.4941176F, 0.4745098F);
        public static Preset DarkAquamarine => float3.Rgb(0.003921569F, 0.4509804F, 0.4431373F);
        public static Preset Diarrhea => float3.Rgb(0.6235294F, 0.5137255F, 0.01176471F);
        public static Preset LightMustard => float3.Rgb(0.9686275F, 0.8352941F, 0.3764706F);
        public static Preset PaleSkyBlue => float3.Rgb(0.7411765F, 0.9647059F, 0.9960784F);
        public static Preset TurtleGreen => float3.Rgb(0.4588235F, 0.7215686F, 0.3098039F);
        public static Preset BrightOlive => float3.Rgb(0.6117647F, 0.7333333F, 0.01568628F);
        public static Preset DarkGreyBlue => float3.Rgb(0.1607843F, 0.2745098F, 0.3568628F);
        public static Preset GreenyBrown => float3.Rgb(0.4117647F, 0.3764706F, 0.02352941F);
        public static Preset LemonGreen => float3.Rgb(0.6784314F, 0.972549F, 0.007843138F);
        /// <summary>
        /// LightMagenta ends the list. Adding a color means one more line of the same form, a
        /// public static Preset property returning float3.Rgb with three literals from 0 to 1,
        /// under a name not already used, since C# allows each member name only once in a class.
        /// </summary>
        public static Preset LightMagenta => float3.Rgb(0.9803922F, 0.372549F, 0.9686275F);
    }
}
