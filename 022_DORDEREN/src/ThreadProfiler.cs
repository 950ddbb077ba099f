/*
 * Shows a window of per-thread timings for the job system and measures one bracketed span of time,
 * called the DMZ. The window is built on the first Toggle and reused after that. DmzStart and
 * DmzEnd must be called in that order. They take Stopwatch readings only while the window is
 * shown, and the window's text reads the length they store. Each draw builds a table row for every
 * runner of each scheduler and every worker of each pool. Opening the window and pressing Reset
 * both clear the job system's metrics.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Ellatix.Concurrency.Jobs;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using DORDEREN.Concurrency;

namespace DORDEREN;


public static class ThreadProfiler
{
    /// <summary>
    /// Null until the first Toggle, and IsOpen reports false while it is null.
    /// </summary>
    private static Window? _instance;

    /// <summary>
    /// DmzEnd returns early while the window is closed, so this keeps the last length measured
    /// while it was open.
    /// </summary>
    private static double _lastDmzLengthMs = 0.0;
    /// <summary>
    /// A Stopwatch timestamp, set to 0 by DmzStart whenever the window is closed.
    /// </summary>
    private static long _timeStart = 0;

    /// <summary>
    /// Used only when the window is first constructed.
    /// </summary>
    private static float2 _size = new(1200.0f, 600.0f);

    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Toggle()
    {
        if (_instance == null)
        {
            // The first call only constructs the window and returns without calling Toggle. Later
            // calls flip visibility through ImGuiWindow.Toggle.
            _instance = new Window(_size);
            return;
        }

        _instance.Toggle();
    }

    public static void DmzStart()
    {
        if (!IsOpen)
        {
            _timeStart = 0;
            return;
        }

        _timeStart = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    public static void DmzEnd()
    {
        if (!IsOpen)
            return;

        // Elapsed time from the timestamp stored by DmzStart up to now, in milliseconds.
        _lastDmzLengthMs = System.Diagnostics.Stopwatch.GetElapsedTime(_timeStart).TotalMilliseconds;
    }

    private class Window : ImGuiWindow, IStaticWindow
    {
        public Window(float2 initialSize, bool lockAspectRatio = false) : base(
        initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("Thread Profiler");

            // Clearing here makes the Max columns start from when the window was created.
            JobSystems.ResetMetrics();
        }

        public override void DrawMenuBar()
        {
            base.DrawMenuBar();

            // The Reset button is left out of the menu bar while Autohide is set.
            if (Autohide)
                return;

            if (ImGui.Button("Reset")) JobSystems.ResetMetrics();
        }

        /// <summary>
        /// The last DMZ length, then one table row per scheduler runner and per pool worker.
        /// </summary>
        public override void DrawContent(Viewport viewport)
        {
            ImGui.Text($"DMZ {_lastDmzLengthMs:0.00}ms");

            if (!ImGui.BeginTable("Threads"u8, 5, ImGuiTableFlags.RowBg))
                return;

            ImGui.TableSetupColumn("Name"u8);
            ImGui.TableSetupColumn("Priority"u8);
            ImGui.TableSetupColumn("State"u8);
            ImGui.TableSetupColumn("Last"u8);
            ImGui.TableSetupColumn("Max"u8);
            ImGui.TableHeadersRow();

            // Each call resolves to either the JobScheduler or the IDynamicWorkerPool overload by
            // the member's type. Rows appear in the order of these calls.
            Draw(JobSystems.OrbitSolvers);
            Draw(JobSystems.VehicleSolver);
            Draw(JobSystems.ConcurrentWorkers);
            Draw(JobSystems.PlumeTrailLodBuilder);
            Draw(JobSystems.VehicleWorkerPool);
            Draw(JobSystems.RenderWorkerPool);

            ImGui.EndTable();
        }

        private void Draw(IDynamicWorkerPool pool)
        {
            Span<char> buffer = stackalloc char[16];

            for (int ii = 0; ii < pool.WorkerCount; ii++)
            {
                WorkerMetrics metrics = pool.GetWorkerMetrics(ii);

                ImGui.TableNextRow();

                ImGui.TableNextColumn();
                ImGui.Text(pool.GetWorkerName(ii));

                ImGui.TableNextColumn();
                // Every pool worker shows ThreadPriority.Highest in this column. The value is not
                // read from the pool.
                ImGui.Text(EnumCollections.ThreadPriorities.GetName(ThreadPriority.Highest));

                ImGui.TableNextColumn();
                ImGui.Text(metrics.IsSleeping ? "Sleeping" : "Running");

                ImGui.TableNextColumn();
                ImGui.Text(FormatMs(metrics.LastWindowMillis, buffer));

                ImGui.TableNextColumn();
                ImGui.Text(FormatMs(metrics.MaxWindowMillis, buffer));
            }
        }

        private void Draw(JobScheduler scheduler)
        {
            ReadOnlySpan<JobRunner> runners = scheduler.GetRunners();
            Span<char> buffer = stackalloc char[16];

            foreach (JobRunner runner in runners)
            {
                ImGui.TableNextRow();

                ImGui.TableNextColumn();

                ImGui.Text(runner.Name);

                ImGui.TableNextColumn();
                ImGui.Text(EnumCollections.ThreadPriorities.GetName(runner.ThreadPriority));

                ImGui.TableNextColumn();
                ImGui.Text(EnumCollections.ThreadWorkerStates.GetName(runner.State));

                ImGui.TableNextColumn();
                // Last and Max come from the runner's tick metrics. Pool workers use their window
                // metrics instead.
                JobRunnerMetrics metrics = runner.GetMetricsUnsafe();
                ImGui.Text(FormatMs(metrics.LastTickTimeMillis, buffer));

                ImGui.TableNextColumn();
                ImGui.Text(FormatMs(metrics.MaxTickTimeMillis, buffer));
            }
        }

        /// <summary>
        /// In "0.00ms" the letters are copied literally, so 3.456 becomes "3.46ms". The returned
        /// span points into the caller's buffer and is overwritten by the next call, so it must be
        /// drawn first. If TryFormat cannot fit the text in the buffer, the length is 0 and the
        /// cell is empty.
        /// </summary>
        private static ReadOnlySpan<char> FormatMs(double ms, Span<char> buffer)
        {
            ms.TryFormat(buffer, out int length, "0.00ms");
            return buffer[..length];
        }
    }
}
