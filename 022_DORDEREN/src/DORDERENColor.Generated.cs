/*
 * Exposes a palette of named colours as static properties of the nested static class Xkcd inside
 * the partial struct DORDERENColor. Each property is expression-bodied, so every read runs
 * float3.Rgb again on three channel values and hands back the result as a Color.Preset; nothing is
 * cached or shared between properties. Channels are written as 8-bit amounts from 0 to 255 divided
 * by 255f, which maps them onto the 0 to 1 float range. The properties are independent of one
 * another, so they can be read in any order.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        // [XKCD Colours](https://xkcd.com/color/rgb/)
        public static Color.Preset DeepOrange => float3.Rgb(220 / 255f, 77 / 255f, 1f / 255f);
        /// <summary>
        /// The red channel is 162 / 255f ≈ 0.635, green is 101 / 255f ≈ 0.396 and blue is 62 / 255f
        /// ≈ 0.243. All three fall between 0 and 1, and every channel in this class follows the
        /// same pattern.
        /// </summary>
        public static Color.Preset Earth => float3.Rgb(162 / 255f, 101 / 255f, 62 / 255f);
        /// <summary>
        /// The f suffix on 255f makes each division a float division. Without it, 99 / 255 would be
        /// integer division and give 0, so every channel below 255 would collapse to black.
        /// </summary>
        public static Color.Preset MossyGreen => float3.Rgb(99 / 255f, 139 / 255f, 39 / 255f);
        public static Color.Preset GrassyGreen => float3.Rgb(65 / 255f, 156 / 255f, 3 / 255f);
        /// <summary>
        /// A channel written as 1f is full intensity, the same as 255 / 255f. Here green is at its
        /// maximum, and red and blue are ≈ 0.694 and ≈ 0.396.
        /// </summary>
        public static Color.Preset PaleLimeGreen => float3.Rgb(177 / 255f, 1f, 101 / 255f);
        public static Color.Preset LightGreyBlue => float3.Rgb(157 / 255f, 188 / 255f, 212 / 255f);
        /// <summary>
        /// All three channels sit at 253 or 254 out of 255, about 0.992 to 0.996, so this preset is
        /// only just short of full intensity on every channel.
        /// </summary>
        public static Color.Preset PaleGrey => float3.Rgb(253 / 255f, 253 / 255f, 254 / 255f);
        public static Color.Preset Asparagus => float3.Rgb(119 / 255f, 171 / 255f, 86 / 255f);
        public static Color.Preset Blueberry => float3.Rgb(70 / 255f, 65 / 255f, 150 / 255f);
        /// <summary>
        /// The blue-ish middle channel here is 1 / 255f ≈ 0.0039, not 1f. In this class 1f means
        /// full intensity and 1 / 255f means almost none, so a typo between the two changes a
        /// channel from maximum to near zero.
        /// </summary>
        public static Color.Preset PurpleRed => float3.Rgb(153 / 255f, 1 / 255f, 71 / 255f);
        public static Color.Preset PaleLime => float3.Rgb(190 / 255f, 253 / 255f, 115 / 255f);
        public static Color.Preset GreenishTeal => float3.Rgb(50 / 255f, 191 / 255f, 132 / 255f);
        public static Color.Preset Caramel => float3.Rgb(175 / 255f, 111 / 255f, 9 / 255f);
        public static Color.Preset DeepMagenta => float3.Rgb(160 / 255f, 2 / 255f, 92 / 255f);
        /// <summary>
        /// The red channel is 1f, which equals 255 / 255f. Green 216 / 255f ≈ 0.847 and blue 177 /
        /// 255f ≈ 0.694 complete the value.
        /// </summary>
        public static Color.Preset LightPeach => float3.Rgb(1f, 216 / 255f, 177 / 255f);
        public static Color.Preset MilkChocolate => float3.Rgb(127 / 255f, 78 / 255f, 30 / 255f);
        public static Color.Preset Ocher => float3.Rgb(191 / 255f, 155 / 255f, 12 / 255f);
        public static Color.Preset OffGreen => float3.Rgb(107 / 255f, 163 / 255f, 83 / 255f);
        public static Color.Preset PurplyPink => float3.Rgb(240 / 255f, 117 / 255f, 230 / 255f);
        public static Color.Preset Lightblue => float3.Rgb(123 / 255f, 200 / 255f, 246 / 255f);
        public static Color.Preset DuskyBlue => float3.Rgb(71 / 255f, 95 / 255f, 148 / 255f);
        public static Color.Preset Golden => float3.Rgb(245 / 255f, 191 / 255f, 3 / 255f);
        public static Color.Preset LightBeige => float3.Rgb(1f, 254 / 255f, 182 / 255f);
        public static Color.Preset ButterYellow => float3.Rgb(1f, 253 / 255f, 116 / 255f);
        public static Color.Preset DuskyPurple => float3.Rgb(137 / 255f, 91 / 255f, 123 / 255f);
        public static Color.Preset FrenchBlue => float3.Rgb(67 / 255f, 107 / 255f, 173 / 255f);
        public static Color.Preset UglyYellow => float3.Rgb(208 / 255f, 193 / 255f, 1 / 255f);
        public static Color.Preset GreenyYellow => float3.Rgb(198 / 255f, 248 / 255f, 8 / 255f);
        public static Color.Preset OrangishRed => float3.Rgb(244 / 255f, 54 / 255f, 5 / 255f);
        public static Color.Preset ShamrockGreen => float3.Rgb(2 / 255f, 193 / 255f, 77 / 255f);
        public static Color.Preset OrangishBrown => float3.Rgb(178 / 255f, 95 / 255f, 3 / 255f);
        public static Color.Preset TreeGreen => float3.Rgb(42 / 255f, 126 / 255f, 25 / 255f);
        public static Color.Preset DeepViolet => float3.Rgb(73 / 255f, 6 / 255f, 72 / 255f);
        public static Color.Preset Gunmetal => float3.Rgb(83 / 255f, 98 / 255f, 103 / 255f);
        /// <summary>
        /// The underscore in this name is part of the public member name. Callers compile against
        /// it exactly as written, so renaming it breaks every reference.
        /// </summary>
        public static Color.Preset Blue_Purple => float3.Rgb(90 / 255f, 6 / 255f, 239 / 255f);
        public static Color.Preset Cherry => float3.Rgb(207 / 255f, 2 / 255f, 52 / 255f);
        public static Color.Preset SandyBrown => float3.Rgb(196 / 255f, 166 / 255f, 97 / 255f);
        public static Color.Preset WarmGrey => float3.Rgb(151 / 255f, 138 / 255f, 132 / 255f);
        public static Color.Preset DarkIndigo => float3.Rgb(31 / 255f, 9 / 255f, 84 / 255f);
        /// <summary>
        /// Red 3 / 255f ≈ 0.012, green 1 / 255f ≈ 0.004 and blue 45 / 255f ≈ 0.176 make this one of
        /// the darkest presets in the class.
        /// </summary>
        public static Color.Preset Midnight => float3.Rgb(3 / 255f, 1 / 255f, 45 / 255f);
        public static Color.Preset BlueyGreen => float3.Rgb(43 / 255f, 177 / 255f, 121 / 255f);
        public static Color.Preset GreyPink => float3.Rgb(195 / 255f, 144 / 255f, 155 / 255f);
        public static Color.Preset SoftPurple => float3.Rgb(166 / 255f, 111 / 255f, 181 / 255f);
        /// <summary>
        /// 0 / 255f evaluates to 0, so a zero channel can be written either way with the same
        /// result.
        /// </summary>
        public static Color.Preset Blood => float3.Rgb(119 / 255f, 0 / 255f, 1 / 255f);
        public static Color.Preset BrownRed => float3.Rgb(146 / 255f, 43 / 255f, 5 / 255f);
        public static Color.Preset MediumGrey => float3.Rgb(125 / 255f, 127 / 255f, 124 / 255f);
        public static Color.Preset Berry => float3.Rgb(153 / 255f, 15 / 255f, 75 / 255f);
        public static Color.Preset Poo => float3.Rgb(143 / 255f, 115 / 255f, 3 / 255f);
        public static Color.Preset PurpleyPink => float3.Rgb(200 / 255f, 60 / 255f, 185 / 255f);
        public static Color.Preset LightSalmon => float3.Rgb(254 / 255f, 169 / 255f, 147 / 255f);
        public static Color.Preset Snot => float3.Rgb(172 / 255f, 187 / 255f, 13 / 255f);
        public static Color.Preset EasterPurple => float3.Rgb(192 / 255f, 113 / 255f, 254 / 255f);
        public static Color.Preset LightYellowGreen => float3.Rgb(204 / 255f, 253 / 255f, 127 / 255f);
        /// <summary>
        /// DarkNavyBlue (0, 2, 46) and DarkNavy further down (0, 4, 53) are separate properties
        /// with different values. Each is reached only by its own name; nothing here looks presets
        /// up by value.
        /// </summary>
        public static Color.Preset DarkNavyBlue => float3.Rgb(0 / 255f, 2 / 255f, 46 / 255f);
        public static Color.Preset Drab => float3.Rgb(130 / 255f, 131 / 255f, 68 / 255f);
        public static Color.Preset LightRose => float3.Rgb(1f, 197 / 255f, 203 / 255f);
        public static Color.Preset Rouge => float3.Rgb(171 / 255f, 18 / 255f, 57 / 255f);
        public static Color.Preset PurplishRed => float3.Rgb(176 / 255f, 5 / 255f, 75 / 255f);
        public static Color.Preset SlimeGreen => float3.Rgb(153 / 255f, 204 / 255f, 4 / 255f);
        public static Color.Preset BabyPoop => float3.Rgb(147 / 255f, 124 / 255f, 0 / 255f);
        public static Color.Preset IrishGreen => float3.Rgb(1 / 255f, 149 / 255f, 41 / 255f);
        /// <summary>
        /// Like Blue_Purple, this name keeps its underscore as part of the public member name.
        /// </summary>
        public static Color.Preset Pink_Purple => float3.Rgb(239 / 255f, 29 / 255f, 231 / 255f);
        public static Color.Preset DarkNavy => float3.Rgb(0 / 255f, 4 / 255f, 53 / 255f);
        public static Color.Preset GreenyBlue => float3.Rgb(66 / 255f, 179 / 255f, 149 / 255f);
        public static Color.Preset LightPlum => float3.Rgb(157 / 255f, 87 / 255f, 131 / 255f);
        public static Color.Preset PinkishGrey => float3.Rgb(200 / 255f, 172 / 255f, 169 / 255f);
        public static Color.Preset DirtyOrange => float3.Rgb(200 / 255f, 118 / 255f, 6 / 255f);
        public static Color.Preset RustRed => float3.Rgb(170 / 255f, 39 / 255f, 4 / 255f);
        public static Color.Preset PaleLilac => float3.Rgb(228 / 255f, 203 / 255f, 1f);
        public static Color.Preset OrangeyRed => float3.Rgb(250 / 255f, 66 / 255f, 36 / 255f);
        public static Color.Preset PrimaryBlue => float3.Rgb(8 / 255f, 4 / 255f, 249 / 255f);
        /// <summary>
        /// The blue channel is written as 0f, which is equal to 0 / 255f. Red is 92 / 255f ≈ 0.361
        /// and green is 178 / 255f ≈ 0.698.
        /// </summary>
        public static Color.Preset KermitGreen => float3.Rgb(92 / 255f, 178 / 255f, 0f);
        public static Color.Preset BrownishPurple => float3.Rgb(118 / 255f, 66 / 255f, 78 / 255f);
        public static Color.Preset MurkyGreen => float3.Rgb(108 / 255f, 122 / 255f, 14 / 255f);
        public static Color.Preset Wheat => float3.Rgb(251 / 255f, 221 / 255f, 126 / 255f);
        public static Color.Preset VeryDarkPurple => float3.Rgb(42 / 255f, 1 / 255f, 52 / 255f);
        public static Color.Preset BottleGreen => float3.Rgb(4 / 255f, 74 / 255f, 5 / 255f);
        public static Color.Preset Watermelon => float3.Rgb(253 / 255f, 70 / 255f, 89 / 255f);
        public static Color.Preset DeepSkyBlue => float3.Rgb(13 / 255f, 117 / 255f, 248 / 255f);
        /// <summary>
        /// Red 254 / 255f ≈ 0.996 with green 0 and blue 2 / 255f ≈ 0.008 gives nearly pure red that
        /// stops one step short of full intensity.
        /// </summary>
        public static Color.Preset FireEngineRed => float3.Rgb(254 / 255f, 0 / 255f, 2 / 255f);
        public static Color.Preset YellowOchre => float3.Rgb(203 / 255f, 157 / 255f, 6 / 255f);
        public static Color.Preset PumpkinOrange => float3.Rgb(251 / 255f, 125 / 255f, 7 / 255f);
        public static Color.Preset PaleOlive => float3.Rgb(185 / 255f, 204 / 255f, 129 / 255f);
        public static Color.Preset LightLilac => float3.Rgb(237 / 255f, 200 / 255f, 1f);
        public static Color.Preset LightishGreen => float3.Rgb(97 / 255f, 225 / 255f, 96 / 255f);
        public static Color.Preset CarolinaBlue => float3.Rgb(138 / 255f, 184 / 255f, 254 / 255f);
        public static Color.Preset Mulberry => float3.Rgb(146 / 255f, 10 / 255f, 78 / 255f);
        public static Color.Preset ShockingPink => float3.Rgb(254 / 255f, 2 / 255f, 162 / 255f);
        public static Color.Preset Auburn => float3.Rgb(154 / 255f, 48 / 255f, 1 / 255f);
        /// <summary>
        /// Green 254 / 255f ≈ 0.996 is just under full, while red 101 / 255f ≈ 0.396 and blue 8 /
        /// 255f ≈ 0.031 stay low.
        /// </summary>
        public static Color.Preset BrightLimeGreen => float3.Rgb(101 / 255f, 254 / 255f, 8 / 255f);
        public static Color.Preset Celadon => float3.Rgb(190 / 255f, 253 / 255f, 183 / 255f);
        public static Color.Preset PinkishBrown => float3.Rgb(177 / 255f, 114 / 255f, 97 / 255f);
        public static Color.Preset PooBrown => float3.Rgb(136 / 255f, 95 / 255f, 1 / 255f);
        public static Color.Preset BrightSkyBlue => float3.Rgb(2 / 255f, 204 / 255f, 254 / 255f);
        public static Color.Preset Celery => float3.Rgb(193 / 255f, 253 / 255f, 149 / 255f);
        public static Color.Preset DirtBrown => float3.Rgb(131 / 255f, 101 / 255f, 57 / 255f);
        public static Color.Preset Strawberry => float3.Rgb(251 / 255f, 41 / 255f, 67 / 255f);
        public static Color.Preset DarkLime => float3.Rgb(132 / 255f, 183 / 255f, 1 / 255f);
        public static Color.Preset Copper => float3.Rgb(182 / 255f, 99 / 255f, 37 / 255f);
        public static Color.Preset MediumBrown => float3.Rgb(127 / 255f, 81 / 255f, 18 / 255f);
        public static Color.Preset MutedGreen => float3.Rgb(95 / 255f, 160 / 255f, 82 / 255f);
        /// <summary>
        /// The member name is used exactly as written, including the capital E. Its channels are
        /// 109 / 255f ≈ 0.427, 237 / 255f ≈ 0.929 and 253 / 255f ≈ 0.992.
        /// </summary>
        public static Color.Preset RobinSEgg => float3.Rgb(109 / 255f, 237 / 255f, 253 / 255f);
        public static Color.Preset BrightAqua => float3.Rgb(11 / 255f, 249 / 255f, 234 / 255f);
        /// <summary>
        /// The blue channel is 1f, meaning full intensity, while red is 199 / 255f ≈ 0.780 and
        /// green is 96 / 255f ≈ 0.376. A new preset added after this one needs the same property
        /// shape, with each 0 to 255 channel divided by 255f, to stay in the same range.
        /// </summary>
        public static Color.Preset BrightLavender => float3.Rgb(199 / 255f, 96 / 255f, 1f);
    }
}
