/*
 * Receives a frame call with the viewport and time step.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IReceivesFrameUpdate
{
    void OnFrame(Viewport inViewport, double inDeltaTime);
}
