/*
 * Shadow techniques numbered from zero: DepthCompare, Vsm, Evsm and Msm.
 */
namespace DORDEREN.Rendering.Lighting;

public enum ShadowTechnique
{
    DepthCompare,
    Vsm,
    Evsm,
    Msm
}
