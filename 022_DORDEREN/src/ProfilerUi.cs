/*
 * Holds the profiler windows, which are built lazily, and ties profiling work to whether each
 * window is shown. Init creates each window only once. ToggleWindow and the worker menu item call
 * Init first, while OnFrame skips any window that does not exist yet.
 */
using System.Diagnostics.CodeAnalysis;
using Ellatix.ImGuiApi;
using Ellatix.Logging;

namespace DORDEREN
{
    public static class ProfilerUi
    {
        private static ProfilerWindow _window = null;
        public static WorkerProfilerWindow VehicleWorkerWindow;

        public static bool IsWindowOpen => _window?.IsShown ?? false;

        /// <summary>
        /// Builds the profiler windows on first use: the F3 profiler on the main thread and the GPU,
        /// and beside it the vehicle worker pool's workers, one CPU profiler each.
        /// </summary>
        [MemberNotNull(nameof(_window), nameof(VehicleWorkerWindow))]
        public static void Init()
        {
            if (_window is null)
            {
                _window = new ProfilerWindow(Profiler.MainThread, Profiler.Gpu);
            }
            if (VehicleWorkerWindow is null)
            {
                var pool = JobSystems.VehicleWorkerPool;
                // Creates one profiler for each worker index, from 0 to WorkerCount - 1.
                VehicleWorkerWindow = new WorkerProfilerWindow(pool.Name, [.. Enumerable.Range(0, pool.WorkerCount).Select(pool.GetWorkerProfiler)]);
            }
        }

        public static void ToggleWindow()
        {
            Init();
            _window.Toggle();
            // Sources are switched on only while the window is shown.
            _window.SetSourcesActive(_window.IsShown);
            if (_window.IsShown)
            {
                _window.Resume();
            }
        }

        public static void OnFrame()
        {
            // Each frame, the sources and worker profilers are set to follow window visibility,
            // and then the profiler advances its frame.
            _window?.SetSourcesActive(_window.IsShown);
            if (VehicleWorkerWindow is { } workers)
                JobSystems.VehicleWorkerPool.SetProfilersActive(workers.IsShown);
            Profiler.OnFrame();
        }

        public static void DrawMenuItems()
        {
            if (ImGui.MenuItem("Profiler", selected: IsWindowOpen))
            {
                ToggleWindow();
            }
            if (ImGui.MenuItem("Vehicle Worker Profiler", selected: VehicleWorkerWindow?.IsShown ?? false))
            {
                // Init makes sure the worker window exists before it is toggled.
                Init();
                VehicleWorkerWindow.Toggle();
            }
        }
    }
}
