/*
 * Gathers several small pieces of model and UI code. It defines a palette of named RGB presets,
 * where each channel is a 0–255 value divided by 255, and a context object that bundles a
 * renderer, pass info and a frame count. It also holds a comet hierarchy in which each template's
 * CreateInto builds its own matching body subtype and passes itself in as the template, and each
 * body subtype overrides only its orbit display settings and class string. Two IComboable structs
 * wrap a start situation and a game type, and LocationObject.Save writes the chosen situation into
 * the current game settings.
 */
namespace DORDEREN
{
    using Ellatix.Numerics;
    using RenderCore;

    public partial struct DORDERENColor
    {
        public static partial class Xkcd
        {
            /// <summary>
            /// Each channel is an integer over 255f, giving a value in the range 0 to 1; for
            /// example, 53 / 255f ≈ 0.208. The f suffix forces float division, because integer
            /// division would turn every channel below 255 into 0.
            /// </summary>
            public static Color.Preset DarkPurple => float3.Rgb(53 / 255f, 6 / 255f, 62 / 255f);
            public static Color.Preset Mauve => float3.Rgb(174 / 255f, 113 / 255f, 129 / 255f);
            public static Color.Preset ForestGreen => float3.Rgb(6 / 255f, 71 / 255f, 12 / 255f);
            public static Color.Preset Aqua => float3.Rgb(19 / 255f, 234 / 255f, 201 / 255f);
            public static Color.Preset Cyan => float3.Rgb(0 / 255f, 255 / 255f, 255 / 255f);
            public static Color.Preset Tan => float3.Rgb(209 / 255f, 178 / 255f, 111 / 255f);
            public static Color.Preset DarkBlue => float3.Rgb(0 / 255f, 3 / 255f, 91 / 255f);
            public static Color.Preset Lavender => float3.Rgb(199 / 255f, 159 / 255f, 239 / 255f);
            public static Color.Preset Turquoise => float3.Rgb(6 / 255f, 194 / 255f, 172 / 255f);
            public static Color.Preset DarkGreen => float3.Rgb(3 / 255f, 53 / 255f, 0 / 255f);
            public static Color.Preset Violet => float3.Rgb(154 / 255f, 14 / 255f, 234 / 255f);
            public static Color.Preset LightPurple => float3.Rgb(191 / 255f, 119 / 255f, 246 / 255f);
            public static Color.Preset LimeGreen => float3.Rgb(137 / 255f, 254 / 255f, 5 / 255f);
            public static Color.Preset Grey => float3.Rgb(146 / 255f, 149 / 255f, 145 / 255f);
            public static Color.Preset SkyBlue => float3.Rgb(117 / 255f, 187 / 255f, 253 / 255f);
            public static Color.Preset Yellow => float3.Rgb(255 / 255f, 255 / 255f, 20 / 255f);
            public static Color.Preset Magenta => float3.Rgb(194 / 255f, 0 / 255f, 120 / 255f);
            public static Color.Preset LightGreen => float3.Rgb(150 / 255f, 249 / 255f, 123 / 255f);
            public static Color.Preset Orange => float3.Rgb(249 / 255f, 115 / 255f, 6 / 255f);
            public static Color.Preset Teal => float3.Rgb(2 / 255f, 147 / 255f, 134 / 255f);
            public static Color.Preset LightBlue => float3.Rgb(149 / 255f, 208 / 255f, 252 / 255f);
            public static Color.Preset Red => float3.Rgb(229 / 255f, 0 / 255f, 0 / 255f);
            public static Color.Preset Brown => float3.Rgb(101 / 255f, 55 / 255f, 0 / 255f);
            public static Color.Preset Pink => float3.Rgb(255 / 255f, 129 / 255f, 192 / 255f);
            public static Color.Preset Blue => float3.Rgb(3 / 255f, 67 / 255f, 223 / 255f);
            public static Color.Preset Green => float3.Rgb(21 / 255f, 176 / 255f, 26 / 255f);
            public static Color.Preset Purple => float3.Rgb(126 / 255f, 30 / 255f, 156 / 255f);
        }
    }

    /// <summary>
    /// The primary constructor parameters are copied into public mutable fields, so callers can
    /// reassign any of them after construction.
    /// </summary>
    public class RendererContext(Core.Renderer renderer, IRenderPassInfo renderPassInfo, int frameCount)
    {
        public Core.Renderer Renderer = renderer;

        public IRenderPassInfo RenderPassInfo = renderPassInfo;

        public int FrameCount = frameCount;

        /// <summary>
        /// Lets a context be passed wherever a Core.Renderer is expected. Converting a null context
        /// throws, because the operator reads context.Renderer.
        /// </summary>
        public static implicit operator Core.Renderer(RendererContext context) => context.Renderer;
    }

