/*
 * Declares the translatable text for HUD alerts, settings window labels and flight computer
 * tooltips as static readonly LString fields, each built once through Create when the class is
 * first initialized. Every field pairs a stable id with default English display text. For named
 * fields the id comes from nameof, so it always equals the field's identifier. FixedAlert reads
 * the scene alert fields to build its fixed alert table. The shadow filter tooltip array is the
 * one place where ids are written as string literals instead.
 */
using Ellatix.Localization;

namespace DORDEREN;

/// <summary>Translatable display strings used throughout the interface.</summary>
public static class LStrings
{
    /// <summary>
    /// Forwards the id and default text to the library's LStrings.Create; the call is fully
    /// qualified because this class is also named LStrings, and an unqualified LStrings.Create here
    /// would resolve to this wrapper itself.
    /// </summary>
    private static LString Create(in string id, in string displayName) => Ellatix.Localization.LStrings.Create(id, displayName);

#pragma warning disable IDE1006 // Naming of lstrings for sorting purposes

    #region Scene alerts
    /// <summary>
    /// Static readonly fields initialize in textual order when the class is first touched, so each
    /// Create call in this file runs once at that point. Passing nameof of the field as the id
    /// means renaming a field changes its id as well as its name, while editing only the quoted
    /// text leaves the id untouched. FixedAlert shows this string in the Warning tone, and only
    /// while no editor is open.
    /// </summary>
    public static readonly LString AlertSimulationPaused = Create(nameof(AlertSimulationPaused), "Simulation Paused");
    /// <summary>
    /// FixedAlert draws this in the Warning tone whenever Universe.IsAutoWarpActive is true.
    /// </summary>
    public static readonly LString AlertAutoWarpActive = Create(nameof(AlertAutoWarpActive), "Auto Warp Active");
    /// <summary>
    /// The only entry FixedAlert draws in the Muted tone, so it uses the label color instead of the
    /// primary text or pending color.
    /// </summary>
    public static readonly LString AlertControlNotActive = Create(nameof(AlertControlNotActive), "Control not active for followed vehicle");
    /// <summary>
    /// The only entry FixedAlert draws in the Neutral tone, which ToneColorU32 maps to the primary
    /// text color through its default branch.
    /// </summary>
    public static readonly LString AlertNoEnginesActive = Create(nameof(AlertNoEnginesActive), "No active engines");
    /// <summary>
    /// Shown in the Warning tone when Vehicle.IsOutOfNeededPropellant holds, so it can appear
    /// together with the no-engines alert, each on its own row.
    /// </summary>
    public static readonly LString AlertNoPropellantActive = Create(nameof(AlertNoPropellantActive), "No propellant for active engines");
    /// <summary>
    /// This and the next string are paired with separate Vehicle predicates, so both fuel transfer
    /// alerts can be active at once and stack as two rows.
    /// </summary>
    public static readonly LString AlertFuelTransferNoPower = Create(nameof(AlertFuelTransferNoPower), "Fuel transfer requires electrical power");
    /// <summary>
    /// The text names the cause of the block; the id stays the field name regardless of how long or
    /// wordy the text is.
    /// </summary>
    public static readonly LString AlertFuelTransferDonorDisabled = Create(nameof(AlertFuelTransferDonorDisabled), "Fuel transfer blocked: propellant use is disabled on the source tank");
    /// <summary>
    /// FixedAlert's fixed list has no entry for this or the next two near-limit strings, so
    /// DrawList never draws them.
    /// </summary>
    public static readonly LString AlertNearLimitGForce = Create(nameof(AlertNearLimitGForce), "Vehicle is close to its maximum g-force load!");
    /// <summary>
    /// Same id pattern as the g-force warning above: the id is the field name, not the sentence
    /// shown.
    /// </summary>
    public static readonly LString AlertNearLimitAerodynamic = Create(nameof(AlertNearLimitAerodynamic), "Vehicle is close to its maximum aerodynamic load!");
    /// <summary>
    /// Last of the three near-limit strings; the ids differ only in their final word.
    /// </summary>
    public static readonly LString AlertNearLimitHydrodynamic = Create(nameof(AlertNearLimitHydrodynamic), "Vehicle is close to its maximum hydrodynamic load!");

