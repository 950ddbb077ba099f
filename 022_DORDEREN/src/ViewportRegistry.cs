using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellatix.Collections;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

public static class ViewportRegistry
{
    public const int MAIN_VIEWPORTS = 1;

    public const int PART_THUMBNAIL_VIEWPORTS = 1;
    public const int MAX_VIEWPORTS = 8;

    // Secondary viewports must be leased or claimed. The main game viewport and transient
    // thumbnail surfaces are never handed out by the secondary-viewport API.
    public static ReadOnlySpan<IViewport> Views => _views;

    private static readonly Dictionary<ViewportId, IViewport> AllViewports = [];
    private static readonly FreeListIndexPool ShaderIndexPool = new(MAX_VIEWPORTS);
    private static readonly IViewport[] DisposalBuffer = new IViewport[MAX_VIEWPORTS];
    private static readonly HashSet<ViewportId> RegisteredViewports = [];
    private static readonly HashSet<ViewportId> LeasedSecondaryViewports = [];
    private static readonly Dictionary<IViewportOwner, IGameViewport> OwnedSecondaryViewports = new(ReferenceEqualityComparer.Instance);
    private static bool _allocationSealed;
    private static bool _registerReleasedSlot;
    private static Core.Renderer? _creationRenderer;
    private static VkSampler _creationSampler;
    private static IGameViewport? _mainViewport;
    private static IViewport[] _views = [];

    internal static ViewportAllocation Allocate()
    {
        // After sealing, new viewports cannot be created. Callers must reuse existing secondaries,
        // and only DisposeAll clears the seal.
        if (_allocationSealed)
        {
            throw new InvalidOperationException("[ViewportRegistry] Allocation is sealed. Claim a spare secondary viewport with TryOpenSecondaryViewport or TryClaimSecondaryViewport instead.");
        }

        // Slots are capped at MAX_VIEWPORTS, 8. With one main and one thumbnail viewport, at most
        // 6 are left for secondaries.
        if (!ShaderIndexPool.TryAdd(out var shaderSlot))
        {
            throw new InvalidOperationException($"[ViewportRegistry] Exceeded MAX_VIEWPORTS ({MAX_VIEWPORTS})");
        }

        // Ids start at 1 and only go up until DisposeAll resets them. This keeps 0 free for
        // ViewportId.None, which IsValid rejects.
        var viewportId = new ViewportId(_nextViewportId++);
        _registerReleasedSlot = false;
        return new ViewportAllocation(viewportId, shaderSlot);
    }

    internal static void CancelAllocation(ViewportAllocation inAllocation)
    {
        // Once a viewport is registered, its shader slot belongs to Unregister. Removing it here
        // as well would free the slot twice.
        if (RegisteredViewports.Contains(inAllocation.Id))
        {
            return;
        }

        ShaderIndexPool.Remove(inAllocation.ShaderSlot);
    }

    internal static void SealAllocation()
    {
        _allocationSealed = true;
    }

    public static IGameViewport MainViewport =>
        _mainViewport
        ?? throw new InvalidOperationException("[ViewportRegistry] Main viewport is not set yet.");

    /// <summary>
    /// True if the camera is the main viewport's base camera or its map camera.
    /// Cameras owned by other viewports return false.
    /// </summary>
    public static bool IsMainCamera(Camera inCamera)
    {
        var main = _mainViewport;
        return main is not null && (ReferenceEquals(inCamera, main.BaseCamera) || ReferenceEquals(inCamera, main.MapCamera));
    }

    public static ReadOnlySpan<IGameViewport> GameViews => _gameViews;
    private static IGameViewport[] _gameViews = [];

