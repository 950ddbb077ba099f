namespace DORDEREN;

public static class CameraReferenceFrameEx
{
    /// <summary>
    /// Ultra min crappy helper for orbit camera button.
    /// Returns whether a reference frame can be applied to an IFollowable.
    /// </summary>
    public static bool IsValidFor(this CameraReferenceFrame frame, IFollowable astronomical)
    {
        // Orbit and Chase need a Vehicle, and Poles needs a non-vehicle. A null target counts as a
        // non-vehicle, and any unlisted frame returns false.
        return frame switch
        {
            CameraReferenceFrame.Surface => true,
            CameraReferenceFrame.Orbit => astronomical is Vehicle,
            CameraReferenceFrame.Parent => true,
            CameraReferenceFrame.Poles => astronomical is not Vehicle,
            CameraReferenceFrame.Stars => true,
            CameraReferenceFrame.Chase => astronomical is Vehicle,
            _ => false,
        };
    }
}
