/*
 * Byte-sized inertia classification: isoinertial, axisymmetric or asymmetric.
 */
namespace DORDEREN;

public enum InertiaType : byte
{
    Isoinertial,
    Axisymmetric,
    Asymmetric
}
