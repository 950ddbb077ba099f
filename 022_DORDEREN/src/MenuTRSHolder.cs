/*
 * Editable translation, rotation and scale, keeping rotation as both quaternion and Euler angles,
 * with editing and Euler-mode flags.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public struct MenuTRSHolder()
{
    public double3 Translation;
    public doubleQuat RotationQuat;
    public double3 RotationEuler;
    public double3 Scale;

    public bool IsEditing;
    public bool IsEuler;
}