    /// <summary>
    /// The base comet kind sets both orbit name and orbit line modes to Near.
    /// </summary>
    public class Comet(
        CelestialSystem system,
        CometTemplate template,
        IParentBody parent, string id = "") :
        MinorBody(system, template, parent, id)
    {
        private const string TYPE_NAME = "Comet";

        public override OrbitUiMode OrbitNameMode => OrbitUiMode.Near;

        public override OrbitUiMode OrbitLineMode => OrbitUiMode.Near;

        public override string Class => TYPE_NAME;
    }

    /// <summary>
    /// Because it derives from Comet, a periodic comet still counts as a Comet in type checks,
    /// while switching both orbit modes to Dynamic.
    /// </summary>
    public class PeriodicComet(
        CelestialSystem system,
        CometTemplate template,
        IParentBody parent, string id = "") :
        Comet(system, template, parent, id)
    {
        private const string TYPE_NAME = "PeriodicComet";

        public override OrbitUiMode OrbitNameMode => OrbitUiMode.Dynamic;

        public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;

        public override string Class => TYPE_NAME;
    }

    public class InterstellarComet(
        CelestialSystem system,
        CometTemplate template,
        IParentBody parent, string id = "") :
        Comet(system, template, parent, id)
    {
        private const string TYPE_NAME = "InterstellarComet";

        public override OrbitUiMode OrbitNameMode => OrbitUiMode.Dynamic;

        public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;

        /// <summary>
        /// This is the only comet subtype here that overrides OrbitVisibleRadius.
        /// </summary>
        public override int OrbitVisibleRadius => 100000000;

        public override string Class => TYPE_NAME;
    }

    public class CometTemplate : MinorBodyTemplate
    {
        private const string TYPE_NAME = "CometTemplate";

        /// <summary>
        /// Builds a two-cell row of the type name and Id. TYPE_NAME is private to each class, so
        /// each subclass must override ToRow to report its own name.
        /// </summary>
        public override TableString.Row ToRow() => TableString.Row.Create(
        [
            TYPE_NAME,
                    Id
        ]);

        /// <summary>
        /// Uses a covariant return type, so callers get a Comet directly without casting.
        /// </summary>
        public override Comet CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id = "")
            => new Comet(celestialSystem, this, parent, id);
    }

    public class PeriodicCometTemplate : CometTemplate
    {
        private const string TYPE_NAME = "PeriodicCometTemplate";

        public override TableString.Row ToRow() => TableString.Row.Create(
        [
            TYPE_NAME,
                    Id
        ]);

        /// <summary>
        /// Narrows the return type again, so a PeriodicCometTemplate always yields a PeriodicComet
        /// that carries this template.
        /// </summary>
        public override PeriodicComet CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id = "")
            => new PeriodicComet(celestialSystem, this, parent, id);
    }

    public class InterstellarCometTemplate : CometTemplate
    {
        private const string TYPE_NAME = "InterstellarCometTemplate";

        public override TableString.Row ToRow() => TableString.Row.Create(
        [
            TYPE_NAME,
                    Id
        ]);

        public override InterstellarComet CreateInto(CelestialSystem celestialSystem, IParentBody parent, string id = "")
            => new InterstellarComet(celestialSystem, this, parent, id);
    }

    public struct LocationObject(SituationTemplate situation) : IComboable
    {
        public SituationTemplate Situation { get; private set; } = situation;

        /// <summary>
        /// The key falls back to "None" when no situation is set, which matches GetName's label for
        /// that case.
        /// </summary>
        public string GetKey() => Situation?.Id ?? "None";
        /// <summary>
        /// Three cases: no situation gives "None", a situation with an Orbit is described as an
        /// orbit around its celestial, and any other situation is described as a location on that
        /// celestial.
        /// </summary>
        public string GetName()
        {
            if (Situation == null)
                return "None";
            else if (Situation.Orbit != null)
                return $"Orbit around {Situation.CelestialId}";
            else
                return $"At {Situation.LocationId} On {Situation.CelestialId}";
        }

        public readonly bool IsEnabled => Situation != null;

        /// <summary>
        /// Does nothing when no situation is set. Otherwise it stores both the situation id and its
        /// celestial id, so the two saved settings stay paired. GameSettings.Current must be set
        /// before this is called.
        /// </summary>
        public void Save()
        {
            if (!IsEnabled)
                return;
            GameSettings.Current.System.StartSituation = Situation.Id;
            GameSettings.Current.System.StartParent = Situation.CelestialId;
        }
    }

    public struct GameTypeObject(GameSettings.GameType gameType) : IComboable
    {
        public GameSettings.GameType GameType { get; private set; } = gameType;

        /// <summary>
        /// The key and the name are both the enum's ToString, so two game types with the same text
        /// would collide.
        /// </summary>
        public readonly string GetKey() => GameType.ToString();
        public readonly string GetName() => GameType.ToString();
        public readonly bool IsEnabled => true;
    }
}
