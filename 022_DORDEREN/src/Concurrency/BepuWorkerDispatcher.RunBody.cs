namespace DORDEREN.Concurrency;

public sealed partial class BepuWorkerDispatcher
{
    /// <summary>
    /// Runs the current dispatch's body for one worker index: the function pointer when one was
    /// given, else the delegate.
    /// </summary>
    private unsafe void RunBody(int workerIndex)
    {
        if (_fnBody != null)
            _fnBody(workerIndex, this);
        else
            _actionBody?.Invoke(workerIndex);
    }
}
