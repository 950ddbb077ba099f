using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Fixed-camera viewport used by the in-game part editor. The camera is owned by
/// the viewport rather than borrowed from a global singleton. It is a game viewport, so the
/// thumbnail code draws through it as through any other (its shader slot, its camera's data).
/// </summary>
public class PartThumbnailViewport : Viewport
{
    protected override string RenderTargetDebugName => "Thumbnail";

    protected internal PartThumbnailViewport(ViewportCreationContext inContext, ViewportOptionFlags inOptionFlags)
        : this(inContext, inOptionFlags, new int2((int)GameSettings.Current.Graphics.PartThumbnailSize))
    {
    }

    // The viewport takes its size from the thumbnail setting; a zero or negative one throws.
    private PartThumbnailViewport(ViewportCreationContext inContext, ViewportOptionFlags inOptionFlags, int2 inSize)
        : base(inContext, new Camera(inSize), new Camera(inSize), inSize, ViewportType.PartThumbnail, inOptionFlags)
    {
        Mode = CameraMode.Fixed;
        BaseCamera.SetPosition(-2.8423595433E+10, 3.50059017438E+11, 9.52938436359E+11);
        BaseCamera.LookAt(double3.Zero, double3.UnitY);
    }

    public override void OnFrame(double dt)
        => GetCamera().OnFrame(dt);
    public override Camera GetCamera()
        => BaseCamera;

    public override int2 Size { get; protected set; }
    public override int2 PendingSize { get; protected set; }

    protected override void ApplyResize(int2 inNewSize, VkSampleCountFlags inSamples)
    {
        ValidateSize(inNewSize);
        if (inNewSize != Size)
        {
            Size = inNewSize;
            BaseCamera.Resize(inNewSize);
        }

        // The pending request is cleared even when the size is unchanged. Targets are still
        // resized, so a changed sample count alone is applied.
        PendingSize = int2.Zero;
        ResizeRenderTargets(inNewSize, inSamples);
    }
}
