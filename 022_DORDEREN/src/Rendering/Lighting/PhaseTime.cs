/*
 * Three 64-bit values for one phase: the last, average and worst timings.
 */
namespace DORDEREN.Rendering.Lighting;

public struct PhaseTime
{
    public long Last;
    public long Average;
    public long Worst;
}
