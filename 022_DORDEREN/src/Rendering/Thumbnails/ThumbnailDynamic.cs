/*
 * Renders one selected part template into a thumbnail image and turns it a little further each
 * frame. It uses a single command buffer and fence, so at most one render is ever in flight.
 * SetSelectedPart records a request as a template plus a version number. Render first retires the
 * previous submission by polling the fence, rebuilds the part tree only when the request changed,
 * then records and submits. A retired render marks the thumbnail ready only if it still matches
 * the current request, and IsReadyFor checks exactly that. A failing fence status switches the
 * feature off for the instance and logs once.
 */
using System;
using System.Collections.Immutable;
using Ellatix.Concurrency;
using Ellatix.Logging;
using Ellatix.Numerics;

using Ellatix.ImGuiApi;
using Ellatix.VulkanApi;
using Ellatix.VulkanApi.Abstractions;
using CommunityToolkit.HighPerformance;

namespace DORDEREN.Rendering.Thumbnails;

public sealed unsafe class ThumbnailDynamic : IDisposable
{
    private readonly Renderer _renderer;
    private readonly VkCommandPool _commandPool;
    private readonly CommandBuffer _commandBuffer;
    private readonly VkFence _renderFence;
    private readonly ThumbnailRenderer _thumbnailRenderer;
    private readonly ThumbnailReference _thumbnail;
    private readonly ThumbnailPart _rootPart;
    private readonly double _thumbnailFieldOfView;
    private readonly double _thumbnailNearPlane;
    private double _spinAngle;
    private readonly ThumbnailRenderResources _renderResources;
    private PartTemplate? _requestedTemplate;
    private PartTemplate? _activeTemplate;
    private PartTemplate? _submittedTemplate;
    private PartTemplate? _readyTemplate;
    /// <summary>
    /// Each selection bumps this counter, and the active, submitted and ready stages each keep a
    /// template and version pair that is compared against it, so reselecting a template after
    /// another still counts as a new request.
    /// </summary>
    private ulong _requestVersion;
    private ulong _activeVersion;
    private ulong _submittedVersion;
    private ulong _readyVersion;
    private bool _renderInFlight;
    /// <summary>
    /// Only DisableDynamicRendering changes this, to false, after which Render returns at once and
    /// IsReadyFor always answers false.
    /// </summary>
    private bool _dynamicRenderAvailable = true;
    private bool _loggedFailure;

    public ThumbnailDynamic(Renderer inRenderer)
    {
        _renderer = inRenderer;
        var camera = ThumbnailCreator.Viewport.GetCamera();
        _thumbnailRenderer = new ThumbnailRenderer(inRenderer);
        _rootPart = new ThumbnailPart(camera);
        _thumbnail = ThumbnailCreator.CreateThumbnailReference(inRenderer, "ThumbnailDynamic.ImageView");
        _thumbnailFieldOfView = camera.GetFieldOfView();
        _thumbnailNearPlane = camera.NearPlane;
        var device = inRenderer.Device;
        _commandPool = device.CreateCommandPool(new VkCommandPoolCreateInfo
        {
            QueueFamilyIndex = inRenderer.Graphics.Family,
            Flags = VkCommandPoolCreateFlags.ResetCommandBuffer | VkCommandPoolCreateFlags.Transient
        });
        _commandBuffer = device.AllocateCommandBuffer(new VkCommandBufferAllocateInfo { CommandPool = _commandPool, Level = VkCommandBufferLevel.Primary });
        // Created signaled so the fence starts in the completed state before anything has been
        // submitted.
        _renderFence = device.CreateFence(new VkFenceCreateInfo { Flags = VkFenceCreateFlags.Signaled });
        _renderResources = new ThumbnailRenderResources(
            _renderer,
            _thumbnailRenderer.PerInstanceDataDescriptorSetLayout,
            _thumbnailRenderer.PerDrawDataDescriptorSetLayout,
            _thumbnailRenderer.Sampler,
            ThumbnailRenderer.SIZE);
    }