    /// <summary>
    /// The six wreckage strings pair one-to-one with the six VehicleDestructionCause values that
    /// FixedAlert passes to WreckageMarker.IsFollowedWithCause. A new cause shown this way needs
    /// both a string here and a matching entry in that list.
    /// </summary>
    public static readonly LString AlertWreckageGroundImpact = Create(nameof(AlertWreckageGroundImpact), "Vehicle destroyed by hard impact with the ground!");
    /// <summary>
    /// Kept separate from the ground impact string so the two surface impact causes show different
    /// text.
    /// </summary>
    public static readonly LString AlertWreckageOceanImpact = Create(nameof(AlertWreckageOceanImpact), "Vehicle destroyed by hard impact with the ocean!");
    /// <summary>
    /// Checked through the Collision cause in FixedAlert's list.
    /// </summary>
    public static readonly LString AlertWreckageCollision = Create(nameof(AlertWreckageCollision), "Vehicle destroyed by a collision!");
    /// <summary>
    /// Checked through the ExcessiveGForce cause; the near-limit g-force string above is a
    /// different id.
    /// </summary>
    public static readonly LString AlertWreckageExcessiveGForce = Create(nameof(AlertWreckageExcessiveGForce), "Vehicle destroyed by excessive g-force!");
    /// <summary>
    /// Checked through the AerodynamicForces cause.
    /// </summary>
    public static readonly LString AlertWreckageAerodynamicForces = Create(nameof(AlertWreckageAerodynamicForces), "Vehicle destroyed by excessive aerodynamic forces!");
    /// <summary>
    /// Last entry of FixedAlert's list, so DrawList checks it first and, when active, draws it at
    /// the starting cursor above the other alerts.
    /// </summary>
    public static readonly LString AlertWreckageHydrodynamicForces = Create(nameof(AlertWreckageHydrodynamicForces), "Vehicle destroyed by excessive hydrodynamic forces!");
    #endregion

    #region Settings window
    /// <summary>
    /// Start of the settings window strings; ids follow a Settings, section, item naming pattern,
    /// which also sets their sort order.
    /// </summary>
    public static readonly LString SettingsWindowTitle = Create(nameof(SettingsWindowTitle), "Settings");
    /// <summary>
    /// Declared with the same Create and nameof pattern as the visible labels, so its id is the
    /// full field name.
    /// </summary>
    public static readonly LString SettingsTabsId = Create(nameof(SettingsTabsId), "Tabs");

    // Menu bar buttons
    public static readonly LString SettingsMenuApply = Create(nameof(SettingsMenuApply), "Apply");
    /// <summary>
    /// Apply, Cancel and Discard are separate entries with distinct ids even though they sit side
    /// by side in one menu.
    /// </summary>
    public static readonly LString SettingsMenuCancel = Create(nameof(SettingsMenuCancel), "Cancel");
    /// <summary>
    /// Resetting settings and resetting keybindings use two separate strings, so each can be
    /// translated on its own.
    /// </summary>
    public static readonly LString SettingsMenuResetSettings = Create(nameof(SettingsMenuResetSettings), "Reset Settings");
    /// <summary>
    /// Has its own id apart from Cancel, even though the two sit next to each other.
    /// </summary>
    public static readonly LString SettingsMenuDiscard = Create(nameof(SettingsMenuDiscard), "Discard");
    /// <summary>
    /// Paired with the reset settings string above, with its own id.
    /// </summary>
    public static readonly LString SettingsMenuResetKeybindings = Create(nameof(SettingsMenuResetKeybindings), "Reset Keybindings");

    // Display
    public static readonly LString SettingsDisplayMode = Create(nameof(SettingsDisplayMode), "Mode");
    /// <summary>
    /// The display section's first label (line above) has no section prefix in its text, only in
    /// its id.
    /// </summary>
    public static readonly LString SettingsDisplayResolution = Create(nameof(SettingsDisplayResolution), "Resolution");
    /// <summary>
    /// Each label in this block is one short noun phrase; the field name carries the Display
    /// prefix.
    /// </summary>
    public static readonly LString SettingsDisplayRefreshRate = Create(nameof(SettingsDisplayRefreshRate), "Refresh Rate");
    /// <summary>
    /// The hyphen is part of the display text only; the id is the field name, which has none.
    /// </summary>
    public static readonly LString SettingsDisplayAntiAliasing = Create(nameof(SettingsDisplayAntiAliasing), "Anti-Aliasing");
    /// <summary>
    /// Same id pattern as the other display labels.
    /// </summary>
    public static readonly LString SettingsDisplayFieldOfView = Create(nameof(SettingsDisplayFieldOfView), "Field of View");
    /// <summary>
    /// Display text keeps the casing shown here, independent of the id.
    /// </summary>
    public static readonly LString SettingsDisplayVsync = Create(nameof(SettingsDisplayVsync), "Vsync");
    /// <summary>
    /// Same pattern as above.
    /// </summary>
    public static readonly LString SettingsDisplayMaxFrameRate = Create(nameof(SettingsDisplayMaxFrameRate), "Max Frame Rate");
    /// <summary>
    /// Last display label; the graphics strings follow.
    /// </summary>
    public static readonly LString SettingsDisplayAlwaysOnTop = Create(nameof(SettingsDisplayAlwaysOnTop), "Always on Top");

