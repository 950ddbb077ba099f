using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ellatix.GlfwApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using DORDEREN.Atmosphere.Rendering;
using DORDEREN.Rendering;
using DORDEREN.Rendering.Atmosphere.Rendering;
using DORDEREN.Rendering.Lighting;
using DORDEREN.Rendering.Particles;
using DORDEREN.Rendering.Raytracing;
using DORDEREN.Rendering.Water.Rendering;
using RenderCore;
using RenderCore.Input;
using RenderCore.Systems;

namespace DORDEREN;

/// <summary>
/// The game. Holds the running window, renderer, viewports, render systems, the controlled vehicle
/// and the UI state; the start fills them, every other part reads them from here.
/// </summary>
public partial class Program : App, IGlobalRenderSystem
{
    public static Program Instance { get; private set; }

    private static int _mainThreadId;
    private static GlfwWindow _window;
    private static Core.Renderer _renderer;
    private static double _playerTime;
    private static double _playerDeltaTime;

    public Program(IReadOnlyList<string> inArgs) : base(inArgs)
    {
        Instance = this;
        _mainThreadId = Environment.CurrentManagedThreadId;
    }

    #region Window, renderer and viewports

    public static GlfwWindow GetWindow() => _window;
    public static Core.Renderer GetRenderer() => _renderer;

    /// <summary>Counts frames from the start; per-frame caches compare against it.</summary>
    public static ulong FrameNumber { get; private set; }

    public static bool IsMainThread() => Environment.CurrentManagedThreadId == _mainThreadId;

    /// <summary>Player (wall clock) time of the current frame, in seconds.</summary>
    public static double GetPlayerTime() => _playerTime;
    public static double GetPlayerDeltaTime() => _playerDeltaTime;

    public static Viewport[] Viewports { get; private set; } = [];
    public static int ViewportCount => Viewports.Length;
    public static Viewport MainViewport { get; private set; }
    /// <summary>The viewport under the mouse; input acts on it.</summary>
    public static Viewport HoveredViewport { get; private set; }
    /// <summary>The viewport being recorded; SetViewport and per-viewport bindings use it.</summary>
    public static Viewport RenderedViewport { get; private set; }
    /// <summary>A one-frame size request for the composite viewport; null renders at window size.</summary>
    public static int2? CompositeViewportSizeOverride;

    /// <summary>The crew portrait panel's face-cam viewports, in order.</summary>
    public static Viewport GetCrewPortraitViewport(int inIndex) =>
        Viewports.Where(v => v.Type == ViewportType.CharacterPortrait).ElementAt(inIndex);

    /// <summary>Sets the dynamic viewport and scissor of the command buffer to the rendered viewport.</summary>
    public static void SetViewport(CommandBuffer inCommandBuffer)
    {
        var size = RenderedViewport.Size;
        inCommandBuffer.SetViewport(0, [new VkViewport { Width = size.X, Height = size.Y, MinDepth = 0f, MaxDepth = 1f }]);
        inCommandBuffer.SetScissor(0, [new VkRect2D(new VkExtent2D(size.X, size.Y))]);
    }

    public static SwapchainPassState MainPass { get; private set; }
    /// <summary>The offscreen target the viewports share.</summary>
    public static RenderTarget OffscreenTarget { get; private set; }
    public static ClutterPrePass DepthOnlyPrePass { get; private set; }
    public static CompositeData TonemapData;
    public static ByteSize64 TotalVideoMemory { get; private set; }

    public static VkSampler LinearClampedSampler { get; private set; }
    public static VkSampler PointClampedSampler { get; private set; }
    public static VkSampler LinearRepeatSampler { get; private set; }

    private static CascadedShadowSystem _csmSystem;
    private static PlanetRenderer _planetRenderer;
    private static OceanRenderer _oceanRenderer;
    private static CloudShadowsRenderer _cloudShadowsRenderer;
    private static RendererContext _rendererContext;
    private static RendererContext _gaugeContext;

    public static CascadedShadowSystem GetCSMSystem() => _csmSystem;
    public static ILightSystem LightSystem { get; private set; }
    public static SunShadowTechnique SunShadowSystem { get; private set; }
    public static SunShadowTechnique GetShadowRenderer() => SunShadowSystem;
    public static GizmosRenderer GizmosRenderer { get; private set; }
    public static AtmosphereRenderer PlanetAtmosphereRenderer { get; private set; }
    public static PlanetRenderer? GetPlanetRenderer() => _planetRenderer;
    public static OceanRenderer? GetOceanRenderer() => _oceanRenderer;
    public static CloudShadowsRenderer GetCloudShadowsRenderer() => _cloudShadowsRenderer;
    public static RendererContext GetRendererContext() => _rendererContext;
    public static RendererContext GetGaugeContext() => _gaugeContext;

