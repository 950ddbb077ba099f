namespace DORDEREN;

/// <summary>
/// Breaks ties between two things under the cursor: the one that looks smaller on screen (radius
/// over camera distance) wins, since it is the harder one to point at.
/// </summary>
public static class HoverRanking
{
    public static bool Wins(double cameraDistance, double radius, double otherCameraDistance, double otherRadius)
        => radius * otherCameraDistance < otherRadius * cameraDistance;
}