    // Graphics — general
    public static readonly LString SettingsGraphicsGeneral = Create(nameof(SettingsGraphicsGeneral), "General");
    /// <summary>
    /// Several graphics and other labels reuse the same English text under different ids, such as
    /// General here and in the audio and interface sections, so each can be translated differently.
    /// </summary>
    public static readonly LString SettingsGraphicsStars = Create(nameof(SettingsGraphicsStars), "Stars");
    /// <summary>
    /// Same id pattern as the other graphics labels.
    /// </summary>
    public static readonly LString SettingsGraphicsMilkyWayQuality = Create(nameof(SettingsGraphicsMilkyWayQuality), "Milky Way Quality");
    /// <summary>
    /// The field name says VesselAmbientLighting while the text is only Ambient Lighting; the id
    /// follows the field name.
    /// </summary>
    public static readonly LString SettingsGraphicsVesselAmbientLighting = Create(nameof(SettingsGraphicsVesselAmbientLighting), "Ambient Lighting");
    /// <summary>
    /// Shares the text Ambient Occlusion with the ambient occlusion section heading further down,
    /// under a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsAmbientOcclusion = Create(nameof(SettingsGraphicsAmbientOcclusion), "Ambient Occlusion");
    /// <summary>
    /// Same pattern as the neighbouring general graphics labels.
    /// </summary>
    public static readonly LString SettingsGraphicsThinFilmInterference = Create(nameof(SettingsGraphicsThinFilmInterference), "Thin Film Interference");
    /// <summary>
    /// Tonemapper, exposure and gamma are three separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsTonemapper = Create(nameof(SettingsGraphicsTonemapper), "Tonemapper");
    /// <summary>
    /// Same pattern as above.
    /// </summary>
    public static readonly LString SettingsGraphicsTonemapExposure = Create(nameof(SettingsGraphicsTonemapExposure), "Tonemap Exposure");
    /// <summary>
    /// Same pattern as above.
    /// </summary>
    public static readonly LString SettingsGraphicsTonemapGamma = Create(nameof(SettingsGraphicsTonemapGamma), "Tonemap Gamma");
    /// <summary>
    /// Last general graphics label before the shadows section.
    /// </summary>
    public static readonly LString SettingsGraphicsUiPixelCulling = Create(nameof(SettingsGraphicsUiPixelCulling), "UI Pixel Culling");

    // Graphics — shadows
    public static readonly LString SettingsGraphicsShadowsRegion = Create(nameof(SettingsGraphicsShadowsRegion), "Shadows");
    /// <summary>
    /// Shadow labels all share the SettingsGraphicsShadows prefix in their ids, while the shown
    /// text omits it.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsLights = Create(nameof(SettingsGraphicsShadowsLights), "Lights");
    /// <summary>
    /// Same pattern as the other shadow labels.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsLightsSize = Create(nameof(SettingsGraphicsShadowsLightsSize), "Lights Size");
    /// <summary>
    /// Same pattern as the other shadow labels.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsLightsSlots = Create(nameof(SettingsGraphicsShadowsLightsSlots), "Lights Slots");
    /// <summary>
    /// Same pattern as the other shadow labels.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsHardShadowsOnly = Create(nameof(SettingsGraphicsShadowsHardShadowsOnly), "Hard Shadows Only");
    /// <summary>
    /// The text Vessels also appears under the textures section with a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsVessels = Create(nameof(SettingsGraphicsShadowsVessels), "Vessels");
    /// <summary>
    /// The longest shadow label; its id is still just the field name.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsVesselOnVolumetricExhausts = Create(nameof(SettingsGraphicsShadowsVesselOnVolumetricExhausts), "Vessel Shadows On Volumetric Exhausts");
    /// <summary>
    /// The text Terrain also labels the terrain section heading, under another id.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsTerrain = Create(nameof(SettingsGraphicsShadowsTerrain), "Terrain");
    /// <summary>
    /// Same pattern as the other shadow labels.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsTerrainMap = Create(nameof(SettingsGraphicsShadowsTerrainMap), "Terrain Map");
    /// <summary>
    /// Cascaded shadow map and cascaded shadow filter are two separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsCascadedShadowMap = Create(nameof(SettingsGraphicsShadowsCascadedShadowMap), "Cascaded Shadow Map");
    /// <summary>
    /// Same pattern as the other shadow labels.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsCascadedShadowFilter = Create(nameof(SettingsGraphicsShadowsCascadedShadowFilter), "Cascaded Shadow Filter");
    /// <summary>
    /// The only entries whose ids are literal strings rather than nameof, so renaming this field
    /// leaves the three ids unchanged. The entries are in the order Hard, Pcf, Pcss, at indexes 0,
    /// 1 and 2.
    /// </summary>
    public static readonly LString[] SettingsGraphicsShadowsFilterTooltips =
	[
		Create("ShadowFilterTooltip_Hard", "No filtering - cheapest option but results in very pixelated shadows"),
		Create("ShadowFilterTooltip_Pcf", "Simple box filter - fixed blur with cheap performance"),
		Create("ShadowFilterTooltip_Pcss", "Penumbra occlusion - best visual at a higher performance cost"),
	];
	/// <summary>
	/// Declared after the tooltip array but still a normal nameof-based shadow label.
	/// </summary>
	public static readonly LString SettingsGraphicsShadowsSkybox = Create(nameof(SettingsGraphicsShadowsSkybox), "Skybox");
    /// <summary>
    /// The text Clouds also appears under volumetrics with a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsShadowsClouds = Create(nameof(SettingsGraphicsShadowsClouds), "Clouds");