    private static bool _rendererRebuildScheduled;
    private static bool _shadowRendererRebuildScheduled;
    private static bool _fontRebuildScheduled;

    /// <summary>The rebuilds run at the start of the next frame, never inside one.</summary>
    public static void ScheduleRendererRebuild() => _rendererRebuildScheduled = true;
    public static void ScheduleShadowRendererRebuild() => _shadowRendererRebuildScheduled = true;
    public static void ScheduleFontRebuild() => _fontRebuildScheduled = true;

    /// <summary>Flags of the device-to-host shared memory debug checks.</summary>
    public static class DeviceHostSharedMemoryDebug
    {
        public static bool PostMemoryWrite = true;
        public static bool PostDescriptorSet = true;
    }

    #endregion

    #region Render systems (IGlobalRenderSystem)

    public IVulkanContext DeviceContext => _renderer;
    public GlfwWindow Window => _window;
    public RenderGlobals Globals => RenderGlobals;

    public RenderGlobals RenderGlobals { get; private set; }
    public VkFormat ColorFormat { get; private set; }
    /// <summary>Index of the frame-in-flight whose resources are recorded this frame.</summary>
    public int ResourceFrameIndex { get; private set; }
    public BindlessTextureLibrary BindlessTextures { get; private set; }
    public GpuTextureSystem TextureSystem { get; private set; }
    public GpuMaterialSystem MaterialSystem { get; private set; }
    public SuperMeshRenderSystem SuperMeshRenderSystem { get; private set; }
    public PrePassRenderer PrePassRenderer { get; private set; }
    public CharacterRenderSystem CharacterRenderSystem { get; private set; }
    public CharacterRenderResources CharacterRenderResources => CharacterRenderSystem._resources;
    public ParticleSystem<ParticleUpdateData, ParticleRenderData> ParticleSystem { get; private set; }
    public ExplosionVolumeManager ExplosionVolumes { get; private set; }
    public RaytracingRenderer? RaytracingRenderer { get; private set; }
    public bool IsRaytracingActive => RaytracingRenderer is not null;
    public UiCoverageMaskSystem UiCoverageMask { get; private set; }
    public CascadedShadowSystem CascadedShadowSystem => _csmSystem;

    private VolumetricTrailRenderer _volumetricTrailRenderer;
    private TransparenciesMsaaResolve? _transparenciesMsaaResolve;
    private ScreenshotCapture? _screenshotCapture;

    public bool IsScreenshotCaptureActive => _screenshotCapture?.IsActive ?? false;
    public RenderTarget? GetTransparenciesMsaaColorTarget() => _transparenciesMsaaResolve?.GetTransparenciesMsaaColorTarget();
    public void ClearPlumeTrails() => _volumetricTrailRenderer?.ClearPlumeTrails();

    /// <summary>
    /// Fences and command pools of uploads submitted during loading; they are released once their
    /// fences signal. Touched only under PostLoadMutex.
    /// </summary>
    public readonly Lock PostLoadMutex = new();
    public readonly List<VkFence> PostLoadFences = [];
    public readonly List<VkCommandPool> PostLoadCommandPools = [];

    #endregion

    #region Cameras and controllers

    public static Camera? GetCamera() => MainViewport?.GetCamera();
    public static Camera GetMainCamera() => MainViewport.GetCamera();
    public static Camera GetHoveredCamera() => HoveredViewport.GetCamera();
    public static Camera GetRenderCamera() => RenderedViewport.GetCamera();
    public static Controller GetController() => MainViewport.GetActiveController();
    public static MapController GetMapController() => MainViewport.MapController;
    public static OrbitController GetOrbitController() => MainViewport.OrbitController;
    public static CameraMode GetCameraMode() => MainViewport.Mode;
    public static void SetCameraMode(CameraMode inMode) => MainViewport.SetCameraMode(inMode);

