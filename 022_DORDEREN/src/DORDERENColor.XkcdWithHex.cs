using Ellatix.Numerics;

namespace DORDEREN;

public partial struct DORDERENColor
{
    public static partial class Xkcd
    {
        /// <summary>
        /// LightPeriwinkle (#c1c6fc) r=193 g=198 b=252
        /// </summary>
        public static Color.Preset LightPeriwinkle
        {
            // Each read builds the colour again from three constant channels. Every read gives the
            // same mix, and no state is kept or shared between reads.
            get
            {
                // The f suffix on 255 forces float division. With plain integers, 193 / 255 would
                // truncate to 0, and every channel below 255 would come out as 0. Here 193 / 255f
                // ≈ 0.757, 198 / 255f ≈ 0.776 and 252 / 255f ≈ 0.988. Both operands are constants,
                // so each quotient is worked out at compile time.
                // float3.Rgb gives a float3 but the property type is Color.Preset, so this return
                // relies on an implicit conversion from float3. Every preset below depends on that
                // conversion in the same way.
                return float3.Rgb(193 / 255f, 198 / 255f, 252 / 255f);
            }
        }
        /// <summary>
        /// SeaweedGreen (#35ad6b) r=53 g=173 b=107
        /// </summary>
        public static Color.Preset SeaweedGreen
        {
            get
            {
                // If a preset changes, update the hex, the r, g and b in its summary, and the
                // three numerators together, so that they keep agreeing. For example, #35 is 53,
                // and 53 / 255f ≈ 0.208.
                return float3.Rgb(53 / 255f, 173 / 255f, 107 / 255f);
            }
        }
        /// <summary>
        /// SunshineYellow (#fffd37) r=255 g=253 b=55
        /// </summary>
        public static Color.Preset SunshineYellow
        {
            get
            {
                // 255 / 255f is exactly 1.0, the top of the 0 to 1 range, so red is at full
                // strength here. Blue is 55 / 255f ≈ 0.216. Only 0 and 255 map to exact values;
                // every other numerator gives a rounded float.
                return float3.Rgb(255 / 255f, 253 / 255f, 55 / 255f);
            }
        }
        /// <summary>
        /// UglyPurple (#a442a0) r=164 g=66 b=160
        /// </summary>
        public static Color.Preset UglyPurple
        {
            get
            {
                return float3.Rgb(164 / 255f, 66 / 255f, 160 / 255f);
            }
        }
        /// <summary>
        /// MediumPink (#f36196) r=243 g=97 b=150
        /// </summary>
        public static Color.Preset MediumPink
        {
            get
            {
                // Multiplying a channel back by 255 may not give a whole number exactly, because n
                // / 255f is rounded. Round, rather than truncate, when turning a channel back into
                // a byte.
                return float3.Rgb(243 / 255f, 97 / 255f, 150 / 255f);
            }
        }
        /// <summary>
        /// PukeBrown (#947706) r=148 g=119 b=6
        /// </summary>
        public static Color.Preset PukeBrown
        {
            get
            {
                return float3.Rgb(148 / 255f, 119 / 255f, 6 / 255f);
            }
        }
        /// <summary>
        /// VeryLightPink (#fff4f2) r=255 g=244 b=242
        /// </summary>
        public static Color.Preset VeryLightPink
        {
            get
            {
                return float3.Rgb(255 / 255f, 244 / 255f, 242 / 255f);
            }
        }
        /// <summary>
        /// Viridian (#1e9167) r=30 g=145 b=103
        /// </summary>
        public static Color.Preset Viridian
        {
            get
            {
                return float3.Rgb(30 / 255f, 145 / 255f, 103 / 255f);
            }
        }
        /// <summary>
        /// Bile (#b5c306) r=181 g=195 b=6
        /// </summary>
        public static Color.Preset Bile
        {
            get
            {
                return float3.Rgb(181 / 255f, 195 / 255f, 6 / 255f);
            }
        }
        /// <summary>
        /// FadedYellow (#feff7f) r=254 g=255 b=127
        /// </summary>
        public static Color.Preset FadedYellow
        {
            get
            {
                return float3.Rgb(254 / 255f, 255 / 255f, 127 / 255f);
            }
        }
        /// <summary>
        /// VeryPaleGreen (#cffdbc) r=207 g=253 b=188
        /// </summary>
        public static Color.Preset VeryPaleGreen
        {
            get
            {
                return float3.Rgb(207 / 255f, 253 / 255f, 188 / 255f);
            }
        }
        /// <summary>
        /// VibrantGreen (#0add08) r=10 g=221 b=8
        /// </summary>
        public static Color.Preset VibrantGreen
        {
            get
            {
                return float3.Rgb(10 / 255f, 221 / 255f, 8 / 255f);
            }
        }
        /// <summary>
        /// BrightLime (#87fd05) r=135 g=253 b=5
        /// </summary>
        public static Color.Preset BrightLime
        {
            get
            {
                return float3.Rgb(135 / 255f, 253 / 255f, 5 / 255f);
            }
        }
        /// <summary>
        /// Spearmint (#1ef876) r=30 g=248 b=118
        /// </summary>
        public static Color.Preset Spearmint
        {
            get
            {
                return float3.Rgb(30 / 255f, 248 / 255f, 118 / 255f);
            }
        }
        /// <summary>
        /// LightAquamarine (#7bfdc7) r=123 g=253 b=199
        /// </summary>
        public static Color.Preset LightAquamarine
        {
            get
            {
                return float3.Rgb(123 / 255f, 253 / 255f, 199 / 255f);
            }
        }
        /// <summary>
        /// LightSage (#bcecac) r=188 g=236 b=172
        /// </summary>
        public static Color.Preset LightSage
        {
            get
            {
                return float3.Rgb(188 / 255f, 236 / 255f, 172 / 255f);
            }
        }
        /// <summary>
        /// Yellowgreen (#bbf90f) r=187 g=249 b=15
        /// </summary>
        public static Color.Preset Yellowgreen
        {
            get
            {
                // Yellowgreen here and Yellow_Green (#c8fd3d) further down are two separate mixes
                // whose names differ only in case and an underscore. Choose by value, not by name.
                // Red here is 187 / 255f ≈ 0.733.
                return float3.Rgb(187 / 255f, 249 / 255f, 15 / 255f);
            }
        }
        /// <summary>
        /// BabyPoo (#ab9004) r=171 g=144 b=4
        /// </summary>
        public static Color.Preset BabyPoo
        {
            get
            {
                return float3.Rgb(171 / 255f, 144 / 255f, 4 / 255f);
            }
        }
        /// <summary>
        /// DarkSeafoam (#1fb57a) r=31 g=181 b=122
        /// </summary>
        public static Color.Preset DarkSeafoam
        {
            get
            {
                return float3.Rgb(31 / 255f, 181 / 255f, 122 / 255f);
            }
        }
        /// <summary>
        /// DeepTeal (#00555a) r=0 g=85 b=90
        /// </summary>
        public static Color.Preset DeepTeal
        {
            get
            {
                // 0 / 255f is exactly 0, so red is absent from this mix. The zero is still written
                // as a division so that every preset keeps the same form.
                return float3.Rgb(0 / 255f, 85 / 255f, 90 / 255f);
            }
        }
        /// <summary>
        /// Heather (#a484ac) r=164 g=132 b=172
        /// </summary>
        public static Color.Preset Heather
        {
            get
            {
                return float3.Rgb(164 / 255f, 132 / 255f, 172 / 255f);
            }
        }
        /// <summary>
        /// RustOrange (#c45508) r=196 g=85 b=8
        /// </summary>
        public static Color.Preset RustOrange
        {
            get
            {
                // RustOrange is a different mix from RustyOrange (#cd5909). Red is 196 here
                // against 205 there, and green is 85 against 89.
                return float3.Rgb(196 / 255f, 85 / 255f, 8 / 255f);
            }
        }
        /// <summary>
        /// DirtyBlue (#3f829d) r=63 g=130 b=157
        /// </summary>
        public static Color.Preset DirtyBlue
        {
            get
            {
                return float3.Rgb(63 / 255f, 130 / 255f, 157 / 255f);
            }
        }
        /// <summary>
        /// FernGreen (#548d44) r=84 g=141 b=68
        /// </summary>
        public static Color.Preset FernGreen
        {
            get
            {
                return float3.Rgb(84 / 255f, 141 / 255f, 68 / 255f);
            }
        }
        /// <summary>
        /// BrightLilac (#c95efb) r=201 g=94 b=251
        /// </summary>
        public static Color.Preset BrightLilac
        {
            get
            {
                return float3.Rgb(201 / 255f, 94 / 255f, 251 / 255f);
            }
        }
        /// <summary>
        /// WeirdGreen (#3ae57f) r=58 g=229 b=127
        /// </summary>
        public static Color.Preset WeirdGreen
        {
            get
            {
                return float3.Rgb(58 / 255f, 229 / 255f, 127 / 255f);
            }
        }
        /// <summary>
        /// PeacockBlue (#016795) r=1 g=103 b=149
        /// </summary>
        public static Color.Preset PeacockBlue
        {
            get
            {
                // 1 / 255f ≈ 0.0039 is the smallest non-zero step a channel can take here. The red
                // of 1 is not the same as 0.
                return float3.Rgb(1 / 255f, 103 / 255f, 149 / 255f);
            }
        }
        /// <summary>
        /// AvocadoGreen (#87a922) r=135 g=169 b=34
        /// </summary>
        public static Color.Preset AvocadoGreen
        {
            get
            {
                return float3.Rgb(135 / 255f, 169 / 255f, 34 / 255f);
            }
        }
        /// <summary>
        /// FadedOrange (#f0944d) r=240 g=148 b=77
        /// </summary>
        public static Color.Preset FadedOrange
        {
            get
            {
                return float3.Rgb(240 / 255f, 148 / 255f, 77 / 255f);
            }
        }
        /// <summary>
        /// GrapePurple (#5d1451) r=93 g=20 b=81
        /// </summary>
        public static Color.Preset GrapePurple
        {
            get
            {
                return float3.Rgb(93 / 255f, 20 / 255f, 81 / 255f);
            }
        }
        /// <summary>
        /// HotGreen (#25ff29) r=37 g=255 b=41
        /// </summary>
        public static Color.Preset HotGreen
        {
            get
            {
                return float3.Rgb(37 / 255f, 255 / 255f, 41 / 255f);
            }
        }
        /// <summary>
        /// LimeYellow (#d0fe1d) r=208 g=254 b=29
        /// </summary>
        public static Color.Preset LimeYellow
        {
            get
            {
                return float3.Rgb(208 / 255f, 254 / 255f, 29 / 255f);
            }
        }
        /// <summary>
        /// Mango (#ffa62b) r=255 g=166 b=43
        /// </summary>
        public static Color.Preset Mango
        {
            get
            {
                return float3.Rgb(255 / 255f, 166 / 255f, 43 / 255f);
            }
        }
        /// <summary>
        /// Shamrock (#01b44c) r=1 g=180 b=76
        /// </summary>
        public static Color.Preset Shamrock
        {
            get
            {
                // Shamrock's red is also 1 / 255f ≈ 0.0039, not zero. Keep it at 1 to keep the
                // listed mix.
                return float3.Rgb(1 / 255f, 180 / 255f, 76 / 255f);
            }
        }
        /// <summary>
        /// Bubblegum (#ff6cb5) r=255 g=108 b=181
        /// </summary>
        public static Color.Preset Bubblegum
        {
            get
            {
                return float3.Rgb(255 / 255f, 108 / 255f, 181 / 255f);
            }
        }
        /// <summary>
        /// PurplishBrown (#6b4247) r=107 g=66 b=71
        /// </summary>
        public static Color.Preset PurplishBrown
        {
            get
            {
                return float3.Rgb(107 / 255f, 66 / 255f, 71 / 255f);
            }
        }
        /// <summary>
        /// VomitYellow (#c7c10c) r=199 g=193 b=12
        /// </summary>
        public static Color.Preset VomitYellow
        {
            get
            {
                return float3.Rgb(199 / 255f, 193 / 255f, 12 / 255f);
            }
        }
        /// <summary>
        /// PaleCyan (#b7fffa) r=183 g=255 b=250
        /// </summary>
        public static Color.Preset PaleCyan
        {
            get
            {
                return float3.Rgb(183 / 255f, 255 / 255f, 250 / 255f);
            }
        }
        /// <summary>
        /// KeyLime (#aeff6e) r=174 g=255 b=110
        /// </summary>
        public static Color.Preset KeyLime
        {
            get
            {
                return float3.Rgb(174 / 255f, 255 / 255f, 110 / 255f);
            }
        }
        /// <summary>
        /// TomatoRed (#ec2d01) r=236 g=45 b=1
        /// </summary>
        public static Color.Preset TomatoRed
        {
            get
            {
                // TomatoRed is 236, 45, 1 while Tomato is 239, 64, 38. The two presets are not
                // interchangeable even though their names overlap.
                return float3.Rgb(236 / 255f, 45 / 255f, 1 / 255f);
            }
        }
        /// <summary>
        /// Lightgreen (#76ff7b) r=118 g=255 b=123
        /// </summary>
        public static Color.Preset Lightgreen
        {
            get
            {
                return float3.Rgb(118 / 255f, 255 / 255f, 123 / 255f);
            }
        }
        /// <summary>
        /// Merlot (#730039) r=115 g=0 b=57
        /// </summary>
        public static Color.Preset Merlot
        {
            get
            {
                // Merlot's green is exactly 0. Its red is 115 / 255f ≈ 0.451 and its blue is 57 /
                // 255f ≈ 0.224.
                return float3.Rgb(115 / 255f, 0 / 255f, 57 / 255f);
            }
        }
        /// <summary>
        /// NightBlue (#040348) r=4 g=3 b=72
        /// </summary>
        public static Color.Preset NightBlue
        {
            get
            {
                // NightBlue's red and green are small but not zero: 4 / 255f ≈ 0.0157 and 3 / 255f
                // ≈ 0.0118. Setting them to 0 would turn the mix into a different colour.
                return float3.Rgb(4 / 255f, 3 / 255f, 72 / 255f);
            }
        }
        /// <summary>
        /// PurpleishPink (#df4ec8) r=223 g=78 b=200
        /// </summary>
        public static Color.Preset PurpleishPink
        {
            get
            {
                return float3.Rgb(223 / 255f, 78 / 255f, 200 / 255f);
            }
        }
        /// <summary>
        /// Apple (#6ecb3c) r=110 g=203 b=60
        /// </summary>
        public static Color.Preset Apple
        {
            get
            {
                return float3.Rgb(110 / 255f, 203 / 255f, 60 / 255f);
            }
        }
        /// <summary>
        /// BabyPoopGreen (#8f9805) r=143 g=152 b=5
        /// </summary>
        public static Color.Preset BabyPoopGreen
        {
            get
            {
                return float3.Rgb(143 / 255f, 152 / 255f, 5 / 255f);
            }
        }
        /// <summary>
        /// GreenApple (#5edc1f) r=94 g=220 b=31
        /// </summary>
        public static Color.Preset GreenApple
        {
            get
            {
                return float3.Rgb(94 / 255f, 220 / 255f, 31 / 255f);
            }
        }
        /// <summary>
        /// Heliotrope (#d94ff5) r=217 g=79 b=245
        /// </summary>
        public static Color.Preset Heliotrope
        {
            get
            {
                return float3.Rgb(217 / 255f, 79 / 255f, 245 / 255f);
            }
        }
        /// <summary>
        /// YellowGreen (#c8fd3d) r=200 g=253 b=61
        /// </summary>
        public static Color.Preset Yellow_Green
        {
            get
            {
                // The identifier is Yellow_Green, with an underscore, although the summary writes
                // YellowGreen. Callers must use the identifier as written. Red is 200 / 255f ≈
                // 0.784, not the 0.733 of Yellowgreen.
                return float3.Rgb(200 / 255f, 253 / 255f, 61 / 255f);
            }
        }
        /// <summary>
        /// AlmostBlack (#070d0d) r=7 g=13 b=13
        /// </summary>
        public static Color.Preset AlmostBlack
        {
            get
            {
                // AlmostBlack is 7 / 255f ≈ 0.027 for red and 13 / 255f ≈ 0.051 for green and
                // blue. It is not pure black, so don't substitute zeros.
                return float3.Rgb(7 / 255f, 13 / 255f, 13 / 255f);
            }
        }
        /// <summary>
        /// CoolBlue (#4984b8) r=73 g=132 b=184
        /// </summary>
        public static Color.Preset CoolBlue
        {
            get
            {
                return float3.Rgb(73 / 255f, 132 / 255f, 184 / 255f);
            }
        }
        /// <summary>
        /// LeafyGreen (#51b73b) r=81 g=183 b=59
        /// </summary>
        public static Color.Preset LeafyGreen
        {
            get
            {
                return float3.Rgb(81 / 255f, 183 / 255f, 59 / 255f);
            }
        }
        /// <summary>
        /// MustardBrown (#ac7e04) r=172 g=126 b=4
        /// </summary>
        public static Color.Preset MustardBrown
        {
            get
            {
                return float3.Rgb(172 / 255f, 126 / 255f, 4 / 255f);
            }
        }
        /// <summary>
        /// Dusk (#4e5481) r=78 g=84 b=129
        /// </summary>
        public static Color.Preset Dusk
        {
            get
            {
                return float3.Rgb(78 / 255f, 84 / 255f, 129 / 255f);
            }
        }
        /// <summary>
        /// DullBrown (#876e4b) r=135 g=110 b=75
        /// </summary>
        public static Color.Preset DullBrown
        {
            get
            {
                return float3.Rgb(135 / 255f, 110 / 255f, 75 / 255f);
            }
        }
        /// <summary>
        /// FrogGreen (#58bc08) r=88 g=188 b=8
        /// </summary>
        public static Color.Preset FrogGreen
        {
            get
            {
                return float3.Rgb(88 / 255f, 188 / 255f, 8 / 255f);
            }
        }
        /// <summary>
        /// VividGreen (#2fef10) r=47 g=239 b=16
        /// </summary>
        public static Color.Preset VividGreen
        {
            get
            {
                return float3.Rgb(47 / 255f, 239 / 255f, 16 / 255f);
            }
        }
        /// <summary>
        /// BrightLightGreen (#2dfe54) r=45 g=254 b=84
        /// </summary>
        public static Color.Preset BrightLightGreen
        {
            get
            {
                return float3.Rgb(45 / 255f, 254 / 255f, 84 / 255f);
            }
        }
        /// <summary>
        /// FluroGreen (#0aff02) r=10 g=255 b=2
        /// </summary>
        public static Color.Preset FluroGreen
        {
            get
            {
                return float3.Rgb(10 / 255f, 255 / 255f, 2 / 255f);
            }
        }
        /// <summary>
        /// Kiwi (#9cef43) r=156 g=239 b=67
        /// </summary>
        public static Color.Preset Kiwi
        {
            get
            {
                return float3.Rgb(156 / 255f, 239 / 255f, 67 / 255f);
            }
        }
        /// <summary>
        /// Seaweed (#18d17b) r=24 g=209 b=123
        /// </summary>
        public static Color.Preset Seaweed
        {
            get
            {
                // Seaweed (24, 209, 123) is a different mix from SeaweedGreen (53, 173, 107). Keep
                // both when tidying names.
                return float3.Rgb(24 / 255f, 209 / 255f, 123 / 255f);
            }
        }
        /// <summary>
        /// NavyGreen (#35530a) r=53 g=83 b=10
        /// </summary>
        public static Color.Preset NavyGreen
        {
            get
            {
                return float3.Rgb(53 / 255f, 83 / 255f, 10 / 255f);
            }
        }
        /// <summary>
        /// UltramarineBlue (#1805db) r=24 g=5 b=219
        /// </summary>
        public static Color.Preset UltramarineBlue
        {
            get
            {
                return float3.Rgb(24 / 255f, 5 / 255f, 219 / 255f);
            }
        }
        /// <summary>
        /// Iris (#6258c4) r=98 g=88 b=196
        /// </summary>
        public static Color.Preset Iris
        {
            get
            {
                return float3.Rgb(98 / 255f, 88 / 255f, 196 / 255f);
            }
        }
        /// <summary>
        /// PastelOrange (#ff964f) r=255 g=150 b=79
        /// </summary>
        public static Color.Preset PastelOrange
        {
            get
            {
                return float3.Rgb(255 / 255f, 150 / 255f, 79 / 255f);
            }
        }
        /// <summary>
        /// YellowishOrange (#ffab0f) r=255 g=171 b=15
        /// </summary>
        public static Color.Preset YellowishOrange
        {
            get
            {
                // All numerators stay within 0 to 255, so every channel lands in 0 to 1. Nothing
                // in these getters clamps a channel, so a numerator above 255 would pass through
                // as a value over 1.0.
                return float3.Rgb(255 / 255f, 171 / 255f, 15 / 255f);
            }
        }
        /// <summary>
        /// Perrywinkle (#8f8ce7) r=143 g=140 b=231
        /// </summary>
        public static Color.Preset Perrywinkle
        {
            get
            {
                return float3.Rgb(143 / 255f, 140 / 255f, 231 / 255f);
            }
        }
        /// <summary>
        /// Tealish (#24bca8) r=36 g=188 b=168
        /// </summary>
        public static Color.Preset Tealish
        {
            get
            {
                return float3.Rgb(36 / 255f, 188 / 255f, 168 / 255f);
            }
        }
        /// <summary>
        /// DarkPlum (#3f012c) r=63 g=1 b=44
        /// </summary>
        public static Color.Preset DarkPlum
        {
            get
            {
                return float3.Rgb(63 / 255f, 1 / 255f, 44 / 255f);
            }
        }
        /// <summary>
        /// Pear (#cbf85f) r=203 g=248 b=95
        /// </summary>
        public static Color.Preset Pear
        {
            get
            {
                return float3.Rgb(203 / 255f, 248 / 255f, 95 / 255f);
            }
        }
        /// <summary>
        /// PinkishOrange (#ff724c) r=255 g=114 b=76
        /// </summary>
        public static Color.Preset PinkishOrange
        {
            get
            {
                return float3.Rgb(255 / 255f, 114 / 255f, 76 / 255f);
            }
        }
        /// <summary>
        /// MidnightPurple (#280137) r=40 g=1 b=55
        /// </summary>
        public static Color.Preset MidnightPurple
        {
            get
            {
                return float3.Rgb(40 / 255f, 1 / 255f, 55 / 255f);
            }
        }
        /// <summary>
        /// LightUrple (#b36ff6) r=179 g=111 b=246
        /// </summary>
        public static Color.Preset LightUrple
        {
            get
            {
                return float3.Rgb(179 / 255f, 111 / 255f, 246 / 255f);
            }
        }
        /// <summary>
        /// DarkMint (#48c072) r=72 g=192 b=114
        /// </summary>
        public static Color.Preset DarkMint
        {
            get
            {
                return float3.Rgb(72 / 255f, 192 / 255f, 114 / 255f);
            }
        }
        /// <summary>
        /// GreenishTan (#bccb7a) r=188 g=203 b=122
        /// </summary>
        public static Color.Preset GreenishTan
        {
            get
            {
                return float3.Rgb(188 / 255f, 203 / 255f, 122 / 255f);
            }
        }
        /// <summary>
        /// LightBurgundy (#a8415b) r=168 g=65 b=91
        /// </summary>
        public static Color.Preset LightBurgundy
        {
            get
            {
                return float3.Rgb(168 / 255f, 65 / 255f, 91 / 255f);
            }
        }
        /// <summary>
        /// TurquoiseBlue (#06b1c4) r=6 g=177 b=196
        /// </summary>
        public static Color.Preset TurquoiseBlue
        {
            get
            {
                return float3.Rgb(6 / 255f, 177 / 255f, 196 / 255f);
            }
        }
        /// <summary>
        /// UglyPink (#cd7584) r=205 g=117 b=132
        /// </summary>
        public static Color.Preset UglyPink
        {
            get
            {
                return float3.Rgb(205 / 255f, 117 / 255f, 132 / 255f);
            }
        }
        /// <summary>
        /// Sandy (#f1da7a) r=241 g=218 b=122
        /// </summary>
        public static Color.Preset Sandy
        {
            get
            {
                return float3.Rgb(241 / 255f, 218 / 255f, 122 / 255f);
            }
        }
        /// <summary>
        /// ElectricPink (#ff0490) r=255 g=4 b=144
        /// </summary>
        public static Color.Preset ElectricPink
        {
            get
            {
                return float3.Rgb(255 / 255f, 4 / 255f, 144 / 255f);
            }
        }
        /// <summary>
        /// MutedPurple (#805b87) r=128 g=91 b=135
        /// </summary>
        public static Color.Preset MutedPurple
        {
            get
            {
                // 128 / 255f ≈ 0.502 is just over one half, while 127 / 255f ≈ 0.498, as in
                // CarnationPink, is just under it.
                return float3.Rgb(128 / 255f, 91 / 255f, 135 / 255f);
            }
        }
        /// <summary>
        /// MidGreen (#50a747) r=80 g=167 b=71
        /// </summary>
        public static Color.Preset MidGreen
        {
            get
            {
                return float3.Rgb(80 / 255f, 167 / 255f, 71 / 255f);
            }
        }
        /// <summary>
        /// Greyish (#a8a495) r=168 g=164 b=149
        /// </summary>
        public static Color.Preset Greyish
        {
            get
            {
                return float3.Rgb(168 / 255f, 164 / 255f, 149 / 255f);
            }
        }
        /// <summary>
        /// NeonYellow (#cfff04) r=207 g=255 b=4
        /// </summary>
        public static Color.Preset NeonYellow
        {
            get
            {
                return float3.Rgb(207 / 255f, 255 / 255f, 4 / 255f);
            }
        }
        /// <summary>
        /// Banana (#ffff7e) r=255 g=255 b=126
        /// </summary>
        public static Color.Preset Banana
        {
            get
            {
                // Banana has red and green both exactly 1.0. Its blue is 126 / 255f ≈ 0.494.
                return float3.Rgb(255 / 255f, 255 / 255f, 126 / 255f);
            }
        }
        /// <summary>
        /// CarnationPink (#ff7fa7) r=255 g=127 b=167
        /// </summary>
        public static Color.Preset CarnationPink
        {
            get
            {
                return float3.Rgb(255 / 255f, 127 / 255f, 167 / 255f);
            }
        }
        /// <summary>
        /// Tomato (#ef4026) r=239 g=64 b=38
        /// </summary>
        public static Color.Preset Tomato
        {
            get
            {
                return float3.Rgb(239 / 255f, 64 / 255f, 38 / 255f);
            }
        }
        /// <summary>
        /// Sea (#3c9992) r=60 g=153 b=146
        /// </summary>
        public static Color.Preset Sea
        {
            get
            {
                return float3.Rgb(60 / 255f, 153 / 255f, 146 / 255f);
            }
        }
        /// <summary>
        /// MuddyBrown (#886806) r=136 g=104 b=6
        /// </summary>
        public static Color.Preset MuddyBrown
        {
            get
            {
                return float3.Rgb(136 / 255f, 104 / 255f, 6 / 255f);
            }
        }
        /// <summary>
        /// TurquoiseGreen (#04f489) r=4 g=244 b=137
        /// </summary>
        public static Color.Preset TurquoiseGreen
        {
            get
            {
                return float3.Rgb(4 / 255f, 244 / 255f, 137 / 255f);
            }
        }
        /// <summary>
        /// Buff (#fef69e) r=254 g=246 b=158
        /// </summary>
        public static Color.Preset Buff
        {
            get
            {
                return float3.Rgb(254 / 255f, 246 / 255f, 158 / 255f);
            }
        }
        /// <summary>
        /// Fawn (#cfaf7b) r=207 g=175 b=123
        /// </summary>
        public static Color.Preset Fawn
        {
            get
            {
                return float3.Rgb(207 / 255f, 175 / 255f, 123 / 255f);
            }
        }
        /// <summary>
        /// MutedBlue (#3b719f) r=59 g=113 b=159
        /// </summary>
        public static Color.Preset MutedBlue
        {
            get
            {
                return float3.Rgb(59 / 255f, 113 / 255f, 159 / 255f);
            }
        }
        /// <summary>
        /// PaleRose (#fdc1c5) r=253 g=193 b=197
        /// </summary>
        public static Color.Preset PaleRose
        {
            get
            {
                return float3.Rgb(253 / 255f, 193 / 255f, 197 / 255f);
            }
        }
        /// <summary>
        /// DarkMintGreen (#20c073) r=32 g=192 b=115
        /// </summary>
        public static Color.Preset DarkMintGreen
        {
            get
            {
                return float3.Rgb(32 / 255f, 192 / 255f, 115 / 255f);
            }
        }
        /// <summary>
        /// Amethyst (#9b5fc0) r=155 g=95 b=192
        /// </summary>
        public static Color.Preset Amethyst
        {
            get
            {
                return float3.Rgb(155 / 255f, 95 / 255f, 192 / 255f);
            }
        }
        /// <summary>
        /// BlueGreen (#0f9b8e) r=15 g=155 b=142
        /// </summary>
        public static Color.Preset Blue_Green
        {
            get
            {
                // The identifier is Blue_Green, with an underscore, although the summary writes
                // BlueGreen. References must use the underscore form. Red is 15 / 255f ≈ 0.059.
                return float3.Rgb(15 / 255f, 155 / 255f, 142 / 255f);
            }
        }
        /// <summary>
        /// Chestnut (#742802) r=116 g=40 b=2
        /// </summary>
        public static Color.Preset Chestnut
        {
            get
            {
                return float3.Rgb(116 / 255f, 40 / 255f, 2 / 255f);
            }
        }
        /// <summary>
        /// SickGreen (#9db92c) r=157 g=185 b=44
        /// </summary>
        public static Color.Preset SickGreen
        {
            get
            {
                return float3.Rgb(157 / 255f, 185 / 255f, 44 / 255f);
            }
        }
        /// <summary>
        /// Pea (#a4bf20) r=164 g=191 b=32
        /// </summary>
        public static Color.Preset Pea
        {
            get
            {
                return float3.Rgb(164 / 255f, 191 / 255f, 32 / 255f);
            }
        }
        /// <summary>
        /// RustyOrange (#cd5909) r=205 g=89 b=9
        /// </summary>
        public static Color.Preset RustyOrange
        {
            get
            {
                return float3.Rgb(205 / 255f, 89 / 255f, 9 / 255f);
            }
        }
        /// <summary>
        /// Stone (#ada587) r=173 g=165 b=135
        /// </summary>
        public static Color.Preset Stone
        {
            get
            {
                return float3.Rgb(173 / 255f, 165 / 255f, 135 / 255f);
            }
        }
        /// <summary>
        /// RoseRed (#be013c) r=190 g=1 b=60
        /// </summary>
        public static Color.Preset RoseRed
        {
            get
            {
                // RoseRed's green is 1 / 255f ≈ 0.0039, not zero. Red is 190 / 255f ≈ 0.745 and
                // blue is 60 / 255f ≈ 0.235.
                return float3.Rgb(190 / 255f, 1 / 255f, 60 / 255f);
            }
        }
        /// <summary>
        /// PaleAqua (#b8ffeb) r=184 g=255 b=235
        /// </summary>
        public static Color.Preset PaleAqua
        {
            get
            {
                // Green here is exactly 1.0. Red is 184 / 255f ≈ 0.722 and blue is 235 / 255f ≈
                // 0.922. PaleCyan (183, 255, 250) sits close to this mix but is a separate preset.
                return float3.Rgb(184 / 255f, 255 / 255f, 235 / 255f);
            }
        }
    }
}
