/*
 * Contract for objects updated once per frame with a delta time, using the same signature as
 * App.OnFrame.
 */
namespace Core;

public interface IReceivesFrameUpdate
{
	void OnFrame(double inDeltaTime);
}
