/*
 * Refreshes its per-frame data on request.
 */
namespace DORDEREN;

public interface IPerFrameCache
{
    void UpdatePerFrameData();
}
