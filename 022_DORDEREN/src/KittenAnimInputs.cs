/*
 * Kitten animation inputs: sprint held, move held and Rcs enabled.
 */
namespace DORDEREN;

public struct KittenAnimInputs
{
    public bool SprintHeld;
    public bool MoveHeld;
    public bool RcsEnabled;
}
