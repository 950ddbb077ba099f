/*
 * Plain value snapshot of what the navball shows: frame, orientation quaternion, attitude angles
 * and rates, and scalar readouts.
 */
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN;

public struct NavBallData
{
    public VehicleReferenceFrame Frame = VehicleReferenceFrame.EclBody;
    public doubleQuat Navball2Ctrl = doubleQuat.Identity;
    public int3 AttitudeAngles = int3.Zero;
    public double3 AttitudeRates = double3.Zero;
    public double Speed = 0d;
    public double Altitude = 0d;
    public double DeltaV = 0d;  
    public double ThrustWeightRatio = 0d;

    /// <summary>
    /// This constructor lets the field initializers run, but default(NavBallData) and array
    /// elements skip them, so only new NavBallData() starts with identity orientation.
    /// </summary>
    public NavBallData()
    {
    }
}