    // Viewport construction is split across allocation, attachment, and registration.
    // If any stage fails, cancel the reserved shader slot or dispose the viewport before
    // rethrowing so partial state never stays locked in the registry.
    internal static Viewport CreateGameViewport(
        Core.Renderer inRenderer,
        Camera inCamera,
        Camera inMapCamera,
        int2 inSize,
        VkSampler inViewportSampler,
        ViewportType inType,
        ViewportOptionFlags inOptionFlags)
    {
        // Only one main viewport may exist. The check runs before any allocation so that the
        // rejection leaves no partial state behind.
        if (inType == ViewportType.Main && _mainViewport is not null)
        {
            throw new InvalidOperationException("[ViewportRegistry] Main viewport is already set.");
        }

        // This runs before Allocate, so a rejected renderer/sampler pair never takes up a shader
        // slot.
        ConfigureCreationResources(inRenderer, inViewportSampler);
        var lAllocation = Allocate();
        var lCreationContext = new ViewportCreationContext(
            lAllocation,
            inRenderer,
            inViewportSampler);

        Viewport? lViewport = null;
        var lRegistered = false;
        try
        {
            lViewport = new Viewport(
                lCreationContext,
                inCamera,
                inMapCamera,
                inSize,
                inType,
                inOptionFlags);
            // The main viewport skips InitializeOwnedRenderSurface here. Every other type sets up
            // its own render surface before it is registered.
            if (inType != ViewportType.Main)
            {
                lViewport.InitializeOwnedRenderSurface();
            }
            Register(lViewport);
            lRegistered = true;
            // _mainViewport is assigned only after registration succeeds. A failed main creation
            // therefore leaves MainViewport unset.
            if (inType == ViewportType.Main)
            {
                _mainViewport = lViewport;
            }

            return lViewport;
        }
        catch
        {
            lViewport?.Dispose();
            // After Register succeeds, Dispose leads to Unregister, which frees the slot.
            // CancelAllocation is only needed while the slot is still owned by the allocation.
            if (!lRegistered && !_registerReleasedSlot)
            {
                CancelAllocation(lAllocation);
            }

            throw;
        }
    }

    // Part icons use a small internal viewport that is not a secondary game viewport.
    // Creating it directly avoids burning thumbnail capacity from the game's normal
    // viewport pool while still using the shared viewport construction path.
    internal static PartThumbnailViewport CreatePartThumbnailViewport(
        Core.Renderer inRenderer,
        ViewportOptionFlags inOptionFlags,
        VkSampler inImGuiSampler)
    {
        ConfigureCreationResources(inRenderer, inImGuiSampler);
        var lAllocation = Allocate();
        var lCreationContext = new ViewportCreationContext(
            lAllocation,
            inRenderer,
            inImGuiSampler);

        PartThumbnailViewport? lViewport = null;
        var lRegistered = false;
        try
        {
            lViewport = new PartThumbnailViewport(
                lCreationContext,
                inOptionFlags);
            lViewport.InitializeOwnedRenderSurface();
            Register(lViewport);
            lRegistered = true;

            return lViewport;
        }
        catch
        {
            lViewport?.Dispose();
            if (!lRegistered && !_registerReleasedSlot)
            {
                CancelAllocation(lAllocation);
            }

            throw;
        }
    }

    // Creation resources are global for the registry lifetime. Keep the first renderer/sampler
    // pair and reject a mismatched pair instead of silently creating resources against a stale
    // reference.
    private static void ConfigureCreationResources(Core.Renderer inRenderer, VkSampler inSampler)
    {
        if (_creationRenderer is not null)
        {
            // Calling again with the same renderer and sampler is allowed and changes nothing.
            // Only a different pair throws, and that happens before any shader slot is reserved.
            if (!ReferenceEquals(_creationRenderer, inRenderer) ||
                !_creationSampler.Equals(inSampler))
            {
                throw new InvalidOperationException("[ViewportRegistry] Viewport creation resources have already been set.");
            }
        }

        _creationRenderer = inRenderer;
        _creationSampler = inSampler;
    }

    // TryOpenSecondaryViewport is an anonymous lease. The caller owns releasing the returned
    // viewport, which ReleaseSecondaryViewport resets back to defaults and returns to the pool.
    public static bool TryOpenSecondaryViewport([NotNullWhen(true)] out IGameViewport? outViewport) =>
        TryLeaseSecondaryViewport(out outViewport);