    public static Celestial? GetNearbyCelestial() => GetCamera()?.NearbyCelestial;
    public static double GetCurrentAltitudeKm(Camera? inCamera = null) => (inCamera ?? GetCamera())!.CurrentAltitudeKm;
    public static double CurrentAltitudeKm => GetCurrentAltitudeKm();
    public static bool IsFollowing(IFollowable inFollowable) => GetCamera()?.Following == inFollowable;

    /// <summary>Sets the orbit view of the followed object.</summary>
    public static void SetOrbitCamera(double inAzimuth, double inElevation, double inDistancePower)
    {
        if (GetCamera()?.Following is not { } followed) return;
        SetView(followed.OrbitView, inAzimuth, inElevation, inDistancePower);
    }

    public static void SetMapCamera(double inAzimuth, double inElevation, double inDistancePower) =>
        SetView(GetMapController().OrbitView, inAzimuth, inElevation, inDistancePower);

    public static void PrintOrbitCamera()
    {
        if (GetCamera()?.Following is not { } followed)
        {
            DefaultCategory.Log.Error("the camera follows nothing");
            return;
        }
        PrintView("orbit", followed.OrbitView);
    }

    public static void PrintMapCamera() => PrintView("map", GetMapController().OrbitView);

    private static void SetView(OrbitView inView, double inAzimuth, double inElevation, double inDistancePower)
    {
        inView.Azimuth = inAzimuth;
        inView.Elevation = inElevation;
        inView.DistancePower = inDistancePower;
    }

    private static void PrintView(string inName, OrbitView inView) =>
        DefaultCategory.Log.Info($"{inName} camera: azimuth {inView.Azimuth:F2}, elevation {inView.Elevation:F2}, distancePower {inView.DistancePower:F2}");

    public static void SetFlyCameraSpeed(double inSpeed, DistanceUnit inUnit) =>
        MainViewport.FlyController.Speed = (float)DistanceReference.ToMeters(inSpeed, inUnit);

    #endregion

    #region Game state

    public static Vehicle? ControlledVehicle;
    public static bool IsControlledVehicleActive;
    public static Burn? ActiveBurn;
    public static VehicleEditor? Editor;
    public static bool IsEditorOpen => Editor != null;
    public static VehicleLaunchMenu? LaunchMenu;

    /// <summary>The vehicles of the current system, gathered again when a game is loaded.</summary>
    public static readonly List<Vehicle> VehiclesInFrame = [];

    public static void RefreshVehiclesInFrame()
    {
        VehiclesInFrame.Clear();
        foreach (var astronomical in Universe.CurrentSystem.All.AsSpan())
            if (astronomical is Vehicle vehicle) VehiclesInFrame.Add(vehicle);
    }

    /// <summary>A loaded game starts with no burn selected for editing.</summary>
    public static void OnGameLoaded() => ActiveBurn = null;

    #endregion

    #region UI state

    public static TerminalInterface TerminalInterface { get; private set; }
    public static ConsoleWindow ConsoleWindow { get; } = new();

    public static bool DrawUI = true;
    /// <summary>Set by any window drawn this frame; the camera leaves the cursor alone then.</summary>
    public static bool IsWindowOpen;
    public static bool AllowMultipleWindows = true;
    public static bool PreferX11 = true;
    public static bool ShiftDown;
    public static bool DisplayGameTime;
    public static bool EditorFlag;
    public static bool GridFlag;
    public static bool LaunchMenuFlag;
    public static bool DrawPartAxes;
    public static bool ShowPhysicsDebug;
    public static bool ShowEngineDebug;
    public static bool ShowSetOrbitDebugWindow;
    public static bool ShowFlightComputerDebug;
    public static bool ShowAudioDebug;

    public static bool IsModalOpen() => Popup.AnyOpen;
    public static GlfwCursorMode GetCursorMode() => (GlfwCursorMode)_window.GetInputMode(GlfwInputMode.Cursor);

    public static GaugeCanvas? SequenceCanvas;
    public static GaugeCanvas? GameTimeCanvas;
    public static GaugeCanvas? BurnCanvas;
    public static GaugeCanvas? CrewPortraitsCanvas;

