/*
 * Bit-flag tests and setters for viewport option and state flags, plus predicates that combine an
 * IViewport's flags, type, camera mode, targets and sizes. ViewportBase keeps its Visible and
 * InsideVehicle bits through the state-flag Set and HasAll, and the IViewport overloads forward to
 * the option-flag tests on OptionFlags.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

public static class ViewportEx
{
    /// <summary>
    /// With an empty inRight, HasAll is always true and HasAny is always false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAll(this ViewportOptionFlags inLeft, ViewportOptionFlags inRight) => (inLeft & inRight) == inRight;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAny(this ViewportOptionFlags inLeft, ViewportOptionFlags inRight) => (inLeft & inRight) != 0;

    /// <summary>
    /// Set ORs the bits in when inValue is true and clears them with AND-NOT otherwise, so Set(A|B,
    /// B, false) gives A and Set(A, B, true) gives A|B.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ViewportOptionFlags Set(ViewportOptionFlags inLeft, ViewportOptionFlags inRight, bool inValue) => inValue ? inLeft | inRight : inLeft & ~inRight;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAll(this ViewportStateFlags inLeft, ViewportStateFlags inRight) => (inLeft & inRight) == inRight;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAny(this ViewportStateFlags inLeft, ViewportStateFlags inRight) => (inLeft & inRight) != 0;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ViewportStateFlags Set(ViewportStateFlags inLeft, ViewportStateFlags inRight, bool inValue) => inValue ? inLeft | inRight : inLeft & ~inRight;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAll(this IViewport inViewport, ViewportOptionFlags inOptionFlags) => inViewport.OptionFlags.HasAll(inOptionFlags);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAny(this IViewport inViewport, ViewportOptionFlags inOptionFlags) => inViewport.OptionFlags.HasAny(inOptionFlags);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Is(this IViewport inViewport, ViewportType inType) => inViewport.Type == inType;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsMain(this IViewport inViewport) => inViewport.Type == ViewportType.Main;

    // The part-editor thumbnail renders regardless of window visibility, so it joins
    // the visible viewports as a frame-rendered viewport.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool RendersThisFrame(this IViewport inViewport) => inViewport.Visible || inViewport.Is(ViewportType.PartThumbnail);

    // Interior rendering depends on where the camera is (IVA mode or the InsideVehicle flag),
    // not on the viewport Type.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool RendersInterior(this IViewport inViewport) => inViewport.Mode == CameraMode.IVA ||
                                                                     HasAll(inViewport.State, ViewportStateFlags.InsideVehicle);

    public static bool NeedsOwnedSurfaceRebuild(this IViewport inViewport, VkSampleCountFlags inRequestedSamples)
    {
        // Since && binds tighter than ||, this reads: has a main target, and either a nonzero
        // pending size differing from the current size or an offscreen sample count differing from
        // the requested one. After ApplyResize zeroes PendingSize, only a sample-count change
        // makes this true again.
        return (inViewport.MainTarget != null) &&
               (inViewport.PendingSize != int2.Zero &&
                inViewport.PendingSize != inViewport.Size ||
                inViewport.OffscreenTarget.Samples != inRequestedSamples);
    }

    public static bool ShouldForwardPlatformMouseEvent(bool inIsMainWindow, bool inInputFallthrough, bool inHasMouseInputLatch)
    {
        // Forwards only for a window other than the main one, and then only when fallthrough is on
        // or a mouse input latch is held.
        return !inIsMainWindow && (inInputFallthrough || inHasMouseInputLatch);
    }
}
