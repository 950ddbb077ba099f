/*
 * Byte-sized jump stages: none, intro, flail and land.
 */
namespace DORDEREN;

public enum JumpChainStage : byte
{
    None,
    Intro,
    Flail,
    Land
}