    // The rollers the gauges' digits bind (GaugeDigitBinding.GetRoller): each one's digit count,
    // and true where its unit digit rolls on forward (counts and packed unit or time codes).
    public static DigitRoller AttitudePitch = new(3);
    public static DigitRoller AttitudeYaw = new(3);
    public static DigitRoller AttitudeRoll = new(3);
    public static DigitRoller AttitudePitchVel = new(3);
    public static DigitRoller AttitudeYawVel = new(3);
    public static DigitRoller AttitudeRollVel = new(3);
    public static DigitRoller AltitudeRoller = new(5, true);
    public static DigitRoller VelocityRoller = new(5, true);
    public static DigitRoller DeltaVRoller = new(5, true);
    public static DigitRoller ThrottleRoller = new(3);
    public static DigitRoller PropellantMassRoller = new(5, true);
    public static DigitRoller PeriapsisRoller = new(5, true);
    public static DigitRoller ApoapsisRoller = new(5, true);
    public static DigitRoller BurnDeltaVRoller = new(5, true);
    public static DigitRoller TimeToBurnRoller = new(4, true);
    public static DigitRoller StartBurnInRoller = new(4, true);
    public static DigitRoller BurnTimeRoller = new(4, true);
    public static DigitRoller TgtRelVelocityRoller = new(5, true);
    public static DigitRoller TgtRelDistanceRoller = new(5, true);
    public static DigitRoller TgtClosestDistanceRoller = new(5, true);
    public static DigitRoller TgtClosestTimeRoller = new(4, true);
    public static DigitRoller ThrustWeightRatioRoller = new(3);
    public static DigitRoller ElapsedGameTimeSecsRoller = new(2, true);
    public static DigitRoller ElapsedGameTimeMinsRoller = new(2, true);
    public static DigitRoller ElapsedGameTimeHoursRoller = new(2, true);
    public static DigitRoller ElapsedGameTimeDaysRoller = new(3, true);
    public static DigitRoller ElapsedGameTimeYearsRoller = new(3, true);
    public static DigitRoller GameSpeedRoller = new(4);
    public static DigitRoller BurnEditGameTimeRoller = new(4, true);
    public static DigitRoller BurnEditTimeToRoller = new(4, true);
    public static DigitRoller BurnEditDeltaVRoller = new(5, true);

    #endregion

    #region Input

    /// <summary>Keys ImGui lets through: the console first, then the key listeners in turn.</summary>
    public void OnKey(GlfwWindow inWindow, GlfwKey inKey, int inScanCode, GlfwKeyAction inAction, GlfwModifier inMods)
    {
        ShiftDown = (inMods & GlfwModifier.Shift) != 0;
        if (ConsoleWindow.OnKey(inWindow, inKey, inScanCode, inAction, inMods)) return;

        var keyEvent = new GlfwKeyEvent(inWindow, inAction, inKey, inMods);
        if ((GameSettings.Show && GameSettings.OnKeyAll(keyEvent)) || Popup.OnKeyAll(keyEvent)) return;
        if (Editor != null && Editor.OnKey(keyEvent)) return;
        if (ControlledVehicle != null && ControlledVehicle.OnKey(keyEvent)) return;
        if (EnumCollections.InputActions.Values.Any(action => Input.Matches(keyEvent, action) && OnGlobalAction(action, inAction))) return;
        if (GetMainCamera().OnKey(keyEvent)) return;
        GetController().OnKey(keyEvent);
    }

