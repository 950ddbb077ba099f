using System;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using Ellatix.ImGuiApi;
using RenderCore;
using ImGuiController = DORDEREN.ImGuiBackend;

namespace DORDEREN.Rendering;

/// <summary>
/// Owns one viewport's scene-resolution pair: the offscreen target that
/// the scene renderer draws into and the main target that exposes a
/// color image for ImGui display. A surface either builds its own
/// targets or shares an offscreen target owned elsewhere.
/// </summary>
internal sealed class ViewportRenderSurface : IDisposable
{
    /// <summary>
    /// Sentinel for "no ImGui texture registered". Unregistering checks this value, so it must
    /// never equal a real image generation.
    /// </summary>
    private const int NOT_REGISTERED = -1;

    private readonly Core.Renderer _renderer;
    private readonly VkSampler _sampler;

    private RenderTarget? _offscreenTarget;
    private RenderTarget? _mainTarget;
    private ImTextureRef _imguiTexture;
    private int _imguiTextureGeneration = NOT_REGISTERED;
    private SurfaceState _state;

    /// <summary>
    /// Constructs the surface holder. Resources are allocated by
    /// `BuildOwned` or adopted by `AttachShared`; neither happens here.
    /// </summary>
    /// <param name="inRenderer">Renderer used to construct owned targets and pass info.</param>
    /// <param name="inSampler">Sampler bound to the ImGui display texture.</param>
    public ViewportRenderSurface(Core.Renderer inRenderer, VkSampler inSampler)
    {
        _renderer = inRenderer;
        _sampler = inSampler;
    }

    /// <summary>
    /// Offscreen target the scene renderer draws into and samples as the
    /// displayed view. Throws before the surface is initialized.
    /// </summary>
    public RenderTarget OffscreenTarget
    {
        get
        {
            EnsureInitialized();
            return _offscreenTarget!;
        }
    }

    /// <summary>
    /// Target whose color image backs the ImGui display texture. Throws
    /// before the surface is initialized.
    /// </summary>
    public RenderTarget MainTarget
    {
        get
        {
            EnsureInitialized();
            return _mainTarget!;
        }
    }

    /// <summary>
    /// Pass info used for compositing: the main target when one exists,
    /// otherwise the renderer.
    /// </summary>
    public IRenderPassInfo CompositeTarget
    {
        get
        {
            EnsureInitialized();
            IRenderPassInfo? target = _mainTarget;
            // A shared surface has no main target, so compositing falls back to the renderer.
            return target ?? _renderer;
        }
    }

    /// <summary>
    /// Immediate-mode texture handle for the main target's color image.
    /// </summary>
    public ImTextureRef ImGuiTexture
    {
        get
        {
            EnsureInitialized();
            return _imguiTexture;
        }
    }

    /// <summary>
    /// Adopts an already-resolved offscreen target owned elsewhere instead
    /// of building one. Shared surfaces never own or free the target.
    /// </summary>
    /// <param name="inOffscreenTarget">Resolved offscreen target owned by another viewport entry.</param>
    /// <exception cref="ArgumentNullException">Throws when <paramref name="inOffscreenTarget"/> is null.</exception>
    /// <exception cref="ObjectDisposedException">Throws after `Dispose`.</exception>
    /// <exception cref="InvalidOperationException">Throws when owned storage was already built.</exception>
    public void AttachShared(RenderTarget inOffscreenTarget)
    {
        ArgumentNullException.ThrowIfNull(inOffscreenTarget);
        // The disposed check comes before the Owned check, so a disposed surface reports
        // ObjectDisposedException. Attaching again to an already shared surface is allowed and
        // replaces the target.
        ObjectDisposedException.ThrowIf(_state == SurfaceState.Disposed, this);
        if (_state == SurfaceState.Owned)
        {
            throw new InvalidOperationException("An owned viewport render surface cannot attach a shared target.");
        }

        _offscreenTarget = inOffscreenTarget;
        _state = SurfaceState.Shared;
    }

