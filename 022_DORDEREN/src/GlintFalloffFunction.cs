/*
 * Chooses a glint's falloff curve: linear, smoothstep or InvSq.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public enum GlintFalloffFunction
{
    Linear,
    Smoothstep,
    InvSq
}
