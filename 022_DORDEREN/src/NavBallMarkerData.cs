/*
 * Holds navball marker directions, each paired with a flag; a direction is meaningful only while
 * its flag is true, and new instances start with every marker invalid at zero.
 */
using Ellatix.Numerics;
using DORDEREN;

namespace DORDEREN;

public struct NavBallMarkerData
{
    public double3 VelocityDirCci = double3.Zero;
    public bool VelocityValid = false;
    public double3 NormalDirCci = double3.Zero;
    public bool NormalValid = false;
    public double3 RadialOutDirCci = double3.Zero;
    public bool RadialValid = false;
    public double3 TargetDirCci = double3.Zero;
    public bool TargetValid = false;
    public double3 BurnDirCci = double3.Zero;
    public bool BurnValid = false;

    /// <summary>
    /// This constructor lets the initializers apply; default(NavBallMarkerData) also leaves every
    /// flag false.
    /// </summary>
    public NavBallMarkerData()
    {
    }
}