    // Graphics — textures
    public static readonly LString SettingsGraphicsTexturesRegion = Create(nameof(SettingsGraphicsTexturesRegion), "Textures");
    /// <summary>
    /// Same text as the vessel shadows label, but a distinct id because the field name differs.
    /// </summary>
    public static readonly LString SettingsGraphicsTexturesVessels = Create(nameof(SettingsGraphicsTexturesVessels), "Vessels");
    /// <summary>
    /// Same pattern as the other texture labels.
    /// </summary>
    public static readonly LString SettingsGraphicsTexturesTerrains = Create(nameof(SettingsGraphicsTexturesTerrains), "Terrains");
    /// <summary>
    /// Last texture label.
    /// </summary>
    public static readonly LString SettingsGraphicsTexturesPartThumbnails = Create(nameof(SettingsGraphicsTexturesPartThumbnails), "Part Thumbnails");

    // Graphics - streaming
    public static readonly LString SettingsGraphicsTextureStreamingRegion = Create(nameof(SettingsGraphicsTextureStreamingRegion), "Texture Streaming");
    /// <summary>
    /// The text Enabled only makes sense under its streaming heading, since the id carries the
    /// context.
    /// </summary>
    public static readonly LString SettingsGraphicsTextureStreamingEnabled = Create(nameof(SettingsGraphicsTextureStreamingEnabled), "Enabled");
    /// <summary>
    /// Shown text is VRAM Budget; the id is the field name.
    /// </summary>
    public static readonly LString SettingsGraphicsTextureStreamingBudget = Create(nameof(SettingsGraphicsTextureStreamingBudget), "VRAM Budget");

    // Graphics — terrain
    public static readonly LString SettingsGraphicsTerrainRegion = Create(nameof(SettingsGraphicsTerrainRegion), "Terrain");
    /// <summary>
    /// Only one item sits under the terrain heading.
    /// </summary>
    public static readonly LString SettingsGraphicsTerrainTessellation = Create(nameof(SettingsGraphicsTerrainTessellation), "Tessellation");

    // Graphics — ground clutter
    public static readonly LString SettingsGraphicsGroundClutterRegion = Create(nameof(SettingsGraphicsGroundClutterRegion), "Ground Clutter");
    /// <summary>
    /// Shares the text Ground Clutter with its own section heading and with the simulation ground
    /// clutter heading, each under a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsGroundClutter = Create(nameof(SettingsGraphicsGroundClutter), "Ground Clutter");
    /// <summary>
    /// Same pattern as the other ground clutter labels.
    /// </summary>
    public static readonly LString SettingsGraphicsGroundClutterTerrainBlending = Create(nameof(SettingsGraphicsGroundClutterTerrainBlending), "Terrain Blending");
    /// <summary>
    /// The shown text says Cast Shadows while the field name says ShadowCasting; the id follows the
    /// field name.
    /// </summary>
    public static readonly LString SettingsGraphicsGroundClutterShadowCasting = Create(nameof(SettingsGraphicsGroundClutterShadowCasting), "Cast Shadows");

    // Graphics — ocean
    public static readonly LString SettingsGraphicsOceanRegion = Create(nameof(SettingsGraphicsOceanRegion), "Ocean");
    /// <summary>
    /// Shares the text Ocean with its section heading under a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsOcean = Create(nameof(SettingsGraphicsOcean), "Ocean");
    /// <summary>
    /// Same pattern as the other ocean labels.
    /// </summary>
    public static readonly LString SettingsGraphicsOceanSimulationQuality = Create(nameof(SettingsGraphicsOceanSimulationQuality), "Simulation Quality");
    /// <summary>
    /// Display text uses sentence case here, unlike most neighbouring labels.
    /// </summary>
    public static readonly LString SettingsGraphicsOceanHeightQueries = Create(nameof(SettingsGraphicsOceanHeightQueries), "Height queries");

    // Graphics — planetary rings
    public static readonly LString SettingsGraphicsPlanetaryRingsRegion = Create(nameof(SettingsGraphicsPlanetaryRingsRegion), "Planetary rings");
    /// <summary>
    /// Shown text is Rings while the heading says Planetary rings; they are separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsPlanetaryRings = Create(nameof(SettingsGraphicsPlanetaryRings), "Rings");
    /// <summary>
    /// Same pattern as the other ring labels.
    /// </summary>
    public static readonly LString SettingsGraphicsPlanetaryRingsVolumetricDust = Create(nameof(SettingsGraphicsPlanetaryRingsVolumetricDust), "Volumetric dust");
    /// <summary>
    /// Last ring label.
    /// </summary>
    public static readonly LString SettingsGraphicsPlanetaryRingsMeshes = Create(nameof(SettingsGraphicsPlanetaryRingsMeshes), "Meshes");