    /// <summary>
    /// Selecting the same template object again returns early, so the spin and readiness are kept;
    /// a different one clears readiness and restarts the spin at angle 0.
    /// </summary>
    public void SetSelectedPart(PartTemplate inTemplate)
    {
        if (ReferenceEquals(_requestedTemplate, inTemplate))
            return;

        _requestedTemplate = inTemplate;
        unchecked { _requestVersion++; }
        _readyTemplate = null;
        _readyVersion = 0;
        _spinAngle = 0.0;
    }

    /// <summary>
    /// True only when the given template is the current request and the last retired render was of
    /// that same request and version.
    /// </summary>
    public bool IsReadyFor(PartTemplate inTemplate)
    {
        return _dynamicRenderAvailable &&
               ReferenceEquals(_requestedTemplate, inTemplate) &&
               ReferenceEquals(_readyTemplate, inTemplate) &&
               _readyVersion == _requestVersion;
    }

    /// <summary>
    /// Radians added per unit of deltaTime, shared by every instance; at 0.75 one full turn takes
    /// 2π/0.75 ≈ 8.38 units.
    /// </summary>
    public static double SpinSpeed = 0.75;

    /// <summary>
    /// Once the last render has retired, renders the requested part again, turned a little further
    /// about the view's vertical axis, into the thumbnail image on its own command buffer.
    /// </summary>
    public void Render(double deltaTime)
    {
        // While the previous render is still pending, the frame is skipped rather than waiting on
        // the fence.
        if (_requestedTemplate is null || !TryRetireInFlightRender())
            return;

        // A new request rebuilds the part tree under the root.
        if (!ReferenceEquals(_activeTemplate, _requestedTemplate) || _activeVersion != _requestVersion)
        {
            ThumbnailCreator.ResetRootPart(_rootPart);
            ThumbnailCreator.AddPart(_rootPart, _requestedTemplate);
            _activeTemplate = _requestedTemplate;
            _activeVersion = _requestVersion;
        }

        // The angle wraps into one turn, for example 6.2 + 0.75·0.2 = 6.35, which becomes about
        // 0.067.
        _spinAngle = (_spinAngle + SpinSpeed * deltaTime) % (2.0 * Math.PI);
        ThumbnailCreator.MoveRootPart(_rootPart, _requestedTemplate.Thumbnail, _thumbnailFieldOfView, _thumbnailNearPlane, _spinAngle);

        // The three vectors are emptied first so draws collected for the previous frame are not
        // submitted again.
        _renderResources.DrawCommandVector.Clear();
        _renderResources.PerDrawDataVector.Clear();
        _renderResources.PerInstanceDataVector.Clear();
        ThumbnailCreator.CollectDraws(_rootPart, _renderResources);
        // A part with no draws submits nothing, leaves no render in flight and never becomes
        // ready, so every later call tries again.
        if (_renderResources.DrawCommandVector.ElementCount == 0)
            return;
        _renderResources.UpdateDescriptorSets();

        var viewport = ThumbnailCreator.Viewport;
        // Camera data for the thumbnail viewport is written before the commands that use it are
        // recorded.
        UpdateGlobalCameraData(viewport, viewport.GetCamera());
        ThumbnailCreator.BeginOneTimeRenderCommand(_renderer.Device, _commandBuffer, _renderFence, true);
        _thumbnailRenderer.RecordPartRender(_commandBuffer, _thumbnail, _renderResources, viewport, _requestedTemplate.Id);
        ThumbnailCreator.SubmitOneTimeRenderCommand(_renderer, _commandBuffer, _renderFence);

        // The submitted pair is what TryRetireInFlightRender later compares with the request, to
        // tell whether the selection changed while the GPU worked.
        _renderInFlight = true;
        _submittedTemplate = _requestedTemplate;
        _submittedVersion = _requestVersion;
    }