    // TryClaimSecondaryViewport is for callers with an identity that can be passed back to
    // ReleaseSecondaryViewport. If that owner already has an available claim, return the existing
    // viewport instead of consuming another pool slot.
    public static bool TryClaimSecondaryViewport(IViewportOwner inOwner, [NotNullWhen(true)] out IGameViewport? outViewport)
    {
        ArgumentNullException.ThrowIfNull(inOwner);
        // A repeat claim by the same owner returns the same viewport and uses no extra slot.
        // Owners are matched by reference, not by Equals.
        if (OwnedSecondaryViewports.TryGetValue(inOwner, out outViewport))
        {
            return true;
        }

        if (!TryLeaseSecondaryViewport(out outViewport))
        {
            return false;
        }

        OwnedSecondaryViewports.Add(inOwner, outViewport);
        return true;
    }

    /// <summary>
    /// This counts only secondaries that already exist. The registry creates no new viewport when
    /// the count reaches zero, and leasing then returns false.
    /// </summary>
    public static int AvailableSecondaryCount =>
        _gameViews.Count(viewport => viewport.Is(ViewportType.Secondary) && !LeasedSecondaryViewports.Contains(viewport.Id));

    private static bool TryLeaseSecondaryViewport([NotNullWhen(true)] out IGameViewport? outViewport)
    {
        foreach (var lViewport in _gameViews)
        {
            // Main and thumbnail viewports are only in _gameViews when they are IGameViewport. The
            // type check keeps them from ever being leased.
            if (!lViewport.Is(ViewportType.Secondary)
                || LeasedSecondaryViewports.Contains(lViewport.Id))
            {
                continue;
            }

            // Secondary viewport leases expose transient sampled objects through the shared
            // game layout. Clear them on lease as well as release so stale destroyed handles
            // cannot leak into a newly opened viewport if a release path is missed.
            ((IGameViewportLifecycle)lViewport).ResetToDefaults();
            LeasedSecondaryViewports.Add(lViewport.Id);
            outViewport = lViewport;
            return true;
        }

        outViewport = null;
        return false;
    }

    // Release by owner for viewports acquired through TryClaimSecondaryViewport; an owner without
    // an acquired viewport is ignored
    public static void ReleaseSecondaryViewport(IViewportOwner inOwner)
    {
        ArgumentNullException.ThrowIfNull(inOwner);
        if (!OwnedSecondaryViewports.Remove(inOwner, out var lViewport))
        {
            return;
        }

        ReleaseSecondaryViewport(lViewport);
    }

    // Release by viewport for callers that acquired one without an owner handle
    // (TryOpenSecondaryViewport). A claimed viewport is released by its owner, and viewports that
    // are not acquired secondaries are ignored
    public static void ReleaseSecondaryViewport(IGameViewport inViewport)
    {
        ArgumentNullException.ThrowIfNull(inViewport);
        // Viewports that are not secondary, or not currently leased, return before any reset.
        // Releasing twice therefore does nothing the second time.
        if (!inViewport.Is(ViewportType.Secondary)
            || !LeasedSecondaryViewports.Remove(inViewport.Id))
        {
            return;
        }

        inViewport.SetVisible(false);
        ((IGameViewportLifecycle)inViewport).ResetToDefaults();

        // Drop any owner claim still pointing at this viewport, so an ownerless release of a
        // claimed viewport does not leave ReleaseSecondaryViewport(owner) able to resurrect the
        // defaulted viewport
        IViewportOwner? lOwner = null;
        // This is a linear scan, which is fine because the pool never holds more than
        // MAX_VIEWPORTS entries.
        foreach (var lEntry in OwnedSecondaryViewports)
        {
            if (ReferenceEquals(lEntry.Value, inViewport))
            {
                lOwner = lEntry.Key;
                break;
            }
        }

        if (lOwner is not null)
        {
            OwnedSecondaryViewports.Remove(lOwner);
        }
    }

    // Look up the secondary viewport still held by a claim. Returns false if the owner has no
    // outstanding claim, or if the viewport was revoked (DisposeAll or Unregister)
    public static bool TryGetOwned(IViewportOwner? inOwner, [NotNullWhen(true)] out IGameViewport? outViewport)
    {
        if (inOwner is null)
        {
            outViewport = null;
            return false;
        }

        return OwnedSecondaryViewports.TryGetValue(inOwner, out outViewport);
    }

