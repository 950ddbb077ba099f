// Stand-in for BepuUtilities' thread dispatcher interface (BepuUtilities is served by no package
// registry): the members the game's dispatcher implements.
using BepuUtilities.Memory;

namespace BepuUtilities;

public unsafe interface IThreadDispatcher
{
    int ThreadCount { get; }
    void* UnmanagedContext { get; }
    object? ManagedContext { get; }
    WorkerBufferPools WorkerPools { get; }

    void DispatchWorkers(delegate*<int, IThreadDispatcher, void> workerBody, int maximumWorkerCount = int.MaxValue,
        void* unmanagedContext = null, object? managedContext = null);

    void DispatchWorkers(Action<int> workerBody, int maximumWorkerCount = int.MaxValue,
        void* unmanagedContext = null, object? managedContext = null);
}
