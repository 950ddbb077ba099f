namespace DORDEREN;

/// <summary>
/// The orbit events a warp button can run time forward to.
/// </summary>
public enum WarpToEvent
{
    None,
    NextApoapsis,
    NextPeriapsis,
    NextPatchEvent
}