    public static event Action<IViewport>? ViewportRegistered;
    public static event Action<IViewport>? ViewportUnregistered;

    internal static void Register(IViewport inViewport)
    {
        try
        {
            AllViewports.Add(inViewport.Id, inViewport);
            if (inViewport is IGameViewport lGameViewport)
            {
                AllGameViewports.Add(inViewport.Id, lGameViewport);
            }

            // RegisteredViewports is updated last in this block. If either Add throws, such as for
            // a duplicate id, the rollback below removes whatever was added.
            RegisteredViewports.Add(inViewport.Id);
            RefreshSnapshots();
        }
        catch
        {
            // Roll back registry state if adding or the snapshot refresh fails
            RegisteredViewports.Remove(inViewport.Id);
            AllGameViewports.Remove(inViewport.Id);
            AllViewports.Remove(inViewport.Id);
            RefreshSnapshots();
            throw;
        }

        try
        {
            ViewportRegistered?.Invoke(inViewport);
        }
        catch
        {
            // By this point the viewport is fully registered, so a throwing ViewportRegistered
            // handler is undone through Unregister, which also gives back the shader slot.
            Unregister(inViewport);
            _registerReleasedSlot = true;
            throw;
        }
    }

    internal static void Unregister(IViewport inViewport)
    {
        if (!RegisteredViewports.Remove(inViewport.Id))
        {
            return;
        }

        ViewportUnregistered?.Invoke(inViewport);

        // Revoke any secondary lease so a stale IGameViewport handle cannot be reacquired once
        // the viewport is gone
        if (inViewport is IGameViewport lGameViewport)
        {
            // This runs before the viewport leaves AllViewports so that the lease entry and any
            // owner claim are dropped together. Otherwise TryGetOwned could still return the
            // viewport after it is gone.
            ReleaseSecondaryViewport(lGameViewport);
        }

        AllViewports.Remove(inViewport.Id);
        if (inViewport is IGameViewport)
        {
            AllGameViewports.Remove(inViewport.Id);
        }

        if (ReferenceEquals(_mainViewport, inViewport))
        {
            _mainViewport = null;
        }

        ShaderIndexPool.Remove(inViewport.ShaderSlot);
        RefreshSnapshots();
    }

    /// <summary>
    /// The snapshots are fresh arrays, so a span taken earlier from Views or GameViews keeps
    /// showing the old set after a change.
    /// </summary>
    private static void RefreshSnapshots()
    {
        _views = AllViewports.Values.ToArray();
        _gameViews = AllGameViewports.Values.ToArray();
    }

    public static void DisposeAll()
    {
        var lCount = 0;
        foreach (IViewport viewport in Views)
        {
            DisposalBuffer[lCount++] = viewport;
        }

        for (var i = 0; i < lCount; i++)
        {
            // Dispose() wipes the viewport's resources and calls back into Unregister, which writes to the registry collections mid-iteration
            DisposalBuffer[i].Dispose();
            // Clearing the slot keeps the static buffer from holding disposed viewports alive
            // until the next DisposeAll.
            DisposalBuffer[i] = null!;
        }

        // Clear the registry collections unconditionally, so no stale entries stay behind
        // whatever the viewports did while disposing
        AllViewports.Clear();
        AllGameViewports.Clear();
        RegisteredViewports.Clear();
        LeasedSecondaryViewports.Clear();
        OwnedSecondaryViewports.Clear();
        _views = [];
        _gameViews = [];

        // After this reset the registry can be rebuilt from scratch: ids restart at 1, allocation
        // is open again, and a different renderer/sampler pair is accepted.
        ShaderIndexPool.Clear();
        _mainViewport = null;
        _nextViewportId = 1;
        _allocationSealed = false;
        _creationRenderer = null;
        _creationSampler = default;
    }

    private static readonly Dictionary<ViewportId, IGameViewport> AllGameViewports = [];
    private static int _nextViewportId = 1;
}

public readonly record struct ViewportId(int Value)
{
    public static readonly ViewportId None = new(0);

    /// <summary>
    /// Ids from Allocate are always positive. Zero, as in None, and any negative value count as
    /// invalid.
    /// </summary>
    public bool IsValid => Value > 0;
}
