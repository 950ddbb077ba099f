/*
 * Maps each VehicleRegion to the vehicle reference frame and to the camera reference frame used
 * for it; Surface, LowOrbit and HighOrbit each get a distinct frame in both mappings.
 */
using System.Runtime.CompilerServices;
using DORDEREN;

namespace DORDEREN;

public enum VehicleRegion
{
    Surface,
    LowOrbit,
    HighOrbit
}
public static class VehicleRegionEx
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static VehicleReferenceFrame GetVehicleReferenceFrame(this VehicleRegion region)
    {
        // There is no default arm, so any value outside the three members throws
        // SwitchExpressionException; the same holds for the camera mapping below.
        return region switch
        {
            VehicleRegion.Surface => VehicleReferenceFrame.EnuBody,
            VehicleRegion.LowOrbit => VehicleReferenceFrame.Lvlh,
            VehicleRegion.HighOrbit => VehicleReferenceFrame.VlfBody,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CameraReferenceFrame GetCameraReferenceFrame(this VehicleRegion region)
    {
        return region switch
        {
            VehicleRegion.Surface => CameraReferenceFrame.Surface,
            VehicleRegion.LowOrbit => CameraReferenceFrame.Orbit,
            VehicleRegion.HighOrbit => CameraReferenceFrame.Parent,
        };
    }
}
