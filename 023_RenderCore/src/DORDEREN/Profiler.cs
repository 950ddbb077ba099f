/*
 * Keeps one process-wide registry of profiler tags, the shared per-frame profilers, and per-tag
 * VRAM byte counters. Register gives each tag the next free index under a lock and publishes the
 * new count with a volatile write, so TagCount, GetTag and GetId can walk indices 0 to TagCount -
 * 1 without locking. VRAM accounting is split between per-tag device-local counters and one
 * host-visible total. AddVram charges one of them directly, VramUserData packs the same choice
 * into a single nint, and RemoveVram decodes that nint to subtract from the matching counter.
 * OnFrame calls Gpu.Resolve and then samples RAM and VRAM inside a timed main-thread section. The
 * nested Tag, RamTag and GpuTag classes hold the named tag instances, and Flags holds bit values.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;


/// <summary>
/// Every member is static, so all callers share one registry, one set of profilers and one set of
/// VRAM counters for the whole process.
/// </summary>
public static class Profiler
{
    /// <summary>
    /// Caps both the registry and the VRAM counter array. Indices 0 to 4095 are valid, Register
    /// throws on the 4097th tag, and RemoveVram ignores decoded indices outside this range.
    /// </summary>
    public const int MAX_TAGS = 4096;

    /// <summary>
    /// Guards the check-then-add in Register so two threads cannot both pass the duplicate and
    /// capacity checks and claim the same index; the lock-free readers never take it.
    /// </summary>
    private static readonly object RegistryLock = new();
    /// <summary>
    /// Keyed by KeyHash, not by tag instance, so a new tag whose KeyHash matches an earlier one is
    /// rejected even though it is a different object. The capacity of 1024 is only the starting
    /// size; the dictionary grows as more tags arrive, up to MAX_TAGS entries.
    /// </summary>
    private static readonly Dictionary<KeyHash, ProfilerTag> TagsByHash = new(capacity: 1024);
    /// <summary>
    /// Slot i holds the tag whose Index is i. Slots at or above the current count stay null until
    /// Register fills them, and no shown member ever clears a slot.
    /// </summary>
    private static readonly ProfilerTag[] AllTags = new ProfilerTag[MAX_TAGS];
    /// <summary>
    /// Written only inside RegistryLock and only through Volatile.Write; read without the lock
    /// through TagCount.
    /// </summary>
    private static int _tagCount;

    /// <summary>
    /// Static field initializers run in textual order, so RegistryLock, TagsByHash and AllTags
    /// already exist by the time these two tags are constructed.
    /// </summary>
    private static readonly ProfilerTag UnnamedTag = new("Unnamed"u8, 0);
    private static readonly ProfilerTag OverflowTag = new("Tag Overflow"u8, 0);

    /// <summary>
    /// These four profilers are public static fields, not readonly, so any code can swap an
    /// instance; OnFrame uses whatever instance each field holds at the moment it runs.
    /// </summary>
    public static CpuProfiler MainThread = new("Main Thread"u8);
    public static GpuProfiler Gpu = new("GPU"u8);
    public static MemoryProfiler Ram = new("RAM"u8);
    public static VramProfiler Vram = new("VRAM"u8);
    /// <summary>
    /// Bytes per tag index for device-local memory only; host-visible memory is pooled in
    /// _vramHostVisibleBytes instead. Every update goes through Interlocked.Add and every read
    /// through Volatile.Read, so concurrent callers neither lose updates nor need a lock.
    /// </summary>
    private static readonly long[] VramBytesByTag = new long[MAX_TAGS];
    /// <summary>
    /// One total for all host-visible VRAM, with no split by tag.
    /// </summary>
    private static long _vramHostVisibleBytes;
    /// <summary>
    /// Value 1073741824. It is the marker for host-visible memory in the nint returned by
    /// VramUserData and tested in RemoveVram.
    /// </summary>
    public const nint VRAM_HOST_FLAG = 1 << 30;

    /// <summary>
    /// The order is fixed: Gpu.Resolve runs first, outside any timed section, and then RAM and VRAM
    /// are sampled between MainThread.Begin and End. The cost of sampling therefore shows as its
    /// own MemorySampling entry on the main-thread timeline, while Resolve is not counted in it.
    /// </summary>
    public static void OnFrame()
    {
        Gpu.Resolve();

        // This Begin is matched by the End below; any call added between them is timed under
        // MemorySampling, and Ram is sampled before Vram.
        MainThread.Begin(Tag.MemorySampling);
        Ram.OnFrame();
        Vram.OnFrame();
        MainThread.End();
    }

    /// <summary>
    /// Claims the next free index for a tag. The duplicate check runs before the capacity check, so
    /// a repeated KeyHash is reported as a duplicate even when the registry is full. Neither
    /// exception changes any state, because nothing is written until both checks pass. Example:
    /// with three tags registered, the next call sets Index 3, fills AllTags[3], adds the hash, and
    /// raises the count to 4.
    /// </summary>
    public static void Register(ProfilerTag profilerTag)
    {
        lock (RegistryLock)
        {
            // KeyHash is the only test for duplicates; Id is used only in the exception message.
            if (TagsByHash.ContainsKey(profilerTag.KeyHash))
            {
                throw new ProfilerException($"Profiler Tag {profilerTag.Id} already exists.");
            }

            // Read once into a local so both checks, the assigned index and the array slot all use
            // the same value.
            int tagCount = _tagCount;
            if (tagCount >= MAX_TAGS)
            {
                throw new ProfilerException($"Profiler tag capacity ({MAX_TAGS}) exceeded.");
            }

            // Index is set before the tag is stored anywhere, so code that later reaches it
            // through AllTags already sees its final index.
            profilerTag.Index = tagCount;
            AllTags[tagCount] = profilerTag;
            TagsByHash.Add(profilerTag.KeyHash, profilerTag);
            // Published last, with a volatile write. A reader that sees the new count through
            // TagCount's Volatile.Read also sees AllTags[tagCount] and its Index, because those
            // were written before the count.
            Volatile.Write(ref _tagCount, tagCount + 1);
        }
    }

    /// <summary>
    /// VramTag is a registered ProfilerTag (|UserData| = Index + 1).
    /// </summary>
    public static nint VramUserData(ProfilerTag tag, bool deviceLocal)
    {
        // Indices stay below MAX_TAGS (4096), so Index + 1 never reaches VRAM_HOST_FLAG's bit and
        // the two parts cannot collide; RemoveVram decodes the result with the same flag.
        // Bitwise OR binds looser than +, so this reads (Index + 1) | flag. For example, Index 5
        // gives 6 when device-local and 6 | 1073741824 = 1073741830 when host-visible. The + 1
        // keeps every encoded value nonzero, and RemoveVram treats zero as "no tag".
        return tag.Index + 1 | (deviceLocal ? 0 : VRAM_HOST_FLAG);
    }

    /// <summary>
    /// Charges bytes to a single counter chosen by deviceLocal. When true, it goes to the slot at
    /// tag.Index; when false, it goes to the shared host-visible total and the tag is ignored.
    /// tag.Index is used directly as an array index, so it must lie in 0 to MAX_TAGS - 1. To take
    /// the charge back later, RemoveVram needs the nint that VramUserData returns for the same tag
    /// and deviceLocal value.
    /// </summary>
    public static void AddVram(ProfilerTag tag, long bytes, bool deviceLocal)
    {
        if (deviceLocal)
        {
            Interlocked.Add(ref VramBytesByTag[tag.Index], bytes);
        }
        else
        {
            // Host-visible charges are pooled, so ReadVramBytes never includes them; only
            // ReadHostVisibleVramBytes reports them.
            Interlocked.Add(ref _vramHostVisibleBytes, bytes);
        }
    }

    /// <summary>
    /// The inverse of AddVram. It is driven by the packed nint from VramUserData rather than by a
    /// tag and a flag, so the caller carries one value per allocation.
    /// </summary>
    public static void RemoveVram(nint userData, long bytes)
    {
        // Returns before touching any counter, so neither total changes for this call.
        if (userData == 0)
        {
            return;
        }

        // The flag outranks the index bits: any value with bit 30 set is subtracted from the
        // host-visible total, whatever index sits below it. This matches AddVram, which ignores
        // the tag for host-visible memory.
        if ((userData & VRAM_HOST_FLAG) != 0)
        {
            Interlocked.Add(ref _vramHostVisibleBytes, -bytes);
        }
        else
        {
            // Undoes the + 1 from VramUserData. For example, userData 6 gives idx 5, the same slot
            // AddVram charged for a device-local tag with Index 5.
            int idx = (int)userData - 1;
            // The uint cast folds both bounds into one comparison. A negative idx becomes a huge
            // unsigned value and fails just as idx 4096 or higher does, so those values leave
            // every counter unchanged. For example, userData 4097 gives idx 4096 and is skipped.
            if ((uint)idx < MAX_TAGS)
            {
                Interlocked.Add(ref VramBytesByTag[idx], -bytes);
            }
        }
    }

    /// <summary>
    /// Returns one tag's device-local total. tagIndex indexes the array directly, so it must lie in
    /// 0 to MAX_TAGS - 1. A slot with no registered tag reads zero unless AddVram or RemoveVram has
    /// changed it.
    /// </summary>
    public static long ReadVramBytes(int tagIndex) => Volatile.Read(in VramBytesByTag[tagIndex]);
    public static long ReadHostVisibleVramBytes() => Volatile.Read(in _vramHostVisibleBytes);
    /// <summary>
    /// index must be below TagCount: those slots always hold a registered tag, while higher slots
    /// hold null, so GetId would have no tag to read.
    /// </summary>
    public static ImString GetId(int index) => AllTags[index].Id;
    public static ProfilerTag GetTag(int index) => AllTags[index];
    /// <summary>
    /// This volatile read pairs with the Volatile.Write in Register, so looping from 0 to TagCount
    /// - 1 through GetTag sees only fully stored tags.
    /// </summary>
    public static int TagCount => Volatile.Read(ref _tagCount);

    /// <summary>
    /// CPU-side section tags. Each field is static readonly, so its instance never changes once the
    /// class is initialized, which happens no later than the first access to one of its fields. The
    /// u8 suffix passes each display name as UTF-8 bytes rather than as a .NET string.
    /// </summary>
    public static class Tag
    {
        public static readonly ProfilerTag CpuProfilerDrawWindow = new("CpuProfiler.DrawWindow"u8, 0);
        public static readonly ProfilerTag PrepareFrame = new("PrepareFrame"u8, 0);
        public static readonly ProfilerTag GaugeCanvasOnFrame = new("GaugeCanvas.OnFrame"u8, 0);
        public static readonly ProfilerTag UpdateGauges = new("UpdateGauges"u8, 0);
        /// <summary>
        /// Field names and display text do not always match: OnFrameViewPorts shows as
        /// Viewport.OnFrame and DrawUi as OnDrawUi. When matching profiler output to code, search
        /// by the string.
        /// </summary>
        public static readonly ProfilerTag OnFrameViewPorts = new("Viewport.OnFrame"u8, 0);
        public static readonly ProfilerTag DrawUi = new("OnDrawUi"u8, 0);
        public static readonly ProfilerTag ImguiRender = new("Imgui.Render"u8, 0);
        public static readonly ProfilerTag OnFrameHoveredOrbiters = new("OnFrameHoveredOrbiters"u8, 0);
        public static readonly ProfilerTag ClusteredLightSystemOnFrame = new("ClusteredLightSystem.OnFrame"u8, 0);
        public static readonly ProfilerTag OnFrameCelestials = new("OnFrameCelestials"u8, 0);
        public static readonly ProfilerTag OnPreRender = new("OnPreRender"u8, 0);
        public static readonly ProfilerTag Render = new("Render"u8, 0);
        public static readonly ProfilerTag PostRender = new("PostRender"u8, 0);
        public static readonly ProfilerTag ViewportAudio = new("ViewportAudio"u8, 0);
        /// <summary>
        /// The Wait and Apply tags come in sets of three, each covering orbit, vehicle and cloth
        /// solvers. Apart from the nearest-orbit wait below, they share the PrepareFrame prefix in
        /// their display text.
        /// </summary>
        public static readonly ProfilerTag WaitOrbitSolvers = new("PrepareFrame.WaitOrbitSolvers"u8, 0);
        public static readonly ProfilerTag WaitVehicleSolver = new("PrepareFrame.WaitVehicleSolver"u8, 0);
        public static readonly ProfilerTag WaitClothSolvers = new("PrepareFrame.WaitClothSolvers"u8, 0);
        public static readonly ProfilerTag ApplyOrbitSolvers = new("PrepareFrame.ApplyOrbitSolvers"u8, 0);
        public static readonly ProfilerTag ApplyVehicleSolvers = new("PrepareFrame.ApplyVehicleSolvers"u8, 0);
        public static readonly ProfilerTag ApplyClothSolvers = new("PrepareFrame.ApplyClothSolvers"u8, 0);
        public static readonly ProfilerTag WaitNearestOrbitAndPerformanceWorker = new("PrepareFrame.WaitNearestOrbitAndPerformanceWorker"u8, 0);
        public static readonly ProfilerTag ViewportUpdate = new("Viewport.Update"u8, 0);
        public static readonly ProfilerTag ViewportBurnNodes = new("Viewport.BurnNodes"u8, 0);
        public static readonly ProfilerTag CrewPortraits = new("CrewPortraits.Update"u8, 0);
        public static readonly ProfilerTag UpdateShaderData = new("UpdateShaderData"u8, 0);
        /// <summary>
        /// UpdateRenderResources displays as UpdateRenderingResources and RecordCommands as
        /// RecordCommandBuffer, so neither field name appears in the output.
        /// </summary>
        public static readonly ProfilerTag UpdateRenderResources = new("UpdateRenderingResources"u8, 0);
        public static readonly ProfilerTag RecordCommands = new("RecordCommandBuffer"u8, 0);
        public static readonly ProfilerTag VolumetricExhaust = new("VolumetricExhaust"u8, 0);
        public static readonly ProfilerTag VolumetricTrails = new("VolumetricTrails"u8, 0);
        public static readonly ProfilerTag SpawnParticles = new("SpawnParticles"u8, 0);
        public static readonly ProfilerTag AcquireNextFrame = new("AcquireNextFrame"u8, 0);
        public static readonly ProfilerTag GizmoOnPreRender = new("GizmoOnPreRender"u8, 0);
        public static readonly ProfilerTag EditorOnPreRender = new("EditorOnPreRender"u8, 0);
        /// <summary>
        /// The ExhaustHierarchy names trace one hierarchy build step by step.
        /// ExhaustHierarchySubmit keeps its field name but displays as
        /// VolumetricExhaust.EndPlumeGroup.
        /// </summary>
        public static readonly ProfilerTag ExhaustUpdatePlumes = new("VolumetricExhaust.UpdatePlumes"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyBuild = new("ExhaustHierarchy.Build"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyInitialize = new("ExhaustHierarchy.InitializeEngines"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyEdges = new("ExhaustHierarchy.CollectEdges"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchySort = new("ExhaustHierarchy.SortEdges"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyLink = new("ExhaustHierarchy.LinkGroups"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyBlends = new("ExhaustHierarchy.EngineMergeBlends"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyGroups = new("ExhaustHierarchy.GroupPlumes"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyGroupCombine = new("ExhaustHierarchy.Group.Combine"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyGroupLobes = new("ExhaustHierarchy.Group.Lobes"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchyGroupTemplates = new("ExhaustHierarchy.Group.Templates"u8, 0);
        public static readonly ProfilerTag ExhaustHierarchySubmit = new("VolumetricExhaust.EndPlumeGroup"u8, 0);
        /// <summary>
        /// The VolumetricTrails names split the trail update into maintenance, grouping, LOD and
        /// debug stages, each with its own dotted suffix.
        /// </summary>
        public static readonly ProfilerTag TrailExplosionVolumes = new("VolumetricTrails.ExplosionVolumes"u8, 0);
        public static readonly ProfilerTag TrailMaintenanceAge = new("VolumetricTrails.Maintenance.Age"u8, 0);
        public static readonly ProfilerTag TrailMaintenanceMove = new("VolumetricTrails.Maintenance.MoveVertices"u8, 0);
        public static readonly ProfilerTag TrailMaintenanceMergeAndWind = new("VolumetricTrails.Maintenance.MergeAndWind"u8, 0);
        public static readonly ProfilerTag TrailEmitters = new("VolumetricTrails.Emitters"u8, 0);
        public static readonly ProfilerTag TrailGrouping = new("VolumetricTrails.Grouping"u8, 0);
        public static readonly ProfilerTag TrailGroupCursors = new("VolumetricTrails.GroupCursors"u8, 0);
        public static readonly ProfilerTag TrailGroupAssignments = new("VolumetricTrails.GroupAssignments"u8, 0);
        public static readonly ProfilerTag TrailLodCapture = new("VolumetricTrails.Lod.Capture"u8, 0);
        public static readonly ProfilerTag TrailLodHierarchy = new("VolumetricTrails.Lod.BuildHierarchy"u8, 0);
        public static readonly ProfilerTag TrailDebugLines = new("VolumetricTrails.DebugLines"u8, 0);
        public static readonly ProfilerTag UpdateGlobalShaderBindings = new("UpdateGlobalShaderBindings"u8, 0);
        public static readonly ProfilerTag UpdateShadowAndParticleUniforms = new("UpdateShadowAndParticleUniforms"u8, 0);
        public static readonly ProfilerTag UpdateDescriptorSets = new("UpdateDescriptorSets"u8, 0);
        public static readonly ProfilerTag UpdateVehicleRenderData = new("UpdateVehicleRenderData"u8, 0);
        /// <summary>
        /// Every tag here shares the UpdateRenderData prefix in its display text; the PartModels
        /// entries add a further level for Static, Dynamic and Glass.
        /// </summary>
        public static readonly ProfilerTag UpdateRenderDataParts = new("UpdateRenderData.Parts"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataUniverse = new("UpdateRenderData.Universe"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataPartModels = new("UpdateRenderData.PartModels"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataStaticObjects = new("UpdateRenderData.StaticObjects"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataRaytracing = new("UpdateRenderData.Raytracing"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataGizmos = new("UpdateRenderData.Gizmos"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataCelestialDistance = new("UpdateRenderData.CelestialDistance"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataPartModelsStatic = new("UpdateRenderData.PartModels.Static"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataPartModelsDynamic = new("UpdateRenderData.PartModels.Dynamic"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataPartModelsGlass = new("UpdateRenderData.PartModels.Glass"u8, 0);
        public static readonly ProfilerTag UpdateRenderDataExplosionLights = new("UpdateRenderData.ExplosionLights"u8, 0);
        /// <summary>
        /// These display only the short name, such as ShadowBounds, InstanceUpload or ModelBuild,
        /// without the PartModels or Parts prefix that the field carries.
        /// </summary>
        public static readonly ProfilerTag PartModelsShadowBounds = new("ShadowBounds"u8, 0);
        public static readonly ProfilerTag PartModelsShadowRuns = new("ShadowRuns"u8, 0);
        public static readonly ProfilerTag PartModelsUpload = new("InstanceUpload"u8, 0);
        public static readonly ProfilerTag PartsModelBuild = new("ModelBuild"u8, 0);
        public static readonly ProfilerTag PartsModel = new("Model"u8, 0);
        public static readonly ProfilerTag PartsModelDynamic = new("ModelDynamic"u8, 0);
        public static readonly ProfilerTag PartsModelGlass = new("ModelGlass"u8, 0);
        public static readonly ProfilerTag PartsLights = new("Lights"u8, 0);
        public static readonly ProfilerTag PartsFuelLinks = new("FuelLinks"u8, 0);
        public static readonly ProfilerTag PartsModelBuildDynamicState = new("ModelBuild.DynamicState"u8, 0);
        public static readonly ProfilerTag PartsModelBuildMembership = new("ModelBuild.Membership"u8, 0);
        public static readonly ProfilerTag PartsModelBuildTransforms = new("ModelBuild.Transforms"u8, 0);
        public static readonly ProfilerTag PartsModelBuildStates = new("ModelBuild.States"u8, 0);
        public static readonly ProfilerTag PartsModelBuildSimDriven = new("ModelBuild.SimDriven"u8, 0);
        public static readonly ProfilerTag PartsModelBuildDents = new("ModelBuild.Dents"u8, 0);
        public static readonly ProfilerTag RecordPlanetRendering = new("RecordPlanetRendering"u8, 0);
        public static readonly ProfilerTag RecordPlanetMeshData = new("RecordPlanetRendering.PlanetMeshData"u8, 0);
        public static readonly ProfilerTag RecordGroundClutterGeneration = new("RecordPlanetRendering.GroundClutterGeneration"u8, 0);
        public static readonly ProfilerTag RecordGroundClutterUpdate = new("RecordPlanetRendering.GroundClutterUpdate"u8, 0);
        public static readonly ProfilerTag RecordPlanetSunShadow = new("RecordPlanetRendering.SunShadow"u8, 0);
        public static readonly ProfilerTag RecordCascadedShadows = new("RecordCascadedShadows"u8, 0);
        public static readonly ProfilerTag RecordSuperMeshMainPass = new("RecordSuperMeshMainPass"u8, 0);
        public static readonly ProfilerTag RecordSuperMeshTranslucencyPass = new("RecordSuperMeshTranslucencyPass"u8, 0);
        public static readonly ProfilerTag ChuteClothSnapshotAndKick = new("ChuteClothSystem.SnapshotAndKick"u8, 0);
        public static readonly ProfilerTag ChuteClothAcquire = new("ChuteClothSystem.ConsumeAcquireRequests"u8, 0);
        public static readonly ProfilerTag ChuteClothSnapshotLoop = new("ChuteClothSystem.SnapshotLoop"u8, 0);
        public static readonly ProfilerTag ChuteClothExecuteJobs = new("ChuteClothSystem.ExecuteJobs"u8, 0);
        public static readonly ProfilerTag ChuteClothApplyResults = new("ChuteClothSystem.ApplyResults"u8, 0);
        /// <summary>
        /// ChuteRenderCanopy displays as Vehicle.UpdateParachuteRenderData and ChuteRenderLines as
        /// Parachute.UpdateLineRenderData, so these two do not share the ChuteClothSystem prefix
        /// used just above.
        /// </summary>
        public static readonly ProfilerTag ChuteRenderCanopy = new("Vehicle.UpdateParachuteRenderData"u8, 0);
        public static readonly ProfilerTag ChuteRenderLines = new("Parachute.UpdateLineRenderData"u8, 0);
        public static readonly ProfilerTag GroundClutterAccumulateViewports = new("GroundClutter.AccumulateViewports"u8, 0);
        public static readonly ProfilerTag GenerateEcotypeClutter = new("GroundClutter.GenerateEcotypeClutter"u8, 0);
        public static readonly ProfilerTag GroundClutterUpdateEcotypes = new("GroundClutter.UpdateEcotypes"u8, 0);
        public static readonly ProfilerTag GroundClutterCollisions = new("GroundClutter.Collisions"u8, 0);
        public static readonly ProfilerTag GroundClutterFrameViewport = new("GroundClutter.FrameViewport"u8, 0);
        public static readonly ProfilerTag CelestialUpdate = new("CelestialUpdate"u8, 0);
        public static readonly ProfilerTag VehicleUpdate = new("VehicleUpdate"u8, 0);
        public static readonly ProfilerTag VehicleUpdateMergeBubbles = new("VehicleUpdate.MergeBubbles"u8, 0);
        public static readonly ProfilerTag VehicleUpdateIslandBatch = new("VehicleUpdate.IslandBatch"u8, 0);
        public static readonly ProfilerTag ChuteCloth = new("ChuteCloth"u8, 0);
        public static readonly ProfilerTag NearestOrbitPoint = new("NearestOrbitPoint"u8, 0);
        public static readonly ProfilerTag SequencePerformance = new("SequencePerformance"u8, 0);
        /// <summary>
        /// Passed to MainThread.Begin by OnFrame to time RAM and VRAM sampling.
        /// </summary>
        public static readonly ProfilerTag MemorySampling = new("Profiler.MemorySampling"u8, 0);
    }

    /// <summary>
    /// The three process-memory categories, named Heap Used, Heap Reserve and Process Other. They
    /// are kept apart from the CPU section tags in Tag but share the same ProfilerTag type.
    /// </summary>
    public static class RamTag
    {
        public static readonly ProfilerTag HeapUsed = new("Heap Used"u8, 0);
        public static readonly ProfilerTag HeapReserve = new("Heap Reserve"u8, 0);
        public static readonly ProfilerTag ProcessOther = new("Process Other"u8, 0);
    }

    /// <summary>
    /// GPU pass tags. Several passes have both a broad tag and finer ones, such as Light Passes
    /// with the Light entries, Ocean with the Ocean entries, and Ambient Occlusion with the CACAO
    /// entries.
    /// </summary>
    public static class GpuTag
    {
        public static readonly ProfilerTag SecondaryViewport = new("Secondary Viewport"u8, 0);
        public static readonly ProfilerTag DepthNormalPrePass = new("Depth/Normal Pre-pass"u8, 0);
        public static readonly ProfilerTag AmbientOcclusion = new("Ambient Occlusion (CACAO)"u8, 0);

        public static readonly ProfilerTag LightPasses = new("Light Passes"u8, 0);
        public static readonly ProfilerTag LightShadowAtlas = new("Light Shadow Atlas"u8, 0);
        public static readonly ProfilerTag LightShadowPartModel = new("Light Shadow: PartModel"u8, 0);
        public static readonly ProfilerTag LightShadowSpline = new("Light Shadow: Spline"u8, 0);
        public static readonly ProfilerTag LightShadowSuperMesh = new("Light Shadow: SuperMesh"u8, 0);
        public static readonly ProfilerTag LightCulling = new("Light Culling"u8, 0);
        public static readonly ProfilerTag LightDepthDownsample = new("Light Depth Downsample"u8, 0);
        public static readonly ProfilerTag LightCoarseRaster = new("Light Coarse Raster"u8, 0);
        public static readonly ProfilerTag LightFineCompact = new("Light Fine Compact"u8, 0);
        public static readonly ProfilerTag LightFineRaster = new("Light Fine Raster"u8, 0);
        public static readonly ProfilerTag LightBitfieldResolve = new("Light Bitfield Resolve"u8, 0);
        public static readonly ProfilerTag LightPrePass = new("Light Pre-Pass"u8, 0);
        public static readonly ProfilerTag LightEvalStats = new("Light Eval Stats"u8, 0);

        public static readonly ProfilerTag SunShadow = new("Sun Shadow"u8, 0);
        public static readonly ProfilerTag CascadedShadows = new("Cascaded Shadows"u8, 0);

        public static readonly ProfilerTag RingMeshes = new("Ring Meshes"u8, 0);
        public static readonly ProfilerTag RingMeshUpdate = new("Ring Mesh Update"u8, 0);
        public static readonly ProfilerTag Ocean = new("Ocean"u8, 0);
        public static readonly ProfilerTag PlanetTransparencies = new("Planet Transparencies"u8, 0);
        public static readonly ProfilerTag VolumetricExhausts = new("Volumetric Exhausts"u8, 0);
        public static readonly ProfilerTag TransparenciesResolve = new("Transparencies MSAA Resolve"u8, 0);
        public static readonly ProfilerTag MsaaUpsample = new("MSAA Upsample"u8, 0);
        public static readonly ProfilerTag Glass = new("Glass"u8, 0);
        public static readonly ProfilerTag Stars = new("Stars"u8, 0);
        public static readonly ProfilerTag MilkyWay = new("Milky Way"u8, 0);
        public static readonly ProfilerTag CelestialDistance = new("Celestial Distance Rendering"u8, 0);
        public static readonly ProfilerTag GridPass = new("Grid pass"u8, 0);
        public static readonly ProfilerTag RadiationBeltPass = new("Radiation belt pass"u8, 0);
        public static readonly ProfilerTag PlanetMeshData = new("Planet Mesh Data"u8, 0);
        public static readonly ProfilerTag GroundClutterGeneration = new("Ground Clutter Generation"u8, 0);
        public static readonly ProfilerTag GroundClutterUpdate = new("Ground Clutter Update"u8, 0);
        public static readonly ProfilerTag Raytracing = new("Raytracing"u8, 0);

        public static readonly ProfilerTag ClutterDepthPrePass = new("Clutter Depth Pre-Pass"u8, 0);

        public static readonly ProfilerTag GroundClutterRender = new("Ground Clutter Render"u8, 0);

        public static readonly ProfilerTag Clouds = new("Clouds"u8, 0);
        public static readonly ProfilerTag CloudShadowVolume = new("Cloud Shadow Volume"u8, 0);
        public static readonly ProfilerTag VolumetricTrails = new("Volumetric Trails"u8, 0);
        public static readonly ProfilerTag OceanWaves = new("Ocean Wave Generation"u8, 0);
        public static readonly ProfilerTag GenericMesh = new("Generic mesh"u8, 0);
        public static readonly ProfilerTag Spline = new("Spline"u8, 0);
        public static readonly ProfilerTag VehicleInstancing = new("Vehicle instancing"u8, 0);
        public static readonly ProfilerTag PBRSpheres = new("PBR debug spheres"u8, 0);

        public static readonly ProfilerTag PlanetRender = new("Planet Render"u8, 0);

        public static readonly ProfilerTag MeshRendererV2 = new("Mesh renderer v2"u8, 0);
        public static readonly ProfilerTag MeshRendererV2Translucency = new("Mesh renderer v2 Translucency"u8, 0);
        public static readonly ProfilerTag RasterizedRaytracing = new("Rasterized Raytracing"u8, 0);
        public static readonly ProfilerTag UpdateParticles = new("Update Particles"u8, 0);
        public static readonly ProfilerTag RenderParticles = new("Render Particles"u8, 0);
        public static readonly ProfilerTag RenderParticlesTranslucency = new("Render Particles Translucency"u8, 0);

        public static readonly ProfilerTag UpdatePlanetMaps = new("Update Planet Maps"u8, 0);
        public static readonly ProfilerTag Sunbloom = new("Sunbloom"u8, 0);
        public static readonly ProfilerTag OverallBloom = new("Overall Bloom"u8, 0);
        public static readonly ProfilerTag OrbitLines = new("Orbit lines"u8, 0);
        public static readonly ProfilerTag UnderwaterPostProcess = new("Underwater Post Process"u8, 0);
        public static readonly ProfilerTag Gauges = new("Gauges"u8, 0);
        public static readonly ProfilerTag Vehicles = new("Vehicles"u8, 0);
        public static readonly ProfilerTag CompositePass = new("Composite Pass"u8, 0);
        public static readonly ProfilerTag Cmaa2 = new("CMAA2"u8, 0);
        public static readonly ProfilerTag Cmaa2Blit = new("CMAA2 Blit"u8, 0);

        public static readonly ProfilerTag TonemapComposite = new("Tonemap Composite"u8, 0);

        /// <summary>
        /// DrawImGui displays simply as UI, so its output carries neither the field name nor ImGui.
        /// </summary>
        public static readonly ProfilerTag DrawImGui = new("UI"u8, 0);
        public static readonly ProfilerTag HdrPresent = new("HDR Present"u8, 0);

        public static readonly ProfilerTag SkinnedTwoSidedMeshes = new("Skinned Two-Sided (Chute + Character)"u8, 0);

        public static readonly ProfilerTag VesselPrePassOpaque = new("Vessel Depth and Normal Pre-Pass Opaque"u8, 0);
        public static readonly ProfilerTag VesselPrePassTranslucent = new("Vessel Depth and Normal Pre-Pass Translucent"u8, 0);

        public static readonly ProfilerTag DepthCopy = new("Depth Copy"u8, 0);

        public static readonly ProfilerTag CacaoPrepareDepths = new("CACAO Prepare Depths"u8, 0);
        public static readonly ProfilerTag CacaoPrepareNormals = new("CACAO Prepare Normals"u8, 0);
        public static readonly ProfilerTag CacaoGenerate = new("CACAO Generate"u8, 0);
        public static readonly ProfilerTag CacaoEdgeSensitiveBlur = new("CACAO Edge Sensitive Blur"u8, 0);
        public static readonly ProfilerTag CacaoApply = new("CACAO Apply"u8, 0);

        public static readonly ProfilerTag ClusteredShadowAtlas = new("Clustered.ShadowAtlas"u8, 0);
        public static readonly ProfilerTag ClusteredLightCulling = new("Clustered.LightCulling"u8, 0);
        public static readonly ProfilerTag ClusteredDepthDownsample = new("Clustered.DepthDownsample"u8, 0);
        public static readonly ProfilerTag ClusteredCoarseRaster = new("Clustered.CoarseRaster"u8, 0);
        public static readonly ProfilerTag ClusteredFineRasterCompact = new("Clustered.FineRasterCompact"u8, 0);
        public static readonly ProfilerTag ClusteredFineRaster = new("Clustered.FineRaster"u8, 0);
        public static readonly ProfilerTag ClusteredBitfieldResolve = new("Clustered.BitfieldResolve"u8, 0);
        public static readonly ProfilerTag ClusteredLightPrePass = new("Clustered.LightPrePass"u8, 0);

        /// <summary>
        /// Index i holds the tag named Shadow Cascade i, for i from 0 to 5. Six entries means a
        /// cascade index must stay below 6 when indexing this array.
        /// </summary>
        public static readonly ProfilerTag[] ShadowCascade =
        [
            new("Shadow Cascade 0"u8, 0),
            new("Shadow Cascade 1"u8, 0),
            new("Shadow Cascade 2"u8, 0),
            new("Shadow Cascade 3"u8, 0),
            new("Shadow Cascade 4"u8, 0),
            new("Shadow Cascade 5"u8, 0)
        ];

        public static readonly ProfilerTag ClutterPrepare = new("Clutter Prepare"u8, 0);
        /// <summary>
        /// Index 0 is the camera cull and index 1 the sun-shadow cull, as their names state.
        /// </summary>
        public static readonly ProfilerTag[] ClutterCull = [new("Clutter Cull (Camera)"u8, 0), new("Clutter Cull (SunShadow)"u8, 0)];
        public static readonly ProfilerTag ClutterEcotype = new("Clutter Ecotype"u8, 0);
        public static readonly ProfilerTag GroundClutterDepth = new("Ground Clutter (Depth)"u8, 0);
        public static readonly ProfilerTag GroundClutterShadowDepth = new("Ground Clutter (Shadow Depth)"u8, 0);
        public static readonly ProfilerTag PlanetFrustumCulling = new("Planet Frustum Culling"u8, 0);
        public static readonly ProfilerTag PlanetTessellation = new("Planet Tessellation"u8, 0);
        public static readonly ProfilerTag PlanetPrePass = new("Planet Pre-Pass"u8, 0);
        public static readonly ProfilerTag DistantCelestial = new("Distant Celestial"u8, 0);

        // Ocean named
        public static readonly ProfilerTag OceanFrustumCulling = new("Ocean Frustum Culling"u8, 0);
        /// <summary>
        /// These ocean entries drop the Ocean word from their display text, for example Generate
        /// Spectrums and Perform FFT, even though their field names keep it.
        /// </summary>
        public static readonly ProfilerTag OceanGenerateSpectrums = new("Generate Spectrums"u8, 0);
        public static readonly ProfilerTag OceanEvolveSpectrums = new("Evolve Spectrums"u8, 0);
        public static readonly ProfilerTag OceanFft = new("Perform FFT"u8, 0);
        public static readonly ProfilerTag OceanPostProcessFft = new("Post-process FFT"u8, 0);
        public static readonly ProfilerTag OceanMipmaps = new("Ocean Mipmaps"u8, 0);
        public static readonly ProfilerTag OceanReadbackPrepare = new("Prepare Readback Data"u8, 0);
        public static readonly ProfilerTag OceanReadback = new("Ocean Readback"u8, 0);

        // Atmosphere named
        public static readonly ProfilerTag AtmospherePlanet = new("Atmosphere Planet"u8, 0);
        /// <summary>
        /// Like the ocean group, this display text (Pre-generated LUTs) carries no Atmosphere
        /// prefix, unlike its neighbours.
        /// </summary>
        public static readonly ProfilerTag AtmospherePregeneratedLuts = new("Pre-generated LUTs"u8, 0);
        public static readonly ProfilerTag AtmosphereLuts = new("Atmosphere LUTs"u8, 0);
        public static readonly ProfilerTag AtmosphereCompose = new("Atmosphere Compose"u8, 0);
        public static readonly ProfilerTag Aurora = new("Aurora"u8, 0);
        public static readonly ProfilerTag AuroraMap = new("Aurora Map"u8, 0);
        public static readonly ProfilerTag AuroraRaymarching = new("Aurora Raymarching"u8, 0);
        public static readonly ProfilerTag AuroraResolve = new("Aurora Resolve"u8, 0);
        public static readonly ProfilerTag Godrays = new("Godrays"u8, 0);
        public static readonly ProfilerTag GodraysDepthDownscale = new("Godrays Depth Downscale"u8, 0);
        public static readonly ProfilerTag GodraysRaymarching = new("Godrays Raymarching"u8, 0);
        public static readonly ProfilerTag Clouds2D = new("2D Clouds"u8, 0);

        // Clouds named (Volumetric)
        public static readonly ProfilerTag VolumetricCloudsAndTrails = new("Volumetric Clouds and Trails"u8, 0);
        public static readonly ProfilerTag CloudsRayPlacement = new("Clouds Ray Placement"u8, 0);
        public static readonly ProfilerTag CloudsRaymarching = new("Clouds Raymarching"u8, 0);
        public static readonly ProfilerTag CloudsUpscaling = new("Clouds Upscaling"u8, 0);

        // Trails named (Volumetric)
        public static readonly ProfilerTag TrailPreProcessing = new("Trail Pre-processing"u8, 0);
        /// <summary>
        /// The refinement steps read as one sequence by name: prepare, count intersections, scan
        /// counts, then fill intersections.
        /// </summary>
        public static readonly ProfilerTag TrailPrepareRefinement = new("Trail Prepare Candidate/Cell Refinement"u8, 0);
        public static readonly ProfilerTag TrailCountIntersections = new("Trail Count Candidate/Cell Intersections"u8, 0);
        public static readonly ProfilerTag TrailScanCounts = new("Trail Scan Candidate/Cell Counts"u8, 0);
        public static readonly ProfilerTag TrailFillIntersections = new("Trail Fill Candidate/Cell Intersections"u8, 0);
        public static readonly ProfilerTag TrailVolumeCacheSelection = new("Trail Volume Cache Selection"u8, 0);
        public static readonly ProfilerTag TrailVolumeCacheBuild = new("Trail Volume Cache Build"u8, 0);
        public static readonly ProfilerTag TrailShadowCascades = new("Trail Shadow Cascades"u8, 0);
        public static readonly ProfilerTag TrailRaymarching = new("Trail Raymarching"u8, 0);

        // Exhaust named (Volumetric)
        public static readonly ProfilerTag ExhaustVolumeBounds = new("Exhaust Volume Bounds"u8, 0);
        public static readonly ProfilerTag ExhaustTransientLutBake = new("Exhaust Transient LUT Bake"u8, 0);
        public static readonly ProfilerTag ExhaustDepthDownscale = new("Exhaust Depth Downscale"u8, 0);
        public static readonly ProfilerTag ExhaustRaymarching = new("Exhaust Raymarching"u8, 0);
        public static readonly ProfilerTag ExhaustOit = new("Exhaust OIT"u8, 0);
        public static readonly ProfilerTag ExhaustUpscaling = new("Exhaust Upscaling/Denoising"u8, 0);
        public static readonly ProfilerTag ExhaustScreenColorCopy = new("Exhaust Screen Color Copy"u8, 0);
        public static readonly ProfilerTag ExhaustBlurMips = new("Exhaust Blur Mip Generation"u8, 0);
        public static readonly ProfilerTag ExhaustCompose = new("Exhaust Compose"u8, 0);

        // Rings named (Rings Overlay)
        public static readonly ProfilerTag Ring2DFarSide = new("2d Ring Far Side"u8, 0);
        public static readonly ProfilerTag Ring2DNearSide = new("2d Ring Near Side"u8, 0);
        public static readonly ProfilerTag VolumetricRing = new("Volumetric Ring"u8, 0);
        public static readonly ProfilerTag RingChunkCulling = new("Ring Chunk Culling"u8, 0);
        public static readonly ProfilerTag RingMeshCulling = new("Ring Mesh Culling"u8, 0);

        // CMAA2 (Composite Pass)
        public static readonly ProfilerTag Cmaa2LdrComposite = new("CMAA2 LDR Composite"u8, 0);
        public static readonly ProfilerTag Cmaa2EdgeDetection = new("CMAA2 Edge Detection"u8, 0);
        public static readonly ProfilerTag Cmaa2DispatchArgs = new("CMAA2 Dispatch Args"u8, 0);
        public static readonly ProfilerTag Cmaa2ProcessCandidates = new("CMAA2 Process Candidates"u8, 0);
        public static readonly ProfilerTag Cmaa2DebugDrawEdges = new("CMAA2 Debug Draw Edges"u8, 0);
        public static readonly ProfilerTag Cmaa2DeferredColorApply = new("CMAA2 Deferred Color Apply"u8, 0);

        // Balance Shot / Gizmos
        public static readonly ProfilerTag Gizmos = new("Gizmos"u8, 0);
        public static readonly ProfilerTag GizmoSpheres = new("Gizmo Spheres"u8, 0);
        public static readonly ProfilerTag GizmoLines = new("Gizmo Lines"u8, 0);
        public static readonly ProfilerTag GizmoPass = new("Gizmo Pass"u8, 0);

        // Part outline highlight (SelectedPartPass)
        public static readonly ProfilerTag PartSelected = new("Part Selected"u8, 0);
        public static readonly ProfilerTag PartSelectedClear = new("Part Selected Clear"u8, 0);

        // Planet
        public static readonly ProfilerTag ScreenspaceParticles = new("Screenspace Volumetric Particles"u8, 0);

        // Composite Pass
        public static readonly ProfilerTag UiCoverageMask = new("UI Coverage Mask"u8, 0);
        public static readonly ProfilerTag ScreenshotComposite = new("Screenshot Composite"u8, 0);
        public static readonly ProfilerTag ScreenshotSwapchainGrab = new("Screenshot Swapchain Grab"u8, 0);
        public static readonly ProfilerTag Thumbnail = new("Thumbnail"u8, 0);
    }

    /// <summary>
    /// Plain uint bit values rather than an enum. Because 1 and 2 are distinct bits, HIGHLIGHTED |
    /// EXPANDED = 3 carries both, and each can be tested with &amp; on its own; NONE has no bits
    /// set.
    /// </summary>
    public static class Flags
    {
        public const uint NONE = 0;
        public const uint HIGHLIGHTED = 1;
        public const uint EXPANDED = 2;
    }
}
