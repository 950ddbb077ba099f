/*
 * Patch transition kinds: initial, final, encounter, escape, burn and impact.
 */
namespace DORDEREN;

public enum PatchTransition
{
    Initial,
    Final,
    Encounter,
    Escape,
    Burn,
    Impact
}
