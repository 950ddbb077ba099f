/*
 * Byte-sized control mode: view or direct.
 */
namespace DORDEREN;

public enum KittenControlMode : byte
{
    View,
    Direct
}
