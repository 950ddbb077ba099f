/*
 * Abstract base for objects in a celestial system. It holds each object's id and hash,
 * template-derived radii and LOD meshes, GPU render data and info-window state, and leaves pose,
 * orbit and drawing to derived types. The constructor registers the object with its
 * CelestialSystem. UpdateMouseHover tests the cursor against a screen marker or the body's sphere
 * and records hit and depth. The static ShouldDraw* predicates combine game settings, the camera's
 * followed object, camera mode and orbit size to decide whether names, orbit lines and UI are
 * shown. BvToRgb turns a colour index into a packed colour.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Water.Data;
using Ellatix.VulkanApi;

using System.IO;
using JetBrains.Annotations;

namespace DORDEREN
{
    /// <summary>
    /// Astronomical object containing orbitable celestial system.
    /// </summary>
    [PublicAPI]
    public abstract class Astronomical : IFollowable, IObjectId, IPosition, IVelocity, IOrientation, IRadius, IListable, IKeyed, ICursorHoverable, ICursorTarget
    {
        /// <summary>
        /// Per-body policy read by ShouldDrawNames; Never, Always and Near each short-circuit there
        /// before any distance or orbit-size test.
        /// </summary>
        public abstract OrbitUiMode OrbitNameMode { get; }
        /// <summary>
        /// Same policy for orbit lines, read by ShouldDrawLines; unlike names, an unmatched mode
        /// falls through to ShouldDrawUiOrLines.
        /// </summary>
        public abstract OrbitUiMode OrbitLineMode { get; }

        /// <summary>
        /// Flags used by info boxes.
        /// </summary>
        public const ImGuiWindowFlags INFOBOX_FLAGS = ImGuiWindowFlags.NoDecoration |
                                                      ImGuiWindowFlags.NoNav |
                                                      ImGuiWindowFlags.NoMove |
                                                      ImGuiWindowFlags.NoBackground |
                                                      ImGuiWindowFlags.NoMouseInputs |
                                                      ImGuiWindowFlags.NoSavedSettings |
                                                      ImGuiWindowFlags.NoFocusOnAppearing |
                                                      ImGuiWindowFlags.NoBringToFrontOnFocus |
                                                      ImGuiWindowFlags.AlwaysAutoResize;

        /// <summary>
        /// Capacity of the stack buffer that holds signature plus Id; longer ids are cut off, so
        /// two ids sharing their first characters past the cap would get the same window id.
        /// </summary>
        private const int CELESTIAL_WINDOW_ID_CHARS = 128;
        /// <summary>
        /// Capacity of the title buffer; the title is the upper-cased Id cut to this many
        /// characters.
        /// </summary>
        private const int CELESTIAL_WINDOW_TITLE_CHARS = 128;
        /// <summary>
        /// Prefix written ahead of Id in a non-vehicle window's id and passed to BeginWindow as its
        /// signature.
        /// </summary>
        private const string CELESTIAL_WINDOW_SIGNATURE = "DORDEREN-CEL";
        /// <summary>
        /// Prefix used instead when the object is a Vehicle, so vehicle windows and body windows
        /// with equal Id still get distinct window ids.
        /// </summary>
        private const string VEHICLE_CELESTIAL_WINDOW_SIGNATURE = "DORDEREN-VEH";

        /// <summary>
        /// Size in pixels handed to BeginWindow for every celestial window.
        /// </summary>
        private static readonly float2 CELESTIAL_WINDOW_SIZE = new(360f, 240f);

        /// <summary>
        /// If true the celestial window of this body is shown.
        /// </summary>
        public bool ShowCelestialWindow;

        /// <summary>
        /// Minimum height above the base radius for camera followming.
        /// </summary>
        protected const double NEAR_SURFACE_OFFSET = 1.0;

        /// <summary>
        /// Below this camera distance to the followed object, orbit UI and lines are hidden outside map mode.
        /// </summary>
        public const double MINIMUM_FOLLOWING_DISTANCE = 500000.0;

        /// <summary>
        /// Mean radius of the body.
        /// </summary>
        public abstract double MeanRadius { get; }

        /// <summary>
        /// Descriptor set holding the body's texture.
        /// </summary>
        public VkDescriptorSet TextureSet;

        /// <summary>
        /// Set by SetPbrMaterial once it has tried to build RenderData, including when that build
        /// threw, so it marks an attempt made, not a RenderData that is non-null.
        /// </summary>
        public bool RenderDataLoaded = false;

        /// <summary>
        /// Rotation from the body-fixed frame to the ecliptic frame.
        /// </summary>
        public abstract doubleQuat GetBodyFixed2Ecl();

        public abstract double3 GetBodyRates();

        public abstract void UpdatePerFrameData();

        /// <summary>
        /// Ecliptic position that every distance test in this class, DistanceTo and the CCE
        /// conversions are built on.
        /// </summary>
        public abstract double3 GetPositionEcl();

        public abstract double3 GetVelocityEcl();

        /// <summary>
        /// Writes a description of the body to the console; each derived type supplies it.
        /// </summary>
        public abstract void ToConsole();

        /// <summary>
        /// When mouse hovering over an astronomical object add a tree with stats
        /// </summary>
        protected abstract void AppendAttributesTo(TreeString tree);

        /// <summary>
        /// Template the body was created from.
        /// </summary>
        public abstract AstronomicalTemplate BodyTemplate { get; }

        #region ICursorHoverable

        /// <summary>
        /// Set from outside; when false, UpdateMouseHover clears the hit state and returns without
        /// any projection.
        /// </summary>
        public bool CursorHoverEligible { get; set; }
        /// <summary>
        /// Result fields written by UpdateMouseHover each call; CursorHoverDepth is the
        /// camera-space distance to the hit, or positive infinity when nothing was hit.
        /// </summary>
        public bool CursorHoverHit { get; set; }
        public bool CursorHoverIsMarker { get; set; }
        public double CursorHoverDepth { get; set; }

        /// <inheritdoc cref="ICursorHoverable.UpdateMouseHover"/>
        /// <remarks>
        /// Tests the cursor against the body marker when the body is drawn as a
        /// small marker (apparent diameter below the marker minimum) and the ray
        /// sphere surface otherwise.
        /// </remarks>
        public void UpdateMouseHover(Viewport inViewport, double inDeltaTime, double2 inCursorPosition)
        {
            // Reset first, so each early return below leaves a clean no-hit state with infinite
            // depth.
            CursorHoverHit = false;
            CursorHoverIsMarker = false;
            CursorHoverDepth = double.PositiveInfinity;

            if (!CursorHoverEligible)
                return;

            var camera = inViewport.GetCamera();
            // Ego position is the body's position relative to the camera; its length is the
            // camera-to-centre distance used for sizing and marker depth.
            var positionEgo = camera.GetPositionEgo(this);
            var screenPosition = camera.EgoToScreen(positionEgo);
            // NaN screen coordinates mean the centre could not be projected, and the test ends
            // with no hit.
            if (float.IsNaN(screenPosition.X) || float.IsNaN(screenPosition.Y))
                return;

            // Radius in pixels of the body's sphere as drawn, half the projected diameter at the
            // current distance.
            var renderedRadius = (float)(camera.GetObjectDiameterPixels(
                2.0 * MeanRadius, positionEgo.Length()) * 0.5);
            // Marker radius grows with viewport height but never drops below 8 px; at 1080 px
            // height 0.5% is 5.4, so 8 is used.
            var markerRadius = MathF.Max(inViewport.Size.Y * 0.005f, 8f);
            var halfExtent = new float2(renderedRadius + markerRadius);
            // The main viewport's cursor is already in its own coordinates; other viewports add
            // their position so the screen point and the cursor share one space.
            var position = inViewport == Program.MainViewport ? float2.Zero : inViewport.Position;
            var center = position + screenPosition;
            // The square's half-diagonal is sqrt(2)·(r + marker); with an 8 px marker the marker
            // branch is taken while sqrt(2)·(r + 8) < 32, that is for a drawn radius below about
            // 14.6 px, otherwise the sphere itself is ray-tested.
            if (halfExtent.Length() < markerRadius * 4f)
            {
                // Marker test is an axis-aligned square of half-size r + marker around the
                // projected centre; cursor positions on its edge count as inside.
                var min = center - halfExtent;
                var max = center + halfExtent;
                if (inCursorPosition.X > max.X || inCursorPosition.X < min.X ||
                    inCursorPosition.Y > max.Y || inCursorPosition.Y < min.Y)
                    return;

                CursorHoverIsMarker = true;
                // A marker hit has no surface point, so its depth is the distance to the body's
                // centre.
                CursorHoverDepth = positionEgo.Length();
            }
            else
            {
                // Ray through the cursor in camera-relative space; the viewport offset is taken
                // off again because ScreenToEgoRay works in viewport coordinates.
                var ray = camera.ScreenToEgoRay(inCursorPosition - position);
                var toCenter = positionEgo - ray.Origin;
                // Projection of the centre onto the ray; the following math treats ray.Direction
                // as unit length, so this is a distance along the ray.
                var along = double3.Dot(toCenter, ray.Direction);
                // Squared perpendicular distance from the centre to the ray line, by Pythagoras:
                // |toCenter|² minus along².
                var centerDistanceSquared = toCenter.LengthSquared() - along * along;
                var radiusSquared = MeanRadius * MeanRadius;
                if (centerDistanceSquared > radiusSquared)
                    return;
                // Half the chord the ray cuts through the sphere; the two hits lie at along ±
                // offset.
                var offset = Math.Sqrt(radiusSquared - centerDistanceSquared);
                // If even the far hit is behind the ray origin, the whole sphere is behind the
                // camera and there is no hit.
                if (along + offset < 0.0)
                    return;
                // Near hit distance, clamped to 0 when the ray starts inside the sphere (near hit
                // behind, far hit ahead).
                CursorHoverDepth = Math.Max(0.0, along - offset);
            }

            CursorHoverHit = true;
        }

        #endregion

        /// <summary>
        /// If true draw local axes around the body.
        /// </summary>
        public bool ShowAxes { get; set; } = false;

        /// <summary>
        /// Systematic name of the instance.
        /// </summary>
        public virtual string Id { get; protected set; }

        /// <summary>
        /// For lookup in maps.
        /// </summary>
        public virtual KeyHash Hash { get; protected set; }

        /// <summary>
        /// Specific index in lookup table
        /// </summary>
        public int LookupIndex { get; set; }

        /// <summary>
        /// The collection this object belongs to.
        /// </summary>
        public CelestialSystem System { get; }

        /// <summary>
        /// Multiple LOD levels per body.
        /// </summary>
        public VkDescriptorSet[] MeshSets = Array.Empty<VkDescriptorSet>();

        /// <summary>
        /// Multiple of the mean radius within which names and lines are shown in near mode.
        /// </summary>
        public virtual int OrbitVisibleRadius => 10000000;

        /// <summary>
        /// Defaults to "Star"; the setter is private, so derived types change it by overriding the
        /// getter.
        /// </summary>
        public virtual string Class { get; private set; } = "Star";

        /// <summary>
        /// The interface member returns the public OrbitView field set in the constructor.
        /// </summary>
        OrbitView IFollowable.OrbitView => OrbitView;
        public OrbitView OrbitView;

        protected readonly AstronomicalTemplate bodyTemplate;

        /// <summary>
        /// Either bodyTemplate or id must be given; an empty id is replaced by the template's Id.
        /// </summary>
        protected Astronomical(CelestialSystem system, AstronomicalTemplate bodyTemplate, string id = "", bool register = true)
        {
            // With both missing there is no name to hash or register under, so construction fails
            // here.
            if (bodyTemplate == null && string.IsNullOrEmpty(id))
                throw new Exception("Must provide either a bodyTemplate or an id");

            if (string.IsNullOrEmpty(id))
                id = bodyTemplate.Id;

            Id = id;
            // Hash is derived from the final id, so it follows the template Id whenever id was
            // empty.
            Hash = KeyHash.Make(id);
            this.bodyTemplate = bodyTemplate;

            System = system;

            // Register runs inside this base constructor, so the system receives the object before
            // OrbitView is assigned below and before any derived constructor body runs.
            if (register)
                System.Register(this);

            OrbitView = new OrbitView(CameraReferenceFrame.Poles);
        }

        /// <summary>
        /// Converts a B-V colour index to an approximate star colour.
        /// </summary>
        /// <param name="bv">B-V colour index.</param>
        public static byte4 BvToRgb(double bv)
        {
            // Each channel is a separate piecewise function of bv with its own breakpoints;
            // outside a channel's ranges it stays 0, so bv below -0.4 gives black.
            double t;
            double red = 0.0;
            double green = 0.0;
            double blue = 0.0;

            if (bv >= -0.4f && bv <= 0.0)
            {
                // t runs from 0 at bv = -0.4 to 1 at bv = 0; red rises quadratically from 0.61 to
                // 0.82.
                t = (bv + 0.4f) / 0.4f;
                red = 0.61f + 0.11f * t + 0.1f * t * t;
            }
            else if (bv > 0.0 && bv <= 0.4f)
            {
                t = bv / 0.4f;
                // For bv 0.2, t = 0.5 and red = 0.83 + 0.085 = 0.915.
                red = 0.83f + 0.17f * t;
            }
            else if (bv > 0.4f && bv <= 2.1f)
            {
                // Red saturates at 1.0 from bv 0.4 up to 2.1 and is 0 beyond.
                red = 1.0;
            }

            if (bv >= -0.4f && bv <= 0.0)
            {
                t = (bv + 0.4f) / 0.4f;
                green = 0.7f + 0.07f * t + 0.1f * t * t;
            }
            else if (bv > 0.0 && bv <= 0.4f)
            {
                t = bv / 0.4f;
                green = 0.87f + 0.11f * t;
            }
            else if (bv > 0.4f && bv <= 1.6f)
            {
                t = (bv - 0.4f) / 1.2f;
                // For bv 1.0, t = 0.6 / 1.2 = 0.5 and green = 0.98 - 0.08 = 0.90.
                green = 0.98f - 0.16f * t;
            }
            else if (bv > 1.6f && bv <= 2.0)
            {
                t = (bv - 1.6f) / 0.4f;
                // Green falls quadratically from 0.82 towards 0.32 as bv goes from 1.6 to 2.0, and
                // is 0 above 2.0.
                green = 0.82f - 0.5 * t * t;
            }

            if (bv >= -0.4f && bv <= 0.4f)
            {
                blue = 1.0;
            }
            else if (bv > 0.4f && bv <= 1.5)
            {
                t = (bv - 0.4f) / 1.1f;
                // For bv 1.0, t ≈ 0.545 and blue ≈ 1 - 0.256 + 0.030 ≈ 0.773, so bv 1.0 gives
                // roughly (1.0, 0.90, 0.77).
                blue = 1.0 - 0.47f * t + 0.1f * t * t;
            }
            else if (bv > 1.5 && bv <= 1.94f)
            {
                t = (bv - 1.5) / 0.44f;
                blue = 0.63f - 0.6f * t * t;
            }

            var color = new double4(red, green, blue, 1.0);
            // Channels in the 0..1 range are packed with normalized conversion into bytes, alpha
            // fully opaque.
            return byte4.Pack(ref color, Ellatix.Numerics.Pack.Float.Normalized);
        }

        /// <summary>
        /// Straight-line distance between the two centres in ecliptic coordinates, ignoring radii.
        /// </summary>
        public double DistanceTo(Astronomical body) => (GetPositionEcl() - body.GetPositionEcl()).Length();

        /// <summary>
        /// Per-draw bundle of an object's camera-relative and screen positions plus the arc and
        /// colour to draw; built once per viewport and copied for other anomaly ranges.
        /// </summary>
        public readonly struct UiContext
        {
            public readonly Astronomical Astronomical;

            public readonly IOrbiter Orbiter;

            public readonly double3 CelestialPositionEgo;

            public readonly float2 CelestialPositionScreen;

            public readonly byte4 ArrowColor;

            public readonly TrueAnomaly StartTrueAnomaly;

            public readonly TrueAnomaly EndTrueAnomaly;

            public readonly IOrbiter ShowEncounterWith;

            public UiContext(Viewport viewport, Astronomical astronomical, byte4 arrowColor, TrueAnomaly startTrueAnomaly, TrueAnomaly endTrueAnomaly, IOrbiter showEncounterWith = null)
            {
                var camera = viewport.GetCamera();
                Astronomical = astronomical;
                // Null when the object does not implement IOrbiter.
                Orbiter = astronomical as IOrbiter;
                CelestialPositionEgo = camera.GetPositionEgo(astronomical);
                CelestialPositionScreen = camera.EgoToScreen(CelestialPositionEgo);
                ArrowColor = arrowColor;
                StartTrueAnomaly = startTrueAnomaly;
                EndTrueAnomaly = endTrueAnomaly;
                ShowEncounterWith = showEncounterWith;
            }

            /// <summary>
            /// Copies every field of context except the anomaly range, so positions computed for
            /// one viewport are reused without another projection.
            /// </summary>
            public UiContext(UiContext context, TrueAnomaly startTrueAnomaly, TrueAnomaly endTrueAnomaly)
            {
                Astronomical = context.Astronomical;
                Orbiter = context.Orbiter;
                CelestialPositionEgo = context.CelestialPositionEgo;
                CelestialPositionScreen = context.CelestialPositionScreen;
                ShowEncounterWith = context.ShowEncounterWith;
                ArrowColor = context.ArrowColor;
                StartTrueAnomaly = startTrueAnomaly;
                EndTrueAnomaly = endTrueAnomaly;
            }
        }

        /// <summary>
        /// Draws the UI of the body in the given viewport.
        /// </summary>
        public abstract bool OnDrawUi(Viewport inViewport);

        /// <summary>
        /// Called before the viewport is rendered.
        /// </summary>
        public abstract void OnPreRender(Viewport inViewport);

        /// <summary>
        /// Draws the local axes of the body.
        /// </summary>
        public abstract void DrawAxes(Viewport inViewport);

        public abstract void DrawOrbitView();

        public abstract void AddLineInstances(Viewport inViewport);

        protected virtual bool DrawUi(Viewport inViewport) => false;

        public virtual void DrawCelestialWindowData()
        {
            // Bodies built without a template have no atmosphere data to read, so the window shows
            // no readouts.
            if (bodyTemplate == null)
                return;

            // Scratch buffer passed to both DistanceReference.ToNearest calls below.
            Span<char> buf = stackalloc char[CELESTIAL_WINDOW_ID_CHARS];

            // Moon takes precedence over Class, so a moon shows "Moon" whatever Class returns.
            ConsoleWidgets.Readout("CLASS", IsMoon() ? "Moon" : Class);
            ConsoleWidgets.Readout("RADIUS", DistanceReference.ToNearest(MeanRadius, buf));
            ConsoleWidgets.Readout("ATMOSPHERE", bodyTemplate.AtmosphereReference != null ? "Yes" : "No");

            if (bodyTemplate.AtmosphereReference != null)
                ConsoleWidgets.Readout("ATMOSPHERE HEIGHT", DistanceReference.ToNearest(bodyTemplate.AtmosphereReference.Physical.Height, buf));
        }

        public virtual bool IsMoon() => false;

        /// <summary>
        /// Star and orbit status follow the runtime type: a StellarBody is a star and has no orbit,
        /// every other type has one unless overridden.
        /// </summary>
        public virtual bool IsStar() => this is StellarBody;

        public virtual bool HasOrbit() => this is not StellarBody;

        public virtual void PrepareTechniques(Viewport inViewport)
        {
        }

        [SuppressMessage("ReSharper", "NotAccessedVariable")]
        private static void DrawCross(float2 screenPos, byte4 color)
        {
            // Draws a 2-pixel cross, one unit each side of the point, on the main overlay draw
            // list.
            ImDrawListPtr draw = ImGuiHelper.GetMainOverlayDrawList();
            draw.AddLine(screenPos - float2.UnitX, screenPos + float2.UnitX, color, 1f);
            draw.AddLine(screenPos - float2.UnitY, screenPos + float2.UnitY, color, 1f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionEclFromCce(double3 positionCce) => GetPositionEcl() + positionCce;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double3 GetPositionCceFromEcl(double3 positionEcl) => positionEcl - GetPositionEcl();

        /// <summary>
        /// Radius under which the followed camera is kept: top of the highest terrain plus
        /// NEAR_SURFACE_OFFSET metres.
        /// </summary>
        public virtual double GetNearSurfaceRadius() => MaxTerrainRadius + NEAR_SURFACE_OFFSET;

        /// <summary>
        /// Without a template or height reference both terrain radii equal MeanRadius; otherwise
        /// they add the height extremes, e.g. 6,371,000 + 8,848 = 6,379,848, which makes the
        /// near-surface radius 6,379,849.
        /// </summary>
        public double MaxTerrainRadius => bodyTemplate?.HeightReference switch { null => MeanRadius, not null => MeanRadius + bodyTemplate.HeightReference.Maximum };
        public double MinTerrainRadius => bodyTemplate?.HeightReference switch { null => MeanRadius, not null => MeanRadius + bodyTemplate.HeightReference.Minimum };

        /// <summary>
        /// True only when the height reference's texture is a cubemap; a missing template, height
        /// reference or texture asset gives false.
        /// </summary>
        public bool HasTerrainHeightmap => bodyTemplate?.HeightReference?.TextureAsset?.Texture.IsCubemap ?? false;

        /// <summary>
        /// These read BodyTemplate, the abstract property, rather than the bodyTemplate field, and
        /// do not check it for null.
        /// </summary>
        public OceanReference GetOceanReference() => BodyTemplate.OceanReference;

        public AtmosphereReference GetAtmosphereReference() => BodyTemplate.AtmosphereReference;

        #region Required for ITableString

        /// <summary>
        /// Three columns: id, class and an empty third cell.
        /// </summary>
        public virtual TableString.Row ToRow() => TableString.Row.Create([Id, Class, string.Empty]);

        public virtual TreeString AppendTo(TreeString tree)
        {
            return TreeString.Node(Id, tree);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Static, so a single value is shared by every Astronomical.
        /// </summary>
        public static float SpriteDistanceScale = 1;

        /// <summary>
        /// Bindless texture Set for pbr rendering.
        /// </summary>
        public CelestialRenderData? RenderData { get; private set; }

        /// <summary>
        /// Modifier (DFS prog/tex gen) effects bindless texture set.
        /// </summary>
        public ProceduralModifiersRenderData?TerrainModifiersRenderData { get; private set; }

        /// <summary>
        /// Failure is logged, not thrown; RenderData then keeps its previous value while
        /// RenderDataLoaded still becomes true, so callers must check RenderData itself.
        /// </summary>
        public void SetPbrMaterial()
        {
            try
            {
                RenderData = new CelestialRenderData(this);
            }
            catch (Exception ex)
            {
                DefaultCategory.Log.Error(ex);
            }

            RenderDataLoaded = true;
        }

        /// <summary>
        /// Builds terrain modifier data at most once, and only for templates with a terrain
        /// reference; unlike SetPbrMaterial, an exception is logged and then rethrown.
        /// </summary>
        public void SetupModifierRenderData()
        {
            try
            {
                if (BodyTemplate.TerrainReference != null
                && TerrainModifiersRenderData == null)
                {
                    TerrainModifiersRenderData = new(Program.GetRenderer(),
                        BodyTemplate.TerrainReference);
                }
            }
            catch (Exception e)
            {
                DefaultCategory.Log.Error(e);
                throw;
            }
        }

        #endregion Rendering

        #region Instance Methods

        public void OpenWindow() => ShowCelestialWindow = true;

        /// <summary>
        /// The body's own window, while ShowCelestialWindow is set: its readouts under its id,
        /// signed as a vehicle's or a celestial's. Closing it clears the flag.
        /// </summary>
        public void DrawCelestialWindow(Viewport inViewport)
        {
            if (!ShowCelestialWindow)
                return;

            Span<char> id = stackalloc char[CELESTIAL_WINDOW_ID_CHARS];
            Span<char> title = stackalloc char[CELESTIAL_WINDOW_TITLE_CHARS];
            // Vehicles get a different signature, which becomes both the id prefix and the
            // window's signature text.
            var signature = this is Vehicle ? VEHICLE_CELESTIAL_WINDOW_SIGNATURE : CELESTIAL_WINDOW_SIGNATURE;
            var idLength = 0;
            // The id keeps windows of different bodies apart; the title is the id in capitals.
            foreach (var c in signature.AsSpan())
                if (idLength < id.Length) id[idLength++] = c;
            // Example: Id "io" on a non-vehicle gives window id "DORDEREN-CELio" and title "IO".
            foreach (var c in Id.AsSpan())
                if (idLength < id.Length) id[idLength++] = c;
            var titleLength = Math.Min(Id.Length, title.Length);
            Id.AsSpan(0, titleLength).ToUpperInvariant(title);

            var open = ShowCelestialWindow;
            // open is passed by ref so the window's close control can clear it; the result is
            // written back to ShowCelestialWindow only when BeginWindow returns true.
            if (ConsoleStyle.BeginWindow(id[..idLength], title[..titleLength], signature.AsSpan(), ref open, CELESTIAL_WINDOW_SIZE))
            {
                ShowCelestialWindow = open;
                ConsoleStyle.BeginBody();
                ConsoleStyle.PushWidgetStyle();
                // Body and widget style are pushed around the data and popped in reverse order, so
                // overrides of DrawCelestialWindowData draw inside this styling.
                DrawCelestialWindowData();
                ConsoleStyle.PopWidgetStyle();
                ConsoleStyle.EndBody();
            }
            // Called whether or not BeginWindow returned true, so every begin is paired with an
            // end.
            ConsoleStyle.EndWindow();
        }

        public void ToggleWindow() => ShowCelestialWindow = !ShowCelestialWindow;

        #endregion Instance Methods

        #region IOrbitable
        /// <summary>
        /// True whenever the template carries a mesh collection.
        /// </summary>
        public bool IsBillboarded() => bodyTemplate?.MeshCollection != null;
        #endregion IOrbitable

        #region Lods

        /// <summary>
        /// Zero LOD levels when there is no template or mesh collection.
        /// </summary>
        public int GetLodCount() => bodyTemplate?.MeshCollection?.Length ?? 0;

        public int GetLodLevel(double distanceFromSurface)
        {
            // -1 signals "no meshes" to callers; otherwise the level chosen by the mesh collection
            // for the distance from the surface.
            if (bodyTemplate?.MeshCollection is null)
                return -1;

            return bodyTemplate.MeshCollection.GetLodLevel(distanceFromSurface);
        }

        public CubeMesh GetLodMesh(int meshLodIndex)
        {
            // A null template, a null collection or a null mesh for the index all end in the same
            // exception.
            var mesh = bodyTemplate?.MeshCollection?.Get(meshLodIndex);
            if (mesh is null)
            {
                throw new Exception("Mesh collection is null");
            }

            return mesh;
        }

        #endregion Lods

        #region Rendering

        /// <summary>
        /// Packs camera to body transformations into a GPU struct.
        /// </summary>
        public CelestialBody Pack(Camera camera)
        {
            // Centre relative to the camera, narrowed to float with the radius, so the GPU sees
            // camera-relative coordinates.
            var center = camera.GetPositionEgo(this);
            return new CelestialBody(float3.Pack(center), (float)MeanRadius);
        }

        #endregion Rendering

        #region IFollowable

        public static bool ShouldDrawUiOrLines(IOrbiter orbiter, Viewport inViewport, Orbit orbit = null)
        {
            // Non-Astronomical orbiters and parents never get UI or lines from these overloads.
            if (orbiter is not Astronomical builder)
                return false;

            return ShouldDrawUiOrLines(builder, inViewport, orbit);
        }

        public static bool ShouldDrawUiOrLines(IParentBody parent, Viewport inViewport, Orbit orbit = null)
        {
            return parent is not Astronomical builder ? false : ShouldDrawUiOrLines(builder, inViewport, orbit);
        }

        /// <summary>
        /// Checks run in order: global override, direct follow, camera mode rules, then orbit-size
        /// rules; any early true skips the later checks.
        /// </summary>
        public static bool ShouldDrawUiOrLines(Astronomical astronomical, Viewport inViewport, Orbit orbit = null)
        {
            if (GameSettings.ShowOrbitLinesAlways())
                return true;

            var camera = inViewport.GetCamera();

            // May be null when the camera follows nothing; each use below checks for that.
            var followableEntity = inViewport.GetCamera().Following;

            var inOrbiter = followableEntity as IOrbiter;

            // The parent of the followed orbiter, when that parent orbits something itself.
            var inParent = inOrbiter?.Parent as IOrbiter;

            // Following this body directly (vehicles excluded).
            if (followableEntity is not Vehicle && followableEntity == astronomical)
                return true;

            // Outside map mode, being within 500 km of the followed object hides everything not
            // already accepted; with nothing followed the distance is MaxValue and this test
            // passes.
            if (inViewport.Mode != CameraMode.Map)
            {
                // Outside map mode, hide the orbit UI while the camera is close to the followed object.
                var followDistance = followableEntity != null ? camera.DistanceTo(followableEntity.GetPositionEcl()) : double.MaxValue;
                if (followDistance < MINIMUM_FOLLOWING_DISTANCE)
                    return false;
            }
            else
            {
                if (inViewport.GetCamera().Following == astronomical)
                    return true;

                // If we are in map mode and the host is either the followed object, or its target,
                // then we are expecting to see all visual elements.
                if (followableEntity is Vehicle vehicle)
                {
                    // In map mode a followed vehicle's target and the controlled vehicle's own
                    // display keep every element visible.
                    if (vehicle.Target == astronomical)
                        return true;

                    if (Program.ControlledVehicle == followableEntity)
                        return true;
                }
            }

            // Falls back to the object's own orbit; with no orbit at all the size checks are
            // skipped and the result is true.
            orbit ??= astronomical is IOrbiter o ? o.Orbit : null;

            if (orbit != null)
            {
                // Just a few checks to ensure we are not drawing orbit lines that are too large or inconsequential to the player.
                var cameraDistance = camera.LocalPosition.Length();
                var primaryPositionEcl = astronomical.GetPositionEcl();
                var cameraPositionEcl = camera.PositionEcl;
                // Distance from the camera to this object, reused by the moon rule below.
                var distanceFromCamera = Math.Abs((astronomical.GetPositionEcl() - cameraPositionEcl).Length());

                // When the followed object is farther from the camera than this body, the apsis
                // distances are measured from it instead.
                if (followableEntity != null && Math.Abs((followableEntity.GetPositionEcl() - cameraPositionEcl).Length()) > distanceFromCamera)
                    primaryPositionEcl = followableEntity.GetPositionEcl();

                // Apsides come out in the orbit frame, are rotated into the parent's frame, then
                // moved to ecliptic by adding the parent's position.
                var orb2Parent = orbit.GetOrb2ParentCce();

                var periapsisCce = orbit.Parent.GetPositionEclFromCce(
                    Double3Ex.Transform(orbit.GetPeriapsisPositionOrb(), orb2Parent));

                // Half the distance from the reference point to periapsis.
                var periapsisDistance = Math.Abs((primaryPositionEcl - periapsisCce).Length()) * 0.5;

                // For eccentricity 1 or more the orbit has no apoapsis, so the position at true
                // anomaly Pi is used.
                var apoapsisCce = orbit.Eccentricity >= 1.0
                    ? orbit.GetPositionOrb(TrueAnomaly.Pi)
                    : orbit.GetApoapsisPositionOrb();

                var apoapsisPositionCce = orbit.Parent.GetPositionEclFromCce(
                    Double3Ex.Transform(apoapsisCce, orb2Parent));

                var apoapsisDistance = Math.Abs((primaryPositionEcl - apoapsisPositionCce).Length()) * 0.5;

                // Use a fraction of the orbital distance to set the boundaries of where the orbit should not feel immersive
                var minimumDistance = Math.Min(apoapsisDistance, periapsisDistance) * 0.4;

                // Use both apsides for strongly eccentric orbits.
                if (orbit.Eccentricity >= 0.8)
                    minimumDistance = (periapsisDistance + apoapsisDistance) * 0.4;

                // Half the visible height at the camera's distance: for a 60° field of view (π/3
                // rad) and distance 10,000 km, tan(30°)·10,000 ≈ 5,774 km.
                var verticalFocus = Math.Tan(camera.GetFieldOfView() * 0.5) * cameraDistance;

                // Skip orbits too large for the view, unless this body is the parent of the followed orbiter
                // or holds the followed orbiter's parent among its children.
                if (minimumDistance > verticalFocus &&
                    (inOrbiter == null ||
                     (inOrbiter.Parent != astronomical &&
                      !(astronomical is IParentBody parentBody && inParent != null && parentBody.Children.Contains(inParent)))))
                {
                    return false;
                }

                // Apoapsis measures a closed orbit; open orbits use the larger of periapsis and
                // the parent's sphere of influence.
                var minimumOrbitSize = orbit.Apoapsis;

                if (orbit.Eccentricity >= 1.0)
                    minimumOrbitSize = Math.Max(orbit.Periapsis, orbit.Parent.SphereOfInfluence);

                // With the 5,774 km half-height above, orbits smaller than about 28.9 km are
                // hidden.
                if (minimumOrbitSize < verticalFocus * 0.005)
                {
                    // Ensures minimally sized orbits are not drawn to counter clutter
                    return false;
                }

                // Hide moon orbits when the camera is far away from the moon.
                if (astronomical.IsMoon() && distanceFromCamera > minimumOrbitSize * 5)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ShouldDrawLines(IOrbiter orbiter, Viewport inViewport, Orbit orbit = null)
        {
            if (orbiter is not Astronomical builder)
                return false;

            return ShouldDrawLines(builder, inViewport, orbit);
        }

        public static bool ShouldDrawLines(IParentBody parent, Viewport inViewport, Orbit orbit = null)
        {
            return parent is not Astronomical builder ? false : ShouldDrawLines(builder, inViewport, orbit);
        }

        public static bool ShouldDrawNames(IOrbiter orbiter, Viewport inViewport, Orbit orbit = null)
        {
            return orbiter is Astronomical builder &&
                ShouldDrawNames(builder, inViewport, orbit);
        }

        /// <summary>
        /// The names setting is checked before the global override, so disabled names stay hidden
        /// even when orbit lines are forced on.
        /// </summary>
        public static bool ShouldDrawNames(Astronomical astronomical, Viewport inViewport, Orbit orbit = null)
        {
            if (!GameSettings.ShowCelestialNames())
                return false;

            if (GameSettings.ShowOrbitLinesAlways())
                return true;

            if (astronomical.OrbitNameMode == OrbitUiMode.Never)
                return false;

            // A followed object always shows its name unless its mode is Never, which is tested
            // first.
            if (Program.IsFollowing(astronomical))
                return true;

            if (astronomical.OrbitNameMode == OrbitUiMode.Always)
                return true;

            if (astronomical.OrbitNameMode == OrbitUiMode.Near)
            {
                var camera = inViewport.GetCamera();
                var cameraPositionEcl = camera.PositionEcl;
                var distanceFromCamera = Math.Abs((astronomical.GetPositionEcl() - cameraPositionEcl).Length());

                // Near mode: shown only within OrbitVisibleRadius radii, e.g. 1,737 km ×
                // 10,000,000, and only if the general checks also pass.
                return distanceFromCamera < astronomical.MeanRadius * astronomical.OrbitVisibleRadius &&
                    ShouldDrawUiOrLines(astronomical, inViewport, orbit);
            }

            // Any other mode shows the name with no further test.
            return true;
        }

        public static bool ShouldDrawLines(Astronomical astronomical, Viewport inViewport, Orbit orbit = null)
        {
            if (GameSettings.ShowOrbitLinesAlways())
                return true;

            if (astronomical.OrbitLineMode == OrbitUiMode.Never)
                return false;

            if (Program.IsFollowing(astronomical))
                return true;

            if (astronomical.OrbitLineMode == OrbitUiMode.Always)
                return true;

            if (astronomical.OrbitLineMode == OrbitUiMode.Near)
            {
                var camera = inViewport.GetCamera();
                var cameraPositionEcl = camera.PositionEcl;
                var distanceFromCamera = Math.Abs((astronomical.GetPositionEcl() - cameraPositionEcl).Length());

                return distanceFromCamera < astronomical.MeanRadius * astronomical.OrbitVisibleRadius &&
                    ShouldDrawUiOrLines(astronomical, inViewport, orbit);
            }

            // Modes other than Never, Always and Near fall back to the general visibility checks.
            return ShouldDrawUiOrLines(astronomical, inViewport, orbit);
        }

        #endregion
    }
}
