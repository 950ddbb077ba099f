using Ellatix.VulkanApi;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.Sun;
using DORDEREN.Rendering.Particles;
using DORDEREN.Rendering.Particles.MeshBuffers;
using DORDEREN.Rendering.Water.Rendering;
using RenderCore;
using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// The game's load, behind the loading screen: the render systems the assets bind into, the mods'
/// assets and what is built from them (substances, grains, music, the editors' lists, the HUD),
/// the main viewport and the target it renders into, the global shader bindings, the stars, the
/// systems (only the chosen one when it is known), the Milky Way and the bloom, and the composite
/// that puts the scene on screen; then the start of the chosen system.
/// </summary>
public partial class Program
{
    /// <summary>Slots of the bindless texture array and of the material buffer.</summary>
    private const int MAX_TEXTURES = 4096;
    private const int MAX_MATERIALS = 1024;

    private static InstancedStarTechnique _starTechnique;
    private static ScreenspaceRenderer _composite;
    private static PlanetTransparenciesRenderer _planetTransparencies;
    private static RenderTarget _transparenciesColor;
    private static RenderTarget _transparenciesTransmittance;
    private static SunRenderer _sunRenderer;
    private static MilkyWayRenderer _milkyWay;
    private static OverallBloomRenderer _bloom;
    private static RenderTarget _oceanColorCopy;

    private void LoadGame()
    {
        _ = new Loading();
        var frameCount = _renderer.MaxFramesInFlight;
        var device = _renderer.Device;

        LinearClampedSampler = device.CreateSampler(Presets.Sampler.SamplerLinearClamped);
        PointClampedSampler = device.CreateSampler(Presets.Sampler.SamplerPointClamped);
        LinearRepeatSampler = device.CreateSampler(Presets.Sampler.SamplerLinearRepeat);
        _renderer.LinearSampler = LinearClampedSampler;
        ColorFormat = VkFormat.R16G16B16A16Sfloat;
        var memory = _renderer.PhysicalDevice.GetMemoryProperties();
        ulong videoMemory = 0;
        for (var i = 0; i < memory.MemoryHeapCount; i++)
            if ((memory.MemoryHeaps[i].Flags & VkMemoryHeapFlags.DeviceLocal) != 0)
                videoMemory += memory.MemoryHeaps[i].Size;
        TotalVideoMemory = videoMemory;

        RenderGlobals = new RenderGlobals(_renderer);
        BindlessTextures = new BindlessTextureLibrary(_renderer, MAX_TEXTURES, VkShaderStageFlags.None);
        TextureSystem = new GpuTextureSystem(this, BindlessTextures);
        MaterialSystem = new GpuMaterialSystem(this, TextureSystem, MAX_MATERIALS, VkShaderStageFlags.None);
        JobSystems.Initialize();

        Loading.State("Loading assets");
        ModLibrary.LoadAssets();
        GameAudio.OnDataLoaded();
        ModLibrary.BindAssets(_renderer);
        SubstanceLibrary.LoadAll();
        GrainGeometryLibrary.LoadAll();
        LocationMusicPlayer.Initialise();
        GaugeEditor.Initialize();
        VehicleEditor.Initialize();
        TransferPlanner.SetupData();

        var size = new int2(_renderer.Extent.Width, _renderer.Extent.Height);
        OffscreenTarget = new RenderTarget(_renderer, "Offscreen", _renderer.Extent, ColorFormat, _renderer.DepthFormat, 1, GameSettings.GetSampleCount());
        MainViewport = ViewportRegistry.CreateGameViewport(_renderer, new Camera(size), new Camera(size), size, LinearClampedSampler, ViewportType.Main, ViewportPresets.MAIN_GAME);
        ((IViewportLifecycle)MainViewport).AttachSharedTargets(OffscreenTarget);
        HoveredViewport = RenderedViewport = MainViewport;
        // The crew portrait panel's viewports too, before what gives each viewport its slot.
        Viewports = [MainViewport, .. CreateCrewPortraitViewports()];
        // The world draws into the offscreen target; the HUD's gauges into the swapchain's pass.
        _rendererContext = new RendererContext(_renderer, OffscreenTarget, frameCount);
        _gaugeContext = new RendererContext(_renderer, _renderer, frameCount);
        GaugeCanvas.PrepareCanvases(_gaugeContext);
        GlobalShaderBindings.Initialize(_renderer, frameCount);
        LoadHud();
        OrbitLinePass.Build();
        GridPass.Build();
        GizmosRenderer = new GizmosRenderer(_renderer, OffscreenTarget, frameCount);
        StaticCelestialDistanceRendering.Build();
        UiCoverageMask = new UiCoverageMaskSystem(_renderer);
        ParticleMeshBuffer.Shared.PopulateParticleMeshes();
        ParticleSystem = new ParticleSystem<ParticleUpdateData, ParticleRenderData>(64, 1024);
        ExplosionVolumes = new ExplosionVolumeManager();

        // The systems' vehicles take their parts from the default vehicle saves.
        DefaultVehicleSaves.OnApplicationStart();
        Loading.State("Loading systems");
        var starCount = ModLibrary.Lookup.GetList().Sum(mod => mod.GetStarCount());
        _starTechnique = new InstancedStarTechnique(_renderer, OffscreenTarget,
            [ModLibrary.Get<ShaderReference>("StarVert")!, ModLibrary.Get<ShaderReference>("StarFrag")!],
            LinearClampedSampler, Math.Max(starCount, 1), frameCount, TextureReference.EmptyWhite.ImageView);
        ModLibrary.LoadSystems(_starTechnique);
        _milkyWay = new MilkyWayRenderer(_renderer, OffscreenTarget);
        _bloom = new OverallBloomRenderer(_renderer, OffscreenTarget, frameCount);

        _composite = CreateComposite();
        RebuildCrewPortraits();
    }