    // Graphics — volumetrics
    public static readonly LString SettingsGraphicsVolumetricsRegion = Create(nameof(SettingsGraphicsVolumetricsRegion), "Volumetrics");
    /// <summary>
    /// Volumetric labels share the SettingsGraphicsVolumetrics prefix in their ids.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsAtmosphere = Create(nameof(SettingsGraphicsVolumetricsAtmosphere), "Atmosphere");
    /// <summary>
    /// Same pattern as the other volumetric labels.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsGodrays = Create(nameof(SettingsGraphicsVolumetricsGodrays), "Godrays");
    /// <summary>
    /// Same text as the clouds shadow label, but a separate id.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsClouds = Create(nameof(SettingsGraphicsVolumetricsClouds), "Clouds");
    /// <summary>
    /// Same pattern as the other volumetric labels.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsPlumeTrails = Create(nameof(SettingsGraphicsVolumetricsPlumeTrails), "Plume trails");
    /// <summary>
    /// The field name says CloudQuality while the text speaks of cloud and trails upscaling; the id
    /// follows the field name.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsCloudQuality = Create(nameof(SettingsGraphicsVolumetricsCloudQuality), "Cloud and trails upscaling");
    /// <summary>
    /// Same pattern as the other volumetric labels.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsExhaustQuality = Create(nameof(SettingsGraphicsVolumetricsExhaustQuality), "Exhaust Quality");
    /// <summary>
    /// Last volumetric label.
    /// </summary>
    public static readonly LString SettingsGraphicsVolumetricsMaxExhaustInstances = Create(nameof(SettingsGraphicsVolumetricsMaxExhaustInstances), "Maximum Exhaust Instances");

    // Graphics — blooms, sun, lens flares
    public static readonly LString SettingsGraphicsBloomsRegion = Create(nameof(SettingsGraphicsBloomsRegion), "Blooms, The Sun, and Lens Flares");
    /// <summary>
    /// The bloom heading's text lists three topics, while its items each have their own id.
    /// </summary>
    public static readonly LString SettingsGraphicsBloomsLensFlares = Create(nameof(SettingsGraphicsBloomsLensFlares), "Lens Flares");
    /// <summary>
    /// Same pattern as the other bloom labels.
    /// </summary>
    public static readonly LString SettingsGraphicsBloomsLensFlareIntensities = Create(nameof(SettingsGraphicsBloomsLensFlareIntensities), "Lens Flare Intensities");
    /// <summary>
    /// Global and threshold bloom are separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsBloomsGlobalBloom = Create(nameof(SettingsGraphicsBloomsGlobalBloom), "Global Bloom");
    /// <summary>
    /// Last bloom label.
    /// </summary>
    public static readonly LString SettingsGraphicsBloomsThresholdBloom = Create(nameof(SettingsGraphicsBloomsThresholdBloom), "Threshold Bloom");

    // Graphics — distant glints
    public static readonly LString SettingsGraphicsDistantGlintsRegion = Create(nameof(SettingsGraphicsDistantGlintsRegion), "Distant Glints");
    /// <summary>
    /// The text Show Distant Glints differs from the field name, whose id lacks the word Show.
    /// </summary>
    public static readonly LString SettingsGraphicsDistantGlints = Create(nameof(SettingsGraphicsDistantGlints), "Show Distant Glints");

    // Graphics — vessel effects
    public static readonly LString SettingsGraphicsVesselEffectsRegion = Create(nameof(SettingsGraphicsVesselEffectsRegion), "Vessel Effects");
    /// <summary>
    /// Frost and water are the two vessel effect labels.
    /// </summary>
    public static readonly LString SettingsGraphicsVesselFrost = Create(nameof(SettingsGraphicsVesselFrost), "Frost");
    /// <summary>
    /// Last vessel effect label.
    /// </summary>
    public static readonly LString SettingsGraphicsVesselWater = Create(nameof(SettingsGraphicsVesselWater), "Water");

    // Graphics — kittens
    public static readonly LString SettingsGraphicsKittensRegion = Create(nameof(SettingsGraphicsKittensRegion), "Kittens");
    /// <summary>
    /// The only label under its heading.
    /// </summary>
    public static readonly LString SettingsGraphicsKittensFurQuality = Create(nameof(SettingsGraphicsKittensFurQuality), "Fur Quality");

