namespace DORDEREN;

public partial class ClutterCubeCellGrid
{
    #region Const
    /// <summary>
    /// 16 * 16 = 256 threads per 'generate' dispatch group.
    /// <para/>
    /// GPU architecture significance:                                      <para/>
    /// GPUs execute work in fixed-size lockstep thread groups called wavefronts (AMD) or warps (NVIDIA):
    ///   16 * 16 = 256 = 8 * 32 = 4 * 64
    ///   perfect fit on both AMD and NVIDIA, zero wasted lanes
    /// </summary>
    public const int THREAD_GROUP_SIZE_GENERATE = 16;

    /// <summary>
    /// 16 * 16 = 256 threads per 'degenerate' dispatch group.
    /// <para/>
    /// GPU architecture significance:                                      <para/>
    /// GPUs execute work in fixed-size lockstep thread groups called wavefronts (AMD) or warps (NVIDIA):
    ///   16 * 16 = 256 = 8 * 32 = 4 * 64
    ///   perfect fit on both AMD and NVIDIA, zero wasted lanes
    /// </summary>
    public const int THREAD_GROUP_SIZE_DEGENERATE = 16;

    /// <summary>
    /// The maximum number of launch pad exclusion zones.
    /// NOTE: Update 'MAX_LAUNCH_PAD_EXCLUSION_ZONES' in all shaders if this value changes.
    /// </summary>
    public const int MAX_LAUNCH_PAD_EXCLUSION_ZONES = 4;

    /// <summary>
    /// The number of UINTs for each cell to contain the x and y exclusion zone coordinates.
    /// </summary>
    public const int EXCLUSION_UINTS_PER_CELL = MAX_LAUNCH_PAD_EXCLUSION_ZONES * 2;
    #endregion Const
}