    /// <summary>
    /// Returns true when the command buffer is free to record. NotReady means still pending; any
    /// other non-success status disables rendering. A completed render whose request has since
    /// changed is dropped without becoming ready.
    /// </summary>
    private bool TryRetireInFlightRender()
    {
        if (!_dynamicRenderAvailable)
            return false;
        if (!_renderInFlight)
            return true;

        var fenceStatus = _renderer.Device.GetFenceStatus(_renderFence);
        if (fenceStatus == VkResult.NotReady)
            return false;
        if (fenceStatus != VkResult.Success)
        {
            DisableDynamicRendering($"Fence status was {fenceStatus}");
            return false;
        }

        _renderInFlight = false;
        if (ReferenceEquals(_submittedTemplate, _requestedTemplate) && _submittedVersion == _requestVersion)
        {
            _readyTemplate = _submittedTemplate;
            _readyVersion = _submittedVersion;
        }

        _submittedTemplate = null;
        _submittedVersion = 0;
        return true;
    }

    /// <summary>
    /// Clears every stage so nothing reports ready; only the first failure's reason is logged.
    /// </summary>
    private void DisableDynamicRendering(string inReason)
    {
        _renderInFlight = false;
        _submittedTemplate = null;
        _submittedVersion = 0;
        _activeTemplate = null;
        _activeVersion = 0;
        _readyTemplate = null;
        _readyVersion = 0;
        _dynamicRenderAvailable = false;
        if (_loggedFailure)
            return;

        _loggedFailure = true;
        Log.Warning($"Dynamic thumbnail rendering disabled. {inReason}");
    }

    /// <summary>
    /// Waits up to 1,000,000,000 ns, one second, for a pending render before resources are
    /// released. The command buffer is freed before its pool is destroyed.
    /// </summary>
    public void Dispose()
    {
        if (_renderInFlight)
        {
            var waitResult = _renderer.Device.WaitForFence(_renderFence, 1_000_000_000);
            if (waitResult != VkResult.Success)
                Log.Warning($"Dynamic thumbnail dispose fence wait failed/timed out: {waitResult}");
        }

        _renderResources.Dispose();
        _rootPart.Dispose();
        _thumbnail.Dispose();
        _thumbnailRenderer.Dispose();
        _renderer.Device.DestroyFence(_renderFence);
        _renderer.Device.FreeCommandBuffers(_commandPool, _commandBuffer);
        _renderer.Device.DestroyCommandPool(_commandPool);
    }

    public ImTextureRef GetOrCreateImGuiTexture(VkSampler inSampler)
    {
        return _thumbnail.GetOrCreateImGuiTexture(inSampler);
    }

    /// <summary>
    /// Writes the camera block for the viewport's index in place through a ref, including the two
    /// matrix inverses. With an integer zero height the aspect division gives infinity or NaN
    /// rather than throwing.
    /// </summary>
    public static void UpdateGlobalCameraData(Viewport inViewport, Camera inCamera)
    {
        var (screenWidth, screenHeight) = inCamera.FramebufferSize;
        float4x4.Invert(inCamera.MVP.view, out var inverseView);
        float4x4.Invert(inCamera.MVP.projection, out var inverseProjection);

        ref var ubo = ref GlobalShaderBindings.CameraData(inViewport.Index);
        ubo.View = inCamera.MVP.view;
        ubo.Projection = inCamera.MVP.projection;
        ubo.ViewProjection = inCamera.MVP.viewProjection;
        ubo.InverseView = inverseView;
        ubo.InverseProjection = inverseProjection;
        ubo.ScreenWidth = screenWidth;
        ubo.ScreenHeight = screenHeight;
        ubo.AspectRatio = (float)screenWidth / screenHeight;
        // A w of 1 marks the position as a point.
        ubo.CameraPosition = new float4(float3.Pack(inCamera.PositionEcl), 1.0f);
    }
}