    // Graphics — particles
    public static readonly LString SettingsGraphicsParticlesRegion = Create(nameof(SettingsGraphicsParticlesRegion), "Particles");
    /// <summary>
    /// Shares the text Particles with its section heading under a different id.
    /// </summary>
    public static readonly LString SettingsGraphicsParticles = Create(nameof(SettingsGraphicsParticles), "Particles");
    /// <summary>
    /// Same pattern as the other particle labels.
    /// </summary>
    public static readonly LString SettingsGraphicsParticleQuality = Create(nameof(SettingsGraphicsParticleQuality), "Particle Quality");
    /// <summary>
    /// Last particle label.
    /// </summary>
    public static readonly LString SettingsGraphicsScreenSpaceParticles = Create(nameof(SettingsGraphicsScreenSpaceParticles), "Screen Space Particles");

    // Graphics — ambient occlusion
    public static readonly LString SettingsGraphicsAmbientOcclusionRegion = Create(nameof(SettingsGraphicsAmbientOcclusionRegion), "Ambient Occlusion");
    /// <summary>
    /// Shown only as Quality; the id supplies the ambient occlusion context.
    /// </summary>
    public static readonly LString SettingsGraphicsAmbientOcclusionQuality = Create(nameof(SettingsGraphicsAmbientOcclusionQuality), "Quality");
    /// <summary>
    /// Same pattern as the ambient occlusion quality label.
    /// </summary>
    public static readonly LString SettingsGraphicsAmbientOcclusionBlurPasses = Create(nameof(SettingsGraphicsAmbientOcclusionBlurPasses), "Blur Passes");

    // Graphics — raytracing
    public static readonly LString SettingsGraphicsRaytracingRegion = Create(nameof(SettingsGraphicsRaytracingRegion), "Raytracing");
    /// <summary>
    /// Raytracing labels share the SettingsGraphicsRaytracing prefix in their ids.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingIvaRayTracing = Create(nameof(SettingsGraphicsRaytracingIvaRayTracing), "IVA Ray Tracing");
    /// <summary>
    /// Reflection bounces and indirect lighting bounces are separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingReflectionBounces = Create(nameof(SettingsGraphicsRaytracingReflectionBounces), "Reflection Bounces");
    /// <summary>
    /// Opaque and translucent reflection scales are separate ids.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingOpaqueReflectionResolutionScale = Create(nameof(SettingsGraphicsRaytracingOpaqueReflectionResolutionScale), "Opaque Reflection Resolution Scale");
    /// <summary>
    /// Same pattern as the opaque reflection label.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingTranslucentReflectionResolutionScale = Create(nameof(SettingsGraphicsRaytracingTranslucentReflectionResolutionScale), "Translucent Reflection Resolution Scale");
    /// <summary>
    /// Same pattern as the other raytracing labels.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingIndirectLightingBounces = Create(nameof(SettingsGraphicsRaytracingIndirectLightingBounces), "Indirect Lighting Bounces");
    /// <summary>
    /// Same pattern as the other raytracing labels.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingIndirectLightingResolutionScale = Create(nameof(SettingsGraphicsRaytracingIndirectLightingResolutionScale), "Indirect Lighting Resolution Scale");
    /// <summary>
    /// Last raytracing label.
    /// </summary>
    public static readonly LString SettingsGraphicsRaytracingShadowResolutionScale = Create(nameof(SettingsGraphicsRaytracingShadowResolutionScale), "Shadow Resolution Scale");

    // Graphics — debug
    public static readonly LString SettingsGraphicsDebugRegion = Create(nameof(SettingsGraphicsDebugRegion), "Debug");
    /// <summary>
    /// The restart note is part of the translatable text, so a translation has to carry it too.
    /// </summary>
    public static readonly LString SettingsGraphicsDebugShaderHotReloading = Create(nameof(SettingsGraphicsDebugShaderHotReloading), "Shader hot reloading (enabling requires restart).");

    // Audio
    public static readonly LString SettingsAudioGeneral = Create(nameof(SettingsAudioGeneral), "General");
    /// <summary>
    /// Each volume control has its own id; the audio General heading sits just above.
    /// </summary>
    public static readonly LString SettingsAudioMasterVolume = Create(nameof(SettingsAudioMasterVolume), "Master Volume");
    /// <summary>
    /// Same pattern as the other volume labels.
    /// </summary>
    public static readonly LString SettingsAudioSfxVolume = Create(nameof(SettingsAudioSfxVolume), "Sfx Volume");
    /// <summary>
    /// Same pattern as the other volume labels.
    /// </summary>
    public static readonly LString SettingsAudioUiVolume = Create(nameof(SettingsAudioUiVolume), "UI Volume");
    /// <summary>
    /// Last volume label.
    /// </summary>
    public static readonly LString SettingsAudioMusicVolume = Create(nameof(SettingsAudioMusicVolume), "Music Volume");