    /// <summary>
    /// Builds owned offscreen and main targets at the requested extent and
    /// registers the ImGui sampler binding for the main target.
    /// </summary>
    /// <param name="inDebugName">Prefix used for both target debug names; must be nonblank.</param>
    /// <param name="inSize">Initial extent in pixels; both components must be positive.</param>
    /// <param name="inSamples">Multisample count for the offscreen target; main target is single-sampled.</param>
    /// <exception cref="ArgumentException">Throws when <paramref name="inDebugName"/> is null or whitespace.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Throws when <paramref name="inSize"/> has a non-positive component.</exception>
    /// <exception cref="ObjectDisposedException">Throws after `Dispose`.</exception>
    /// <exception cref="InvalidOperationException">Throws when the surface was already initialized.</exception>
    public void BuildOwned(string inDebugName, int2 inSize, VkSampleCountFlags inSamples)
    {
        EnsureCanInitialize();
        if (string.IsNullOrWhiteSpace(inDebugName))
        {
            throw new ArgumentException("A render-surface debug name is required.", nameof(inDebugName));
        }

        if (inSize.X <= 0 || inSize.Y <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inSize), inSize, "Viewport dimensions must both be positive.");
        }

        // The state is set before allocation so that the catch's Dispose treats partly built
        // targets as owned and frees them.
        _state = SurfaceState.Owned;
        try
        {
            VkFormat colorFormat = Program.Instance.ColorFormat;
            var extent = new VkExtent2D(inSize.X, inSize.Y);
            _offscreenTarget = new RenderTarget(
                _renderer,
                inDebugName + " Offscreen Target",
                extent,
                colorFormat,
                _renderer.DepthFormat,
                1,
                inSamples);
            _mainTarget = new RenderTarget(
                _renderer,
                inDebugName + " Main Target",
                extent,
                colorFormat,
                VkFormat.Undefined,
                1,
                VkSampleCountFlags.Count1);
            // Registration comes last, because it reads the main target's color image, which must
            // exist by then.
            RegisterImGuiTexture();
        }
        catch
        {
            // Dispose moves the surface to Disposed, so a failed build cannot be retried on the
            // same instance.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the owned targets at the new size and refreshes the ImGui
    /// display texture when needed. Shared surfaces no-op.
    /// </summary>
    /// <param name="inNewSize">Target extent; must have positive components.</param>
    /// <param name="inSamples">Multisample count; ignored for shared surfaces.</param>
    /// <exception cref="ArgumentOutOfRangeException">Throws when <paramref name="inNewSize"/> has a non-positive component.</exception>
    /// <exception cref="ObjectDisposedException">Throws after `Dispose`.</exception>
    /// <exception cref="InvalidOperationException">Throws when the surface was not initialized.</exception>
    public void ResizeOwned(int2 inNewSize, VkSampleCountFlags inSamples)
    {
        EnsureInitialized();
        // A shared surface does not own its offscreen target, so resizing is left to whoever owns
        // it.
        if (_state == SurfaceState.Shared)
        {
            return;
        }

        if (inNewSize.X <= 0 || inNewSize.Y <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inNewSize), inNewSize, "Viewport dimensions must both be positive.");
        }

        _offscreenTarget!.Rebuild(inNewSize.X, inNewSize.Y, inSamples);
        _mainTarget!.Rebuild(inNewSize.X, inNewSize.Y);
        // A rebuild may replace the color image. The ImGui binding is renewed only when the image
        // generation changed.
        RefreshImGuiTexture();
    }

    /// <summary>
    /// Unbinds ImGui, frees owned targets, and leaves the surface throwing
    /// `ObjectDisposedException` on subsequent reads. Shared surfaces drop
    /// their reference only.
    /// </summary>
    /// <remarks>Idempotent.</remarks>
    public void Dispose()
    {
        if (_state == SurfaceState.Disposed)
        {
            return;
        }

        bool ownsTargets = _state == SurfaceState.Owned;
        // The state is marked Disposed before releasing anything, so a repeat call returns early
        // even if a release throws.
        _state = SurfaceState.Disposed;
        // The ImGui binding is released before the image it references is freed.
        UnregisterImGuiTexture();
        if (ownsTargets)
        {
            _mainTarget?.Dispose();
            _offscreenTarget?.Dispose();
        }

        _mainTarget = null;
        _offscreenTarget = null;
    }

    /// <summary>
    /// Binds the main target's color image to the sampler as an ImGui
    /// texture and records the image generation it was registered for.
    /// </summary>
    private void RegisterImGuiTexture()
    {
        RenderImage mainImage = _mainTarget!.ColorImage;
        _imguiTexture = ImGuiController.Vulkan.AddTexture(_sampler, mainImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        // Recording the generation lets a later refresh detect a replaced image and re-register.
        _imguiTextureGeneration = mainImage.Generation;
    }

    /// <summary>
    /// Releases the ImGui display texture registration if one is open.
    /// </summary>
    private void UnregisterImGuiTexture()
    {
        if (_imguiTextureGeneration == NOT_REGISTERED)
        {
            return;
        }

        ImGuiController.Vulkan.RemoveTexture(_imguiTexture);
        _imguiTexture = default;
        _imguiTextureGeneration = NOT_REGISTERED;
    }

    /// <summary>
    /// Re-registers the ImGui display texture when the main color image's
    /// generation changed.
    /// </summary>
    private void RefreshImGuiTexture()
    {
        if (_imguiTextureGeneration == _mainTarget!.ColorImage.Generation)
        {
            return;
        }

        UnregisterImGuiTexture();
        RegisterImGuiTexture();
    }

    /// <summary>
    /// Guard that initialization methods call before mutating storage; refuses
    /// to run after `Dispose` or against an already-initialized surface.
    /// </summary>
    private void EnsureCanInitialize()
    {
        ObjectDisposedException.ThrowIf(_state == SurfaceState.Disposed, this);
        if (_state != SurfaceState.Uninitialized)
        {
            throw new InvalidOperationException("Viewport render surface has already been initialized.");
        }
    }

    /// <summary>
    /// Guard that public read paths call before returning owned resources;
    /// refuses to run after `Dispose` or before any initialization.
    /// </summary>
    private void EnsureInitialized()
    {
        ObjectDisposedException.ThrowIf(_state == SurfaceState.Disposed, this);
        if (_state == SurfaceState.Uninitialized)
        {
            throw new InvalidOperationException("Viewport render surface has not been initialized.");
        }
    }

    /// <summary>
    /// Lifecycle states for one surface, used by the guards to reject calls
    /// that would mutate storage in the wrong state.
    /// </summary>
    private enum SurfaceState
    {
        Uninitialized = 0,
        Shared = 1,
        Owned = 2,
        Disposed = 3,
    }
}
