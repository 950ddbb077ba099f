/*
 * Holds the changing mass of one container that Mole methods update.
 */
namespace DORDEREN
{
    public struct MoleState
    {
        public float Mass;
        public static MoleState Empty => new() { Mass = 0.0f };
    }
}
