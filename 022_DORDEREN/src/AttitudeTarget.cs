using Ellatix.Numerics;

namespace DORDEREN;

public struct AttitudeTarget
{
    // Rotation of the command frame wrt CCI
    public required doubleQuat Target2Cci;

    // Rotation rate of the command frame wrt its derivation from CCI
    public required double3 RatesCci;

    /// <summary>
    /// Identity attitude with zero rates, used as the neutral target.
    /// </summary>
    public static readonly AttitudeTarget Zero = new()
    {
        Target2Cci = doubleQuat.Identity,
        RatesCci = double3.Zero
    };
}
