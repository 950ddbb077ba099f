using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// A game viewport: a view of the world through a base camera and a map camera, driven by one
/// controller per camera mode. The main viewport fills the window; secondary ones show their own
/// render surface in an ImGui window.
/// </summary>
public class Viewport : ViewportBase, IGameViewport, IGameViewportLifecycle
{
    private const CameraMode DEFAULT_MODE = CameraMode.Orbit;

    internal Viewport(ViewportCreationContext inContext, Camera inCamera, Camera inMapCamera, int2 inSize, ViewportType inType, ViewportOptionFlags inOptionFlags)
        : base(inContext, inType, inOptionFlags)
    {
        ValidateSize(inSize);
        Size = inSize;
        BaseCamera = inCamera;
        MapCamera = inMapCamera;
        FlyController = new FlyController(inCamera);
        OrbitController = new OrbitController(inCamera);
        MapController = new MapController(inMapCamera, "Map");
        IvaController = new IVAController(inCamera, "IVA");
        FixedController = new FixedController(inCamera);
        // A character portrait's camera is placed by its owner (the crew portrait panel).
        Mode = inType == ViewportType.CharacterPortrait ? CameraMode.Fixed : DEFAULT_MODE;
        SetResizeAllowed(true);
        // The main viewport is the window's scene and always shown; secondaries open hidden.
        SetVisible(inType == ViewportType.Main);
    }

    public override int2 Size { get; protected set; }

    public override int2 PendingSize { get; protected set; }

    /// <summary>
    /// Slot of this viewport in per-viewport GPU arrays and dynamic offsets.
    /// </summary>
    public int Index => ShaderSlot;

    public Camera BaseCamera { get; }

    public Camera MapCamera { get; }

    public FlyController FlyController { get; }

    public OrbitController OrbitController { get; }

    public MapController MapController { get; }

    public IVAController IvaController { get; }

    public FixedController FixedController { get; }

    public ViewportPartPicker PartPicker { get; } = new();

    public BiomeSoundController BiomeSoundController { get; } = new();

    /// <summary>
    /// Nearest part under the cursor among the objects drawn in this viewport this frame, and its
    /// distance along the cursor ray; reset at the start of each frame.
    /// </summary>
    public Part? ClosestHoveredPart { get; set; }

    public double ClosestHoveredPartDistance { get; set; } = double.MaxValue;

    public bool Hovered => State.HasAll(ViewportStateFlags.Hovered);

    public bool MenuBarInUse => State.HasAll(ViewportStateFlags.MenuBarInUse);

    public uint ImGuiId { get; set; }

    /// <summary>
    /// 1 while the view is inside a vehicle, for the environment sound's muffling.
    /// </summary>
    public float IvaAudio => this.RendersInterior() ? 1f : 0f;

    public override Camera GetCamera() => Mode == CameraMode.Map ? MapCamera : BaseCamera;

    public Controller GetActiveController() => Mode switch
    {
        CameraMode.Free => FlyController,
        CameraMode.Map => MapController,
        CameraMode.IVA => IvaController,
        CameraMode.Fixed => FixedController,
        _ => OrbitController,
    };

    public void SetCameraMode(CameraMode inMode)
    {
        if (inMode == Mode)
        {
            return;
        }

        var lastMode = Mode;
        GetActiveController().OnSwitchOff(inMode);
        Mode = inMode;
        // The new controller may switch on to yet another mode (IVA without a seat does).
        GetActiveController().OnSwitchOn(lastMode);
    }

    /// <summary>
    /// Steps through the modes the camera-mode key cycles: orbit, free, IVA. Map and fixed are
    /// entered by their own actions and leave to orbit. Returns whether the mode changed.
    /// </summary>
    public bool NextCameraMode()
    {
        var lastMode = Mode;
        SetCameraMode(Mode switch
        {
            CameraMode.Orbit => CameraMode.Free,
            CameraMode.Free => CameraMode.IVA,
            _ => CameraMode.Orbit,
        });
        return Mode != lastMode;
    }

    public void SetName(string inName) => Name = inName;

    public override void OnFrame(double inDeltaTime)
    {
        ClosestHoveredPart = null;
        ClosestHoveredPartDistance = double.MaxValue;
        PartPicker.Reset();

        GetActiveController().OnFrame(this, inDeltaTime);
        GetCamera().OnFrame(inDeltaTime);
        if (this.HasAll(ViewportOptionFlags.HasAudio))
        {
            BiomeSoundController.HandleEnvironmentSound(GetCamera(), IvaAudio);
        }
    }

    /// <summary>
    /// Shows a secondary viewport's image in a window of its name, sized to the window; closing the
    /// window hides the viewport. The main viewport is the window's background and draws nothing.
    /// </summary>
    public void DrawImGui()
    {
        if (!Visible || this.IsMain())
        {
            return;
        }

        bool open = true;
        if (ImGui.Begin(Name, ref open, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse))
        {
            float2 available = ImGui.GetContentRegionAvail();
            RequestResize(new int2((int)available.X, (int)available.Y));
            ImGui.Image(ImGuiTexture, available);
            SetHovered(ImGui.IsItemHovered());
            GetActiveController().OnDrawUi(this);
        }

        ImGui.End();
        if (!open)
        {
            SetVisible(false);
        }
    }

    public void ResetToDefaults()
    {
        SetCameraMode(DEFAULT_MODE);
        OptionFlags = DefaultOptionFlags;
        LightMode = DefaultLightMode;
        Name = $"{Type.ToString()} Viewport {Id.Value}";
        State = ViewportEx.Set(State, ViewportStateFlags.Hovered | ViewportStateFlags.MenuBarInUse | ViewportStateFlags.InsideVehicle, false);
        SetResizeAllowed(true);
        FixedController.DockingConnector = null;
        PartPicker.Reset();
    }

    public void SetHovered(bool inValue)
        => State = ViewportEx.Set(State, ViewportStateFlags.Hovered, inValue);

    public void SetMenuBarInUse(bool inValue)
        => State = ViewportEx.Set(State, ViewportStateFlags.MenuBarInUse, inValue);

    protected override void ApplyResize(int2 inNewSize, VkSampleCountFlags inSamples)
    {
        ValidateSize(inNewSize);
        if (inNewSize != Size)
        {
            Size = inNewSize;
            BaseCamera.Resize(inNewSize);
            MapCamera.Resize(inNewSize);
        }

        PendingSize = int2.Zero;
        ResizeRenderTargets(inNewSize, inSamples);
    }
}
