/*
 * Holds an orbit camera's reference frame, azimuth, elevation, distance power and offset part.
 * Copy and CopyFrom take all five from another view, while SerializeSave and DeserializeSave
 * round-trip the first four through wrapped doubles.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class OrbitView
{
    /// <summary>
    /// The only constructor overwrites this initial value, so Poles never outlasts construction.
    /// </summary>
    public CameraReferenceFrame ReferenceFrame = CameraReferenceFrame.Poles;

    public double Azimuth = 0;
    public double Elevation = 0;
    public double DistancePower = 3;

    public Part OffsetPart = null;

    public OrbitView(CameraReferenceFrame cameraReferenceFrame)
    {
        ReferenceFrame = cameraReferenceFrame;
    }

    public void Copy(OrbitView other)
    {
        ReferenceFrame = other.ReferenceFrame;
        Azimuth = other.Azimuth;
        Elevation = other.Elevation;
        DistancePower = other.DistancePower; 
        OffsetPart = other.OffsetPart;
    }   

    public void CopyFrom(OrbitView other)
    {
        Copy(other);
    }   

    public OrbitCameraViewData SerializeSave()
    {
        return new OrbitCameraViewData()
        {
            ReferenceFrame = ReferenceFrame,
            Azimuth = new DoubleReference(Azimuth),
            Elevation = new DoubleReference(Elevation),
            DistancePower = new DoubleReference(DistancePower),
        };
    }

    /// <summary>
    /// OffsetPart is not in the saved data, so it keeps whatever value it held before loading.
    /// </summary>
    public void DeserializeSave(OrbitCameraViewData viewData)
    {
        ReferenceFrame = viewData.ReferenceFrame;
        Azimuth = (double)viewData.Azimuth;
        Elevation = (double)viewData.Elevation;
        DistancePower = (double)viewData.DistancePower;
    }
}