    // Interface
    public static readonly LString SettingsInterfaceGeneral = Create(nameof(SettingsInterfaceGeneral), "General");
    /// <summary>
    /// Interface labels share the SettingsInterface prefix in their ids.
    /// </summary>
    public static readonly LString SettingsInterfaceCelestialNames = Create(nameof(SettingsInterfaceCelestialNames), "Celestial Names");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceLocationNames = Create(nameof(SettingsInterfaceLocationNames), "Location Names");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceAutoHideMenuBar = Create(nameof(SettingsInterfaceAutoHideMenuBar), "Auto-Hide Menu Bar");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceFrameStatistics = Create(nameof(SettingsInterfaceFrameStatistics), "Frame Statistics");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceManualOrbitLineVisibility = Create(nameof(SettingsInterfaceManualOrbitLineVisibility), "Manual Orbit Line Visibility");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceMapGridToggle = Create(nameof(SettingsInterfaceMapGridToggle), "Map Grid Toggle");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceCrewPortraitCameras = Create(nameof(SettingsInterfaceCrewPortraitCameras), "Crew Portrait Cameras");
    /// <summary>
    /// Same pattern as the other interface labels.
    /// </summary>
    public static readonly LString SettingsInterfaceCameraJumpTime = Create(nameof(SettingsInterfaceCameraJumpTime), "Camera Jump Time");
    /// <summary>
    /// Last general interface label.
    /// </summary>
    public static readonly LString SettingsInterfaceMouseHoverHighlightColor = Create(nameof(SettingsInterfaceMouseHoverHighlightColor), "Mouse Hover Highlight Color");

    // Interface — gauges
    public static readonly LString SettingsInterfaceGaugesRegion = Create(nameof(SettingsInterfaceGaugesRegion), "Gauges");
    /// <summary>
    /// Same pattern as the other gauge labels.
    /// </summary>
    public static readonly LString SettingsInterfaceGaugesSharpness = Create(nameof(SettingsInterfaceGaugesSharpness), "Sharpness");
    /// <summary>
    /// The field name says GaugeScale while the text says HUD Scale; the id follows the field name.
    /// </summary>
    public static readonly LString SettingsInterfaceGaugeScale = Create(nameof(SettingsInterfaceGaugeScale), "HUD Scale");

    // Interface — font
    public static readonly LString SettingsInterfaceFontRegion = Create(nameof(SettingsInterfaceFontRegion), "Font");
    /// <summary>
    /// Shares the text Font with its section heading under a different id.
    /// </summary>
    public static readonly LString SettingsInterfaceFont = Create(nameof(SettingsInterfaceFont), "Font");
    /// <summary>
    /// Placed in the font group, but its field name has no Font segment, so its id reads
    /// SettingsInterfaceScale.
    /// </summary>
    public static readonly LString SettingsInterfaceScale = Create(nameof(SettingsInterfaceScale), "Interface Scale");
    /// <summary>
    /// Same pattern as the other font labels.
    /// </summary>
    public static readonly LString SettingsInterfaceFontDensity = Create(nameof(SettingsInterfaceFontDensity), "Density");
    /// <summary>
    /// Last font label.
    /// </summary>
    public static readonly LString SettingsInterfaceFontPixelSnap = Create(nameof(SettingsInterfaceFontPixelSnap), "Pixel Snap");

    // Interface — orbit lines
    public static readonly LString SettingsInterfaceOrbitLinesRegion = Create(nameof(SettingsInterfaceOrbitLinesRegion), "Orbit Lines");
    /// <summary>
    /// Each orbit line color has its own id.
    /// </summary>
    public static readonly LString SettingsInterfaceOrbitTrackColor = Create(nameof(SettingsInterfaceOrbitTrackColor), "Track Color");
    /// <summary>
    /// Same pattern as the other orbit color labels.
    /// </summary>
    public static readonly LString SettingsInterfaceOrbitPatchColor = Create(nameof(SettingsInterfaceOrbitPatchColor), "Patch Color");
    /// <summary>
    /// Same pattern as the other orbit color labels.
    /// </summary>
    public static readonly LString SettingsInterfaceOrbitBurnColor = Create(nameof(SettingsInterfaceOrbitBurnColor), "Burn Color");
    /// <summary>
    /// Last orbit color label.
    /// </summary>
    public static readonly LString SettingsInterfaceOrbitInactiveColor = Create(nameof(SettingsInterfaceOrbitInactiveColor), "Inactive Color");

    // Interface — system
    public static readonly LString SettingsInterfaceSystemRegion = Create(nameof(SettingsInterfaceSystemRegion), "System");
    /// <summary>
    /// System labels share the SettingsInterfaceSystem prefix in their ids.
    /// </summary>
    public static readonly LString SettingsInterfaceSystemConfigPopup = Create(nameof(SettingsInterfaceSystemConfigPopup), "Config Popup");
    /// <summary>
    /// Same pattern as the other system labels.
    /// </summary>
    public static readonly LString SettingsInterfaceSystemWelcomePopup = Create(nameof(SettingsInterfaceSystemWelcomePopup), "Welcome Popup");
    /// <summary>
    /// Same pattern as the other system labels.
    /// </summary>
    public static readonly LString SettingsInterfaceSystemCheckForUpdates = Create(nameof(SettingsInterfaceSystemCheckForUpdates), "Check for Updates");
    /// <summary>
    /// Last system label.
    /// </summary>
    public static readonly LString SettingsInterfaceSystemShowChangelogOnUpdated = Create(nameof(SettingsInterfaceSystemShowChangelogOnUpdated), "Show Changelog on Updated");

