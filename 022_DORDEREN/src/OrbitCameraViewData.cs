/*
 * Groups an orbit camera's azimuth, elevation and distance power with a reference frame; validity
 * and mod loading cover the three references but not the frame.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class OrbitCameraViewData
{
    public DoubleReference Azimuth = new DoubleReference();
    public DoubleReference Elevation = new DoubleReference();
    public DoubleReference DistancePower = new DoubleReference();

    public CameraReferenceFrame ReferenceFrame;

    public bool IsValid() => Azimuth.IsValid() && Elevation.IsValid() && DistancePower.IsValid();

    public void OnDataLoad(Mod mod)
    {
        Azimuth.OnDataLoad(mod);
        Elevation.OnDataLoad(mod);
        DistancePower.OnDataLoad(mod);
    }
}