    /// <summary>
    /// The actions of the whole game: the escape menu, the UI, the map and camera modes, the
    /// vehicle and celestial the camera follows, the windows, the screenshot, the controlled
    /// vehicle's lights, resource window and tracks, the HUD layouts and the simulation speed.
    /// False for any other action.
    /// </summary>
    private bool OnGlobalAction(InputAction inAction, GlfwKeyAction inKeyAction)
    {
        // The escape menu toggles on the release: the controlled vehicle's burns take the press.
        if (inKeyAction != (inAction == InputAction.Cancel ? GlfwKeyAction.Release : GlfwKeyAction.Press)) return false;
        switch (inAction)
        {
            case InputAction.Cancel when !EscMenu.SubMenuOpen:
                EscMenu.Open = !EscMenu.Open;
                DefaultCategory.Log.Debug($"escape menu {(EscMenu.Open ? "opened" : "closed")}");
                break;
            case InputAction.ToggleUi: DrawUI = !DrawUI; break;
            case InputAction.ToggleEditor: VehicleEditor.Toggle(); break;
            case InputAction.ToggleMap when HoveredViewport.Mode != CameraMode.Map: HoveredViewport.SetCameraMode(CameraMode.Map); break;
            case InputAction.CameraMode: HoveredViewport.NextCameraMode(); break;
            case InputAction.CameraReferenceFrame: HoveredViewport.GetCamera().NextReferenceFrame(); break;
            case InputAction.OpenGameSettings: GameSettings.Show = true; break;
            case InputAction.ToggleFps: ProfilerUi.ToggleWindow(); break;
            case InputAction.VesselNext: Universe.SeekNextVehicle(SeekDirection.Forward); break;
            case InputAction.VesselPrevious: Universe.SeekNextVehicle(SeekDirection.Backward); break;
            case InputAction.CelestialNext: Universe.SeekNextCelestial(SeekDirection.Forward); break;
            case InputAction.CelestialPrevious: Universe.SeekNextCelestial(SeekDirection.Backward); break;
            case InputAction.ToggleThreadProfiler: ThreadProfiler.Toggle(); break;
            case InputAction.ToggleUniverseManifest: UniverseManifest.Toggle(); break;
            case InputAction.Screenshot: _screenshotCapture?.Request(1, "ui"); break;
            case InputAction.ToggleKittenRoster: KittenRosterWindow.Toggle(); break;
            case InputAction.ToggleCrewAssignment: CrewAssignmentWindow.Toggle(); break;
            case InputAction.ToggleStagingWindow: ResourceGroups.Toggle(); break;
            case InputAction.ToggleLights: ControlledVehicle?.ToggleLights(); break;
            case >= InputAction.HUDSelectLayout1 and <= InputAction.HUDSelectLayout10: LayoutSaves.SelectSlot(inAction); break;
            case InputAction.NextHUDLayout: LayoutSaves.SelectNext(); break;
            case InputAction.PreviousHUDLayout: LayoutSaves.SelectPrevious(); break;
            case InputAction.DefaultHUDLayout: LayoutSaves.SelectDefault(); break;
            case InputAction.SimSpeedIncrease or InputAction.SimSpeedDecrease or InputAction.SimSpeedDefault: InputEvents.SimSpeedBuffer.Add(new InputEvents.SimSpeedData { Action = inAction }); break;
            case InputAction.ToggleResources: ControlledVehicle?.ToggleResourceWindow(); break;
            case InputAction.ToggleGroundTracking when ControlledVehicle != null: ControlledVehicle.ShowGroundTrack = !ControlledVehicle.ShowGroundTrack; break;
            case InputAction.ToggleTargetTracking when ControlledVehicle != null: ControlledVehicle.ShowTargetTrack = !ControlledVehicle.ShowTargetTrack; break;
            default: return false;
        }
        return true;
    }

    public void OnMouseButton(GlfwWindow inWindow, GlfwMouseButton inButton, GlfwButtonAction inAction, GlfwModifier inMods)
    {
        if (Editor != null && Editor.OnMouseButton(inWindow, inButton, inAction, inMods)) return;
        if (ControlledVehicle != null && ControlledVehicle.OnMouseButton(inWindow, inButton, inAction, inMods)) return;
        // The burn menu opens on a right click that does not drag; a left click acts on the cursor's
        // target (a body or vessel), else makes a burn on the controlled vehicle's orbit under it.
        if (inButton == GlfwMouseButton.Right && inAction == GlfwButtonAction.Press) BurnContextMenu.OnRightClick();
        BurnContextMenu.TryOpen(inButton, inAction);
        if (CursorTarget.Current is IOrbiter orbiter && orbiter.OnMouseButtonOrbit(inWindow, inButton, inAction, inMods)) return;
        if (inButton == GlfwMouseButton.Left && inAction == GlfwButtonAction.Press && BurnContextMenu.TryLeftClickCreate()) return;
        HoveredViewport.GetActiveController().OnMouseButton(inWindow, inButton, inAction, inMods);
    }

    public void OnCursorPos(GlfwWindow inWindow, double2 inPos)
    {
        Cursor.SetScreenPosition(inPos);
        if (Editor != null && Editor.OnCursorPos(inWindow, inPos)) return;
        HoveredViewport.GetActiveController().OnCursorPos(inWindow, inPos);
    }

    public void OnScroll(GlfwWindow inWindow, double2 inOffset)
    {
        if (Editor != null && Editor.OnScroll(inWindow, inOffset)) return;
        HoveredViewport.GetActiveController().OnScroll(inWindow, inOffset);
    }

    #endregion

    protected override void OnFrame(double inCurrentPlayerTime, double inDtPlayer)
    {
        _playerTime = inCurrentPlayerTime;
        _playerDeltaTime = inDtPlayer;
        FrameNumber++;
        RunFrame(inDtPlayer);
    }
}