    // Controls — sensitivity
    public static readonly LString SettingsControlsCameraSensitivityRegion = Create(nameof(SettingsControlsCameraSensitivityRegion), "Camera Sensitivity");
    /// <summary>
    /// Camera sensitivity labels use the SettingsControls prefix without a sensitivity segment.
    /// </summary>
    public static readonly LString SettingsControlsMouseLook = Create(nameof(SettingsControlsMouseLook), "Mouse Look");
    /// <summary>
    /// Same pattern as the mouse look label.
    /// </summary>
    public static readonly LString SettingsControlsRoll = Create(nameof(SettingsControlsRoll), "Roll");
    /// <summary>
    /// Last camera sensitivity label.
    /// </summary>
    public static readonly LString SettingsControlsEditorFreeCamScroll = Create(nameof(SettingsControlsEditorFreeCamScroll), "Editor Free Camera Scroll Moves Camera");

    // Controls — key bindings
    public static readonly LString SettingsControlsKeyAssignmentsRegion = Create(nameof(SettingsControlsKeyAssignmentsRegion), "Key Assignments");

    // Simulation
    public static readonly LString SettingsSimulationPerformanceRegion = Create(nameof(SettingsSimulationPerformanceRegion), "Performance");
    /// <summary>
    /// Simulation labels share the SettingsSimulation prefix in their ids.
    /// </summary>
    public static readonly LString SettingsSimulationOrbitSolvers = Create(nameof(SettingsSimulationOrbitSolvers), "Orbit Solvers");
    /// <summary>
    /// Same pattern as the other simulation labels.
    /// </summary>
    public static readonly LString SettingsSimulationMinTargetFramerate = Create(nameof(SettingsSimulationMinTargetFramerate), "Minimum Target Framerate");
    /// <summary>
    /// Same pattern as the other simulation labels.
    /// </summary>
    public static readonly LString SettingsSimulationMaxFlightComputerRate = Create(nameof(SettingsSimulationMaxFlightComputerRate), "Maximum Flight Computer Rate");
    /// <summary>
    /// Same text as the graphics ground clutter heading, but a different id, so the two headings
    /// are translated independently.
    /// </summary>
    public static readonly LString SettingsSimulationGroundClutterRegion = Create(nameof(SettingsSimulationGroundClutterRegion), "Ground Clutter");
    /// <summary>
    /// The Experimental tag is part of the display text only; the id is the field name, which has
    /// no such tag.
    /// </summary>
    public static readonly LString SettingsSimulationGroundClutterCollisions = Create(nameof(SettingsSimulationGroundClutterCollisions), "[Experimental] Enable Collisions");

    // Console
    public static readonly LString SettingsConsoleOnBoot = Create(nameof(SettingsConsoleOnBoot), "OnBoot");
    /// <summary>
    /// The display text matches the last part of the field name, but the id is still the full field
    /// name.
    /// </summary>
    public static readonly LString SettingsConsoleOnLoad = Create(nameof(SettingsConsoleOnLoad), "OnLoad");

    // Flight computer
    public static readonly LString FlightComputerTooltipNoBurn = Create(nameof(FlightComputerTooltipNoBurn), "No burn currently exists.");
    /// <summary>
    /// Flight computer tooltips use the same nameof pattern inside this region.
    /// </summary>
    public static readonly LString FlightComputerTooltipBurnNotTransferred = Create(nameof(FlightComputerTooltipBurnNotTransferred), "Transfer the departure burn to your flight plan first.");
    /// <summary>
    /// Same pattern as the other flight computer tooltips.
    /// </summary>
    public static readonly LString FlightComputerTooltipNoTarget = Create(nameof(FlightComputerTooltipNoTarget), "No target currently set.");
    /// <summary>
    /// Same pattern as the other flight computer tooltips.
    /// </summary>
    public static readonly LString FlightComputerTooltipNoEngine = Create(nameof(FlightComputerTooltipNoEngine), "No engine is currently active.");
    /// <summary>
    /// Same pattern as the other flight computer tooltips.
    /// </summary>
    public static readonly LString FlightComputerTooltipBurnEmpty = Create(nameof(FlightComputerTooltipBurnEmpty), "Burn duration is empty.");
    /// <summary>
    /// Last field of the class, so its Create call runs last during type initialization.
    /// </summary>
    public static readonly LString FlightComputerTooltipNoControl = Create(nameof(FlightComputerTooltipNoControl), "No vehicle control module.");
    #endregion

#pragma warning restore IDE1006
}
