/*
 * Central registry and entry point for the profiler. Every ProfilerTag registers itself here when
 * it is constructed, is checked for a duplicate KeyHash and receives a sequential Index into
 * AllTags, so a sample can store a plain int and look the tag up again through GetId or GetTag.
 * The nested Tag and GpuTag classes declare the CPU and GPU tags as static fields, so each class
 * registers its tags when it is first initialized. Init or ToggleWindow creates the window lazily
 * around the MainThread and Gpu sources, and OnFrame keeps those sources' active state in step
 * with the window's visibility and calls Gpu.Resolve every frame.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Ellatix.ImGuiApi;

namespace DORDEREN
{
    public static class Profiler
    {
        /// <summary>
        /// Bit flags for tags. CpuFrame.Add ORs each sample's tag flags into the frame's Flags, so
        /// the values must stay distinct single bits for combined flags to be told apart.
        /// </summary>
        public static class Flags
        {
            /// <summary>
            /// This is the default for the ProfilerTag constructor, and every tag declared in this
            /// file uses it.
            /// </summary>
            public const uint NONE        = 0;
            public const uint HIGHLIGHTED = 1 << 0;
            public const uint EXPANDED    = 1 << 1;
        }

        /// <summary>
        /// CPU-side tags. Each field initializer calls the ProfilerTag constructor, which calls
        /// Register, so the whole class registers in field order when it first initializes. Display
        /// names (the u8 strings) can differ from field names; for example, OnFrameViewPorts shows
        /// as Viewport.OnFrame. Duplicates are detected on the display text, not on the field name.
        /// </summary>
        public static class Tag
        {
            /// <summary>
            /// If a name here repeats one already registered, Register throws inside the static
            /// initializer and the runtime raises TypeInitializationException. After that, every
            /// member of Tag stays unusable for the rest of the process.
            /// </summary>
            public static readonly ProfilerTag CpuProfilerDrawWindow       = new("CpuProfiler.DrawWindow"u8);
            public static readonly ProfilerTag PrepareFrame                = new("PrepareFrame"u8);
            public static readonly ProfilerTag GaugeCanvasOnFrame          = new("GaugeCanvas.OnFrame"u8);
            public static readonly ProfilerTag UpdateGauges                = new("UpdateGauges"u8);
            public static readonly ProfilerTag OnFrameViewPorts            = new("Viewport.OnFrame"u8);
            /// <summary>
            /// The field name and the display text differ here; the registry and the UI only ever
            /// see OnDrawUi.
            /// </summary>
            public static readonly ProfilerTag DrawUi                      = new("OnDrawUi"u8);
            public static readonly ProfilerTag ImguiRender                 = new("Imgui.Render"u8);
            public static readonly ProfilerTag OnFrameHoveredOrbiters      = new("OnFrameHoveredOrbiters"u8);
            public static readonly ProfilerTag ClusteredLightSystemOnFrame = new("ClusteredLightSystem.OnFrame"u8);
            public static readonly ProfilerTag OnFrameCelestials           = new("OnFrameCelestials"u8);
            public static readonly ProfilerTag OnPreRender                 = new("OnPreRender"u8);
            public static readonly ProfilerTag Render                      = new("Render"u8);
            public static readonly ProfilerTag PostRender                  = new("PostRender"u8);
            public static readonly ProfilerTag ViewportAudio               = new("ViewportAudio"u8);
            public static readonly ProfilerTag ViewportUpdate              = new("Viewport.Update"u8);
            public static readonly ProfilerTag ViewportBurnNodes           = new("Viewport.BurnNodes"u8);
            public static readonly ProfilerTag CrewPortraits               = new("CrewPortraits.Update"u8);
            public static readonly ProfilerTag UpdateShaderData            = new("UpdateShaderData"u8);
            public static readonly ProfilerTag UpdateRenderResources       = new("UpdateRenderingResources"u8);
            public static readonly ProfilerTag RecordCommands              = new("RecordCommandBuffer"u8);
            public static readonly ProfilerTag VolumetricExhaust           = new("VolumetricExhaust"u8);
            public static readonly ProfilerTag VolumetricTrails            = new("VolumetricTrails"u8);
            public static readonly ProfilerTag SpawnParticles              = new("SpawnParticles"u8);
            public static readonly ProfilerTag AcquireNextFrame            = new("AcquireNextFrame"u8);
            public static readonly ProfilerTag GizmoOnPreRender            = new("GizmoOnPreRender"u8);
            public static readonly ProfilerTag EditorOnPreRender           = new("EditorOnPreRender"u8);
            public static readonly ProfilerTag UpdateGlobalShaderBindings  = new("UpdateGlobalShaderBindings"u8);
            public static readonly ProfilerTag UpdateShadowAndParticleUniforms = new("UpdateShadowAndParticleUniforms"u8);
            public static readonly ProfilerTag UpdateVehicleRenderData         = new("UpdateVehicleRenderData"u8);
            public static readonly ProfilerTag UpdateDescriptorSets            = new("UpdateDescriptorSets"u8);
            public static readonly ProfilerTag RecordPlanetRendering           = new("RecordPlanetRendering"u8);
            public static readonly ProfilerTag RecordCascadedShadows           = new("RecordCascadedShadows"u8);
            public static readonly ProfilerTag RecordSuperMeshMainPass         = new("RecordSuperMeshMainPass"u8);
            public static readonly ProfilerTag RecordSuperMeshTranslucencyPass = new("RecordSuperMeshTranslucencyPass"u8);
        }

        /// <summary>
        /// These registry fields are declared before MainThread and Gpu because static fields
        /// initialize in textual order, so any tag created while Profiler's own statics are being
        /// set up already finds both collections. Each starts with room for 1024 entries and grows
        /// past that as needed.
        /// </summary>
        private static readonly Dictionary<KeyHash, ProfilerTag> TagsByHash     = new(1024);
        /// <summary>
        /// A tag's position in this list is its Index, so entries must never be removed or
        /// reordered, or stored indices would point at other tags.
        /// </summary>
        private static readonly List<ProfilerTag>                AllTags        = new(1024);
        /// <summary>
        /// Public and assignable. Init passes the instances held at that moment to the window.
        /// </summary>
        public static           CpuProfiler                      MainThread     = new("Main Thread"u8);
        public static           GpuProfiler                      Gpu            = new("GPU"u8);
        /// <summary>
        /// No initializer in this class sets it, so it reads null until it is assigned.
        /// </summary>
        public static           WorkerProfilerWindow             VehicleWorkerWindow;

        /// <summary>
        /// GPU pass tags, registered like Tag when this class is first used. They share one
        /// registry with the CPU tags, so each GPU name must differ as text from every CPU name.
        /// For example, VolumetricTrails here is "Volumetric Trails" with a space while
        /// Tag.VolumetricTrails is "VolumetricTrails", so both can register.
        /// </summary>
        public static class GpuTag
        {
            public static readonly ProfilerTag SecondaryViewport       = new("Secondary Viewport"u8);
            public static readonly ProfilerTag DepthNormalPrePass      = new("Depth/Normal Pre-pass"u8);
            /// <summary>
            /// The text here differs from every "CACAO ..." name below, so these tags register side
            /// by side.
            /// </summary>
            public static readonly ProfilerTag AmbientOcclusion        = new("Ambient Occlusion (CACAO)"u8);
            public static readonly ProfilerTag LightPasses             = new("Light Passes"u8);
            public static readonly ProfilerTag LightShadowAtlas        = new("Light Shadow Atlas"u8);
            public static readonly ProfilerTag LightShadowPartModel    = new("Light Shadow: PartModel"u8);
            public static readonly ProfilerTag LightShadowSpline       = new("Light Shadow: Spline"u8);
            public static readonly ProfilerTag LightShadowSuperMesh    = new("Light Shadow: SuperMesh"u8);
            public static readonly ProfilerTag LightCulling            = new("Light Culling"u8);
            public static readonly ProfilerTag LightDepthDownsample    = new("Light Depth Downsample"u8);
            public static readonly ProfilerTag LightCoarseRaster       = new("Light Coarse Raster"u8);
            public static readonly ProfilerTag LightFineCompact        = new("Light Fine Compact"u8);
            public static readonly ProfilerTag LightFineRaster         = new("Light Fine Raster"u8);
            public static readonly ProfilerTag LightBitfieldResolve    = new("Light Bitfield Resolve"u8);
            public static readonly ProfilerTag LightPrePass            = new("Light Pre-Pass"u8);
            public static readonly ProfilerTag LightEvalStats          = new("Light Eval Stats"u8);
            public static readonly ProfilerTag SunShadow               = new("Sun Shadow"u8);
            public static readonly ProfilerTag CascadedShadows         = new("Cascaded Shadows"u8);
            public static readonly ProfilerTag RingMeshes              = new("Ring Meshes"u8);
            public static readonly ProfilerTag RingMeshUpdate          = new("Ring Mesh Update"u8);
            public static readonly ProfilerTag Ocean                   = new("Ocean"u8);
            public static readonly ProfilerTag PlanetTransparencies    = new("Planet Transparencies"u8);
            public static readonly ProfilerTag VolumetricExhausts      = new("Volumetric Exhausts"u8);
            public static readonly ProfilerTag TransparenciesResolve   = new("Transparencies MSAA Resolve"u8);
            public static readonly ProfilerTag MsaaUpsample            = new("MSAA Upsample"u8);
            public static readonly ProfilerTag Glass                   = new("Glass"u8);
            public static readonly ProfilerTag Stars                   = new("Stars"u8);
            public static readonly ProfilerTag MilkyWay                = new("Milky Way"u8);
            public static readonly ProfilerTag CelestialDistance       = new("Celestial Distance Rendering"u8);
            public static readonly ProfilerTag GridPass                = new("Grid pass"u8);
            public static readonly ProfilerTag PlanetMeshData          = new("Planet Mesh Data"u8);
            public static readonly ProfilerTag GroundClutterGeneration = new("Ground Clutter Generation"u8);
            public static readonly ProfilerTag GroundClutterUpdate     = new("Ground Clutter Update"u8);
            public static readonly ProfilerTag Raytracing              = new("Raytracing"u8);
            public static readonly ProfilerTag ClutterDepthPrePass     = new("Clutter Depth Pre-Pass"u8);
            public static readonly ProfilerTag GroundClutterRender     = new("Ground Clutter Render"u8);
            public static readonly ProfilerTag Clouds                  = new("Clouds"u8);
            public static readonly ProfilerTag CloudShadowVolume       = new("Cloud Shadow Volume"u8);
            public static readonly ProfilerTag VolumetricTrails        = new("Volumetric Trails"u8);
            public static readonly ProfilerTag OceanWaves              = new("Ocean Wave Generation"u8);
            public static readonly ProfilerTag GenericMesh             = new("Generic mesh"u8);
            public static readonly ProfilerTag Spline                  = new("Spline"u8);
            public static readonly ProfilerTag VehicleInstancing       = new("Vehicle instancing"u8);
            public static readonly ProfilerTag PlanetRender            = new("Planet Render"u8);
            public static readonly ProfilerTag MeshRendererV2            = new("Mesh renderer v2"u8);
            public static readonly ProfilerTag MeshRendererV2Translucency= new("Mesh renderer v2 Translucency"u8);
            public static readonly ProfilerTag RasterizedRaytracing    = new("Rasterized Raytracing"u8);
            public static readonly ProfilerTag UpdateParticles         = new("Update Particles"u8);
            public static readonly ProfilerTag RenderParticles         = new("Render Particles"u8);
            public static readonly ProfilerTag RenderParticlesTranslucency = new("Render Particles Translucency"u8);
            public static readonly ProfilerTag UpdatePlanetMaps        = new("Update Planet Maps"u8);
            public static readonly ProfilerTag Sunbloom                = new("Sunbloom"u8);
            public static readonly ProfilerTag OverallBloom            = new("Overall Bloom"u8);
            public static readonly ProfilerTag OrbitLines              = new("Orbit lines"u8);
            public static readonly ProfilerTag UnderwaterPostProcess   = new("Underwater Post Process"u8);
            public static readonly ProfilerTag Gauges                  = new("Gauges"u8);
            public static readonly ProfilerTag Vehicles                = new("Vehicles"u8);
            public static readonly ProfilerTag CompositePass           = new("Composite Pass"u8);
            public static readonly ProfilerTag Cmaa2                   = new("CMAA2"u8);
            public static readonly ProfilerTag Cmaa2Blit               = new("CMAA2 Blit"u8);
            public static readonly ProfilerTag TonemapComposite        = new("Tonemap Composite"u8);
            /// <summary>
            /// Registered and displayed as just "UI" despite the field name.
            /// </summary>
            public static readonly ProfilerTag DrawImGui               = new("UI"u8);
            public static readonly ProfilerTag VesselPrePassOpaque     = new("Vessel Depth and Normal Pre-Pass Opaque"u8);
            public static readonly ProfilerTag VesselPrePassTranslucent = new("Vessel Depth and Normal Pre-Pass Translucent"u8);
            public static readonly ProfilerTag DepthCopy               = new("Depth Copy"u8);
            public static readonly ProfilerTag CacaoPrepareDepths      = new("CACAO Prepare Depths"u8);
            public static readonly ProfilerTag CacaoPrepareNormals     = new("CACAO Prepare Normals"u8);
            public static readonly ProfilerTag CacaoGenerate           = new("CACAO Generate"u8);
            public static readonly ProfilerTag CacaoEdgeSensitiveBlur  = new("CACAO Edge Sensitive Blur"u8);
            public static readonly ProfilerTag CacaoApply              = new("CACAO Apply"u8);
            public static readonly ProfilerTag ClusteredShadowAtlas       = new("Clustered.ShadowAtlas"u8);
            public static readonly ProfilerTag ClusteredLightCulling      = new("Clustered.LightCulling"u8);
            public static readonly ProfilerTag ClusteredDepthDownsample   = new("Clustered.DepthDownsample"u8);
            public static readonly ProfilerTag ClusteredCoarseRaster      = new("Clustered.CoarseRaster"u8);
            public static readonly ProfilerTag ClusteredFineRasterCompact = new("Clustered.FineRasterCompact"u8);
            public static readonly ProfilerTag ClusteredFineRaster        = new("Clustered.FineRaster"u8);
            public static readonly ProfilerTag ClusteredBitfieldResolve   = new("Clustered.BitfieldResolve"u8);
            public static readonly ProfilerTag ClusteredLightPrePass      = new("Clustered.LightPrePass"u8);

            /// <summary>
            /// Array elements register in element order when GpuTag initializes. ShadowCascade[i]
            /// carries the name "Shadow Cascade i", and indexing past 5 throws
            /// IndexOutOfRangeException.
            /// </summary>
            public static readonly ProfilerTag[] ShadowCascade = [
                new("Shadow Cascade 0"u8), new("Shadow Cascade 1"u8), new("Shadow Cascade 2"u8),
                new("Shadow Cascade 3"u8), new("Shadow Cascade 4"u8), new("Shadow Cascade 5"u8),
            ];

            public static readonly ProfilerTag ClutterPrepare    = new("Clutter Prepare"u8);
            /// <summary>
            /// Element 0 carries the "(Camera)" name and element 1 the "(SunShadow)" name.
            /// </summary>
            public static readonly ProfilerTag[] ClutterCull     = [new("Clutter Cull (Camera)"u8), new("Clutter Cull (SunShadow)"u8)];
            public static readonly ProfilerTag ClutterEcotype    = new("Clutter Ecotype"u8);
            public static readonly ProfilerTag GroundClutterDepth       = new("Ground Clutter (Depth)"u8);
            public static readonly ProfilerTag GroundClutterShadowDepth = new("Ground Clutter (Shadow Depth)"u8);

            public static readonly ProfilerTag PlanetFrustumCulling = new("Planet Frustum Culling"u8);
            public static readonly ProfilerTag DistantCelestial     = new("Distant Celestial"u8);

            public static readonly ProfilerTag OceanFrustumCulling   = new("Ocean Frustum Culling"u8);
            /// <summary>
            /// These display names carry no Ocean prefix, yet they must still be unique across all
            /// CPU and GPU tags. A later tag named "Perform FFT" would make GpuTag's initializer
            /// throw.
            /// </summary>
            public static readonly ProfilerTag OceanGenerateSpectrums= new("Generate Spectrums"u8);
            public static readonly ProfilerTag OceanEvolveSpectrums  = new("Evolve Spectrums"u8);
            public static readonly ProfilerTag OceanFft              = new("Perform FFT"u8);
            public static readonly ProfilerTag OceanPostProcessFft   = new("Post-process FFT"u8);
            public static readonly ProfilerTag OceanMipmaps          = new("Ocean Mipmaps"u8);
            public static readonly ProfilerTag OceanReadbackPrepare  = new("Prepare Readback Data"u8);
            public static readonly ProfilerTag OceanReadback         = new("Ocean Readback"u8);

            public static readonly ProfilerTag AtmospherePlanet      = new("Atmosphere Planet"u8);
            public static readonly ProfilerTag AtmospherePregeneratedLuts = new("Pre-generated LUTs"u8);
            public static readonly ProfilerTag AtmosphereLuts        = new("Atmosphere LUTs"u8);
            public static readonly ProfilerTag AtmosphereCompose     = new("Atmosphere Compose"u8);

            public static readonly ProfilerTag Godrays               = new("Godrays"u8);
            public static readonly ProfilerTag GodraysDepthDownscale = new("Godrays Depth Downscale"u8);
            public static readonly ProfilerTag GodraysRaymarching    = new("Godrays Raymarching"u8);

            public static readonly ProfilerTag Clouds2D              = new("2D Clouds"u8);

            public static readonly ProfilerTag VolumetricCloudsAndTrails = new("Volumetric Clouds and Trails"u8);
            public static readonly ProfilerTag CloudsRayPlacement    = new("Clouds Ray Placement"u8);
            public static readonly ProfilerTag CloudsRaymarching     = new("Clouds Raymarching"u8);
            public static readonly ProfilerTag CloudsUpscaling       = new("Clouds Upscaling"u8);

            public static readonly ProfilerTag TrailPreProcessing    = new("Trail Pre-processing"u8);
            public static readonly ProfilerTag TrailPrepareRefinement= new("Trail Prepare Candidate/Cell Refinement"u8);
            public static readonly ProfilerTag TrailCountIntersections = new("Trail Count Candidate/Cell Intersections"u8);
            public static readonly ProfilerTag TrailScanCounts       = new("Trail Scan Candidate/Cell Counts"u8);
            public static readonly ProfilerTag TrailFillIntersections= new("Trail Fill Candidate/Cell Intersections"u8);
            public static readonly ProfilerTag TrailRaymarching      = new("Trail Raymarching"u8);

            public static readonly ProfilerTag ExhaustVolumeBounds   = new("Exhaust Volume Bounds"u8);
            public static readonly ProfilerTag ExhaustTransientLutBake = new("Exhaust Transient LUT Bake"u8);
            public static readonly ProfilerTag ExhaustDepthDownscale = new("Exhaust Depth Downscale"u8);
            public static readonly ProfilerTag ExhaustRaymarching    = new("Exhaust Raymarching"u8);
            public static readonly ProfilerTag ExhaustOit            = new("Exhaust OIT"u8);
            public static readonly ProfilerTag ExhaustUpscaling      = new("Exhaust Upscaling/Denoising"u8);
            public static readonly ProfilerTag ExhaustScreenColorCopy= new("Exhaust Screen Color Copy"u8);
            public static readonly ProfilerTag ExhaustBlurMips       = new("Exhaust Blur Mip Generation"u8);
            public static readonly ProfilerTag ExhaustCompose        = new("Exhaust Compose"u8);

            public static readonly ProfilerTag Ring2DFarSide         = new("2d Ring Far Side"u8);
            public static readonly ProfilerTag Ring2DNearSide        = new("2d Ring Near Side"u8);
            public static readonly ProfilerTag VolumetricRing        = new("Volumetric Ring"u8);

            public static readonly ProfilerTag RingChunkCulling      = new("Ring Chunk Culling"u8);
            public static readonly ProfilerTag RingMeshCulling       = new("Ring Mesh Culling"u8);

            public static readonly ProfilerTag Cmaa2LdrComposite           = new("CMAA2 LDR Composite"u8);
            public static readonly ProfilerTag Cmaa2EdgeDetection          = new("CMAA2 Edge Detection"u8);
            public static readonly ProfilerTag Cmaa2DispatchArgs           = new("CMAA2 Dispatch Args"u8);
            public static readonly ProfilerTag Cmaa2ProcessCandidates      = new("CMAA2 Process Candidates"u8);
            public static readonly ProfilerTag Cmaa2DebugDrawEdges         = new("CMAA2 Debug Draw Edges"u8);
            public static readonly ProfilerTag Cmaa2DeferredColorApply     = new("CMAA2 Deferred Color Apply"u8);

            public static readonly ProfilerTag Gizmos                = new("Gizmos"u8);
            public static readonly ProfilerTag GizmoSpheres          = new("Gizmo Spheres"u8);
            public static readonly ProfilerTag GizmoLines            = new("Gizmo Lines"u8);
            public static readonly ProfilerTag GizmoPass             = new("Gizmo Pass"u8);
            public static readonly ProfilerTag PartSelected          = new("Part Selected"u8);
            public static readonly ProfilerTag PartSelectedClear     = new("Part Selected Clear"u8);

            public static readonly ProfilerTag ScreenspaceParticles  = new("Screenspace Volumetric Particles"u8);
            public static readonly ProfilerTag UiCoverageMask        = new("UI Coverage Mask"u8);
            public static readonly ProfilerTag ScreenshotComposite   = new("Screenshot Composite"u8);
            public static readonly ProfilerTag ScreenshotSwapchainGrab = new("Screenshot Swapchain Grab"u8);
            public static readonly ProfilerTag Thumbnail             = new("Thumbnail"u8);
        }

        /// <summary>
        /// False until Init has created the window; after that it mirrors the window's IsShown.
        /// </summary>
        public static bool IsWindowOpen => _window?.IsShown ?? false;

        /// <summary>
        /// Created once by Init and never replaced or reset in this class.
        /// </summary>
        private static ProfilerWindow _window;

        /// <summary>
        /// MemberNotNull tells nullable analysis that _window is set once this returns, which lets
        /// ToggleWindow use it without a check. Calling it again keeps the existing window.
        /// </summary>
        [MemberNotNull(nameof(_window))]
        public static void Init()
        {
            if (_window == null) _window = new ProfilerWindow(MainThread, Gpu);
        }

        /// <summary>
        /// Init runs first so a window exists on the first toggle. SetSourcesActive runs after
        /// Toggle so it reads the new visibility: opening activates the sources and then calls
        /// Resume, while closing deactivates them and skips Resume.
        /// </summary>
        public static void ToggleWindow()
        {
            Init();
            _window.Toggle();
            _window.SetSourcesActive(_window.IsShown);

            if (_window.IsShown) _window.Resume();
        }

        /// <summary>
        /// Before Init, the null-conditional skips the whole call, including its argument, so
        /// _window.IsShown is never read on null. The window's visibility is re-applied every
        /// frame, not only on toggle, and Gpu.Resolve runs whether or not a window exists.
        /// </summary>
        public static void OnFrame()
        {
            _window?.SetSourcesActive(_window.IsShown);
            Gpu.Resolve();
        }

        /// <summary>
        /// MenuItem receives IsWindowOpen as its selected state, so the entry shows a check mark
        /// while the window is open. It returns true when clicked, which toggles the window; the
        /// empty shortcut text shows no shortcut.
        /// </summary>
        public static void DrawMenuItems()
        {
            if (ImGui.MenuItem("Profiler"u8, ""u8, IsWindowOpen)) ToggleWindow();
        }

        /// <summary>
        /// Every ProfilerTag constructor calls this. The duplicate check runs before any state
        /// changes, so a rejected tag leaves AllTags and TagsByHash untouched.
        /// </summary>
        public static void Register(ProfilerTag profilerTag)
        {
            var alreadyExists = TagsByHash.ContainsKey(profilerTag.KeyHash);

            if (alreadyExists)
            {
                // Throws instead of keeping both tags, so one KeyHash maps to exactly one
                // registered tag and one Index.
                throw new ProfilerException($"Profiler Tag {profilerTag.Id} already exists.");
            }

            // Index is the count before the add, which is the slot the tag is about to take. The
            // first tag registered gets 0 and the next gets 1, and GetTag(tag.Index) returns the
            // tag itself. Which nested tag class initializes first decides the numbers, so indices
            // are not stable identifiers between runs.
            profilerTag.Index = AllTags.Count;

            AllTags.Add(profilerTag);
            TagsByHash.Add(profilerTag.KeyHash, profilerTag);
        }

        /// <summary>
        /// The index comes from Sample.IdIndex or a tag's Index. A value outside 0 to TagCount-1
        /// makes the List indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public static ImString GetId(int index) => AllTags[index].Id;

        public static ProfilerTag GetTag(int index) => AllTags[index];

        /// <summary>
        /// Rises with each registration and never falls, so 0 to TagCount-1 stays a valid range for
        /// GetTag and GetId.
        /// </summary>
        public static int TagCount => AllTags.Count;
    }
}
