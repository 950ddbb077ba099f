/*
 * Orbit UI modes: never, near, dynamic or always.
 */
namespace DORDEREN;

public enum OrbitUiMode
{
    Never,
    Near,
    Dynamic,
    Always
}
