using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Fixed-camera viewport used by the in-game part editor. The camera is owned by
/// the viewport rather than borrowed from a global singleton.
/// </summary>
public class PartThumbnailViewport : ViewportBase
{
    public Camera BaseCamera { get; }

    protected override string RenderTargetDebugName => "Thumbnail";

    protected internal PartThumbnailViewport(ViewportCreationContext inContext, ViewportOptionFlags inOptionFlags)
        : base(inContext, ViewportType.PartThumbnail, inOptionFlags)
    {
        // Size is set and checked before the camera is built, because the camera is built from
        // Size. A zero or negative thumbnail setting throws here.
        Mode = CameraMode.Fixed;
        Size = new((int)GameSettings.Current.Graphics.PartThumbnailSize);
        ValidateSize(Size);

        BaseCamera = new(Size);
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
