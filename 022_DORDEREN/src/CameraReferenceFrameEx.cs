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

    /// <summary>
    /// The frame after this one, in the enum's order and round to the first, that applies to the
    /// object; this one when no other does.
    /// </summary>
    public static CameraReferenceFrame NextFor(this CameraReferenceFrame frame, IFollowable astronomical)
    {
        var next = frame;
        do next = next == CameraReferenceFrame.Editor ? CameraReferenceFrame.Surface : next + 1;
        while (next != frame && !next.IsValidFor(astronomical));
        return next;
    }
}
