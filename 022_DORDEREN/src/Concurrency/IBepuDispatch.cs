namespace DORDEREN.Concurrency;

/// <summary>
/// A dispatch open on a <see cref="BepuDispatchBoard"/>: a worker that claims a join slot runs its
/// body for that slot.
/// </summary>
public interface IBepuDispatch
{
    void RunWorker(int slotIndex);
}