    /// <summary>
    /// The chosen system starts: its bodies and vehicles, the camera on the start's target; then the
    /// renderers of its bodies' transparencies (atmospheres, clouds, rings) with the sun's shadow,
    /// whose atmosphere and cloud shadow volumes the global shader bindings read, and of their oceans.
    /// </summary>
    private void StartGame()
    {
        Universe.LoadDefaultSystem();
        using (var stagingPool = _renderer.Allocator.CreateStagingPool(_renderer.Graphics, 1))
            PlanetMeshLibrary.Create(_renderer, stagingPool);
        var frameCount = _renderer.MaxFramesInFlight;
        SunShadowSystem = new SunShadowTechnique(this, TextureSystem, TextureSystem.AddSampler(LinearClampedSampler));
        // The part models' pass binds the cascades, the lights (which read the opaque pre-pass's
        // depth), the ambient occlusion and the selection mask beside its own sets.
        PrePassRenderer = new PrePassRenderer();
        PrePassRenderer.Build();
        _csmSystem = new CascadedShadowSystem(this, TextureSystem, TextureSystem.AddSampler(PointClampedSampler), TextureSystem.AddSampler(LinearClampedSampler));
        LightSystem = new ClusteredLightSystem(this, TextureSystem, TextureSystem.AddSampler(LinearClampedSampler));
        AmbientOcclusionRenderer.Initialize();
        PartSelectedRenderer.Build();
        PartModelRenderer.Build();
        GenericMeshRenderer.Build();
        BuildLightsAndShadows();
        // The meshes of the super mesh system draw into the same passes: the Sun's sphere among them.
        SuperMeshRenderSystem = new SuperMeshRenderSystem(this, new PassContext { PrePass = PrePassRenderer.OpaquePrePassData.Target, MainOpaquePass = OffscreenTarget,
            TransparentPass = OffscreenTarget, ShadowMapPass = _csmSystem }, TextureSystem, MaterialSystem, LightSystem);
        _sunRenderer = new SunRenderer(this, SuperMeshRenderSystem);
        // Kittens in seats and on EVA draw through the character renderer on the same system.
        CharacterRenderSystem = new CharacterRenderSystem(new CharacterRenderResources(this, SuperMeshRenderSystem), SuperMeshRenderSystem);
        _cloudShadowsRenderer = new CloudShadowsRenderer(_renderer, frameCount);
        _transparenciesColor = new RenderTarget(_renderer, "Transparencies Color", _renderer.Extent, ColorFormat, VkFormat.Undefined);
        _transparenciesTransmittance = new RenderTarget(_renderer, "Transparencies Transmittance", _renderer.Extent, ColorFormat, VkFormat.Undefined);
        _planetTransparencies = new PlanetTransparenciesRenderer(_renderer, OffscreenTarget, frameCount, TextureSystem, OffscreenTarget,
            SunShadowSystem, _cloudShadowsRenderer, _transparenciesColor, _transparenciesTransmittance);
        PlanetAtmosphereRenderer = _planetTransparencies.GetAtmosphereRenderer();
        GlobalShaderBindings.AddAtmosphereBindings(PlanetAtmosphereRenderer);
        GlobalShaderBindings.AddCloudShadowVolumeBindings(_planetTransparencies.GetCloudRenderer());
        // The oceans of the bodies that have one, lit through the transparencies' atmospheres; the
        // scene's colour is copied beside the target for them.
        _oceanColorCopy = new RenderTarget(_renderer, "Ocean Color Copy", _renderer.Extent, ColorFormat, VkFormat.Undefined);
        _oceanRenderer = new OceanRenderer(_renderer, frameCount, OffscreenTarget, SunShadowSystem, PlanetAtmosphereRenderer, _planetRenderer,
            _planetTransparencies.GetCloudRenderer(), _cloudShadowsRenderer, TextureSystem, _oceanColorCopy);

        // The editor's part images, drawn once through the part thumbnail viewport.
        ThumbnailCreator.Initialize(_renderer, ViewportRegistry.CreatePartThumbnailViewport(_renderer, ViewportPresets.PART_THUMBNAIL, LinearClampedSampler));
        ThumbnailCreator.PreparePartThumbnails(Loading.Current!);

        RefreshVehiclesInFrame();
        OnGameLoaded();
        if (GameSettings.ShowWelcomePopup())
            WelcomePopup.Create();
    }

    /// <summary>
    /// Tone maps the offscreen target's colour into the main pass: a full-screen triangle with the
    /// composite data pushed to its fragment stage.
    /// </summary>
    private ScreenspaceRenderer CreateComposite()
    {
        VkPushConstantRange range = new() { StageFlags = VkShaderStageFlags.Fragment, Size = ByteSize.Of<CompositeData>() };
        var composite = new ScreenspaceRenderer(_renderer, _renderer,
            [ModLibrary.Get<ShaderReference>("FullScreenTriangleVert")!, ModLibrary.Get<ShaderReference>("CompositeFrag")!],
            1, 0, _renderer.MaxFramesInFlight, LinearClampedSampler, Presets.BlendState.BlendColorAlpha,
            new ReadOnlySpan<VkPushConstantRange>(in range), VkDescriptorType.CombinedImageSampler);
        composite.AddImage(OffscreenTarget.ColorImage!.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        composite.Build();
        return composite;
    }
}
