using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;
using DORDEREN.Rendering;
using Ellatix.Numerics;
using Ellatix.VulkanApi.Abstractions;
using Core;
using RenderCore;

namespace DORDEREN;

/// <summary>
/// Storage and resize/render-target lifecycle shared by every viewport. Scene dispatch lives in concrete composition passes.
/// OnFrame is where per-frame work for the viewport happens.
/// 
/// Viewport also manages render targets. A Viewport owns a render surface (the off screen color surface, the main
/// target and the composite target) and exposes it to ImGui as a texture.
/// </summary>
public abstract class ViewportBase : IViewport, IDisposable, IViewportLifecycle
{
    protected readonly ViewportOptionFlags DefaultOptionFlags;
    protected readonly ViewportLightMode DefaultLightMode;
    private readonly ViewportRenderSurface _renderSurface;
    private bool _disposed;

    public abstract Camera GetCamera();

    public ViewportId Id { get; protected set; }

    public int ShaderSlot { get; protected set; }

    public string Name { get; protected set; }

    public ViewportType Type { get; protected set; }

    public ViewportOptionFlags OptionFlags { get; protected set; }

    public ViewportStateFlags State { get; protected set; }
    public ViewportLightMode LightMode { get; protected set; }

    public abstract int2 Size { get; protected set; }

    public abstract int2 PendingSize { get; protected set; }
    /// <summary>
    /// True only when the Visible bit is set. Set keeps the other state bits.
    /// </summary>
    public bool Visible => ViewportEx.HasAll(State, ViewportStateFlags.Visible);
    public void SetVisible(bool inValue)
        => State = ViewportEx.Set(State, ViewportStateFlags.Visible, inValue);
    public void SetInsideVehicle(bool inValue)
        => State = ViewportEx.Set(State, ViewportStateFlags.InsideVehicle, inValue);

    public CameraMode Mode { get; protected set; }

    public RenderTarget OffscreenTarget => _renderSurface.OffscreenTarget;

    public RenderTarget MainTarget => _renderSurface.MainTarget;
    public IRenderPassInfo CompositeTarget => _renderSurface.CompositeTarget;

    public ImTextureRef ImGuiTexture => _renderSurface.ImGuiTexture;

    public int Width => Size.X;
    public int Height => Size.Y;
    public bool RequestResize(int2 inNewSize)
    {
        // Rejects a resize while resizing is disallowed, when either dimension is zero or
        // negative, or when nothing changes. It only records the size, which ApplyResize applies
        // later.
        if (!AllowResize || inNewSize.X <= 0 || inNewSize.Y <= 0 || inNewSize == Size)
        {
            return false;
        }

        PendingSize = inNewSize;
        return true;
    }

    /// <summary>
    /// The explicit implementation lets only lifecycle callers reach the protected ApplyResize.
    /// </summary>
    void IViewportLifecycle.ApplyResize(int2 inNewSize, VkSampleCountFlags inSamples)
        => ApplyResize(inNewSize, inSamples);

    public bool AllowResize { get; private set; }

    public void SetResizeAllowed(bool inValue)
        => AllowResize = inValue;

    /// <summary>
    /// Position of the viewport relative to its parent surface.
    /// </summary>
    public float2 Position { get; protected set; }

    /// <summary>
    /// Moves the viewport to <paramref name="inPosition"/>, relative to its parent.
    /// </summary>
    public void SetPosition(float2 inPosition)
        => Position = inPosition;

    void IViewportLifecycle.AttachSharedTargets(RenderTarget inOffscreenTarget)
        => _renderSurface.AttachShared(inOffscreenTarget);
    protected abstract void ApplyResize(int2 inNewSize, VkSampleCountFlags inSamples);

    public abstract void OnFrame(double inDeltaTime);

    // The context supplies the id and the shader slot. The light mode falls out of the type's default.
    protected ViewportBase(ViewportCreationContext inContext, ViewportType inType, ViewportOptionFlags inOptionFlags)
    {
        // Throws before any field or render surface is created.
        if (!inContext.IsValid)
        {
            throw new ArgumentException("Viewport creation context is invalid", nameof(inContext));
        }

        Id = inContext.Id;
        ShaderSlot = inContext.ShaderSlot;
        Type = inType;
        DefaultOptionFlags = inOptionFlags;
        // OptionFlags and LightMode start as copies of these defaults.
        DefaultLightMode = ViewportPresets.LightModeFor(inType);

        OptionFlags = DefaultOptionFlags;
        LightMode = DefaultLightMode;
        _renderSurface = new(inContext.Renderer, inContext.ImGuiSampler);

        // For example, type Main with Id.Value 3 gives "Main Viewport 3".
        Name = $"{Type.ToString()} Viewport {Id.Value}";
    }

    protected virtual string RenderTargetDebugName => Type.ToString();

    internal void InitializeOwnedRenderSurface()
        => OnInitializeRenderSurface();

    /// <summary>
    /// Lifecycle seam for viewport types that own offscreen render targets.
    /// </summary>
    protected virtual void OnInitializeRenderSurface()
        => BuildRenderTargets(RenderTargetDebugName);

    protected void BuildRenderTargets(string inDebugName)
    {
        // Built at the current Size, so Size must be set first. The thumbnail sets it in its
        // constructor.
        _renderSurface.BuildOwned(inDebugName, Size, GameSettings.GetSampleCount());
    }

    /// <summary>
    /// Resize the owned off screen target when a viewport uses one.
    /// </summary>
    protected void ResizeRenderTargets(int2 inNewSize, VkSampleCountFlags inSamples)
    {
        _renderSurface.ResizeOwned(inNewSize, inSamples);
    }

    public virtual void Dispose()
    {
        // Repeated calls return here. The flag is set before unregistering and disposing the
        // surface.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ViewportRegistry.Unregister(this);
        _renderSurface.Dispose();
    }

    protected static void ValidateSize(int2 inSize)
    {
        // Both dimensions must be positive. A zero width alone throws.
        if (inSize.X <= 0 || inSize.Y <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inSize), inSize, "Viewport dimensions must both be positive.");
        }
    }
}
