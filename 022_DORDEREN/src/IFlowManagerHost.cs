using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Contract for any UI element that can host a flow manager.
/// </summary>
public interface IFlowManagerHost
{
    /// <summary>
    /// Called when flow structure changes.
    /// </summary>
    void RecreateManager(PartTree tree);

    /// <summary>
    /// The matrix is passed with in, so the 4x4 double matrix is read-only and is not copied on
    /// each call.
    /// </summary>
    void OnDrawUi(Viewport inViewport, in double4x4 matrixVehicleAsmb2Ego);
}
