/*
 * Runs two optional profiler dump modes chosen from environment variables when the class is first
 * used. In capture mode, OnFrame is expected once per frame and drives a state machine: it waits a
 * grace period, loads the named save, counts warmup frames, activates the profilers, counts
 * recorded frames, then writes the CSV files and asks the program to exit. In spike mode, each
 * newly completed main-thread frame is checked, and any frame whose root sample exceeds the
 * threshold is written to its own CSV. The time spent writing a spike is subtracted from the frame
 * it fell in, so a dump does not trigger the next one. Both modes share Dump, CreateWriter and
 * WriteFrame, which write one row per profiler sample.
 */
using Ellatix.Logging;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DORDEREN;

/// <summary>
/// Env-driven repro harness for the profiler: set `DORDEREN_PROFILE_CAPTURE=&lt;save-name&gt;` and DORDEREN runs
/// unattended — load the save, warm up, record the main thread, RAM, VRAM and optionally GPU profilers, dump
/// the rings to CSV and exit. Unset, only the spike dump armed by `DORDEREN_PROFILE_SPIKE_MS` can run.
///
/// Example (Windows):
///   set DORDEREN_PROFILE_CAPTURE=benchmark_save
///   set DORDEREN_PROFILE_CAPTURE_OUT=dorderen_profiler_dump.csv   (optional)
///   DORDEREN.exe
///
/// Load time is excluded — the save is loaded after a grace period and recording starts only after the warmup.
/// </summary>
public static class ProfilerCapture
{
    /// <summary>
    /// Spike-mode state; _spikeDumpCount is compared against _spikeDumpLimit before any work is
    /// done.
    /// </summary>
    static bool _spikeEnabled;
    static double _spikeThresholdUs;
    static int _spikeDumpCount;

    const int LOAD_GRACE_FRAMES = 60;
    const int DEFAULT_WARMUP_FRAMES = 300;
    const int DEFAULT_MAX_SPIKE_DUMPS = 64;

    enum Phase
    {
        Disabled,
        WaitingForLoad,
        Warmup,
        Recording,
        Done
    }

    static string _saveName = "";
    static string _outPath = "";
    static string _gpuOutPath = "";
    static string _ramOutPath = "";
    static string _vramOutPath = "";
    static bool _captureVram = true;
    static bool _captureGpu;
    static double _spikeDumpCostUs;
    /// <summary>
    /// Last frame index examined, so a frame is checked only once; -1 means none.
    /// </summary>
    static int _spikeLastFrameIndex = -1;
    /// <summary>
    /// Frame index in which the last dump ran, paired with _spikeDumpCostUs; -1 means nothing to
    /// subtract.
    /// </summary>
    static int _spikeDumpFrameIndex = -1;
    static string _spikeOutDir = "";
    static int _spikeDumpLimit = DEFAULT_MAX_SPIKE_DUMPS;
    static int _droppedGpuZones;
    static int _droppedGpuFrames;
    static int _warmupFrames;
    static int _frameCounter;
    /// <summary>
    /// Declared after the other static fields, so their initializers run first and Initialize's
    /// assignments to them are not overwritten.
    /// </summary>
    static Phase _phase = Initialize();

    public static bool IsEnabled => _phase != Phase.Disabled;

    [DllImport("user32.dll")]
    static extern void DisableProcessWindowsGhosting();

    static Phase Initialize()
    {
        var save = Environment.GetEnvironmentVariable("DORDEREN_PROFILE_CAPTURE");
        // Capture mode takes precedence; spike mode is considered only when the capture variable
        // is unset or empty.
        if (string.IsNullOrEmpty(save))
        {
            InitializeSpike();
            return Phase.Disabled;
        }

        _saveName = save;
        _outPath = Environment.GetEnvironmentVariable("DORDEREN_PROFILE_CAPTURE_OUT")
                   ?? Path.Combine(Constants.ProfilerDumpFolderPath, "dorderen_profiler_dump.csv");
        // A missing, non-numeric or negative value falls back to 300 frames; 0 is accepted.
        if (!int.TryParse(Environment.GetEnvironmentVariable("DORDEREN_PROFILE_CAPTURE_WARMUP"), out _warmupFrames)
            || _warmupFrames < 0)
        {
            _warmupFrames = DEFAULT_WARMUP_FRAMES;
        }

        _captureGpu = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DORDEREN_PROFILE_CAPTURE_GPU"));
        // Sibling files share the output stem; an output of "dumps/run.csv" gives
        // "dumps/run_gpu.csv", "dumps/run_ram.csv" and "dumps/run_vram.csv".
        _gpuOutPath = Path.Combine(
            Path.GetDirectoryName(_outPath) ?? "", Path.GetFileNameWithoutExtension(_outPath) + "_gpu" + Path.GetExtension(_outPath));
        _ramOutPath = Path.Combine(
            Path.GetDirectoryName(_outPath) ?? "", Path.GetFileNameWithoutExtension(_outPath) + "_ram" + Path.GetExtension(_outPath));
        _vramOutPath = Path.Combine(
            Path.GetDirectoryName(_outPath) ?? "", Path.GetFileNameWithoutExtension(_outPath) + "_vram" + Path.GetExtension(_outPath));
        if (OperatingSystem.IsWindows())
        {
            // Stops Windows from swapping a busy window for a "not responding" ghost during the
            // unattended run.
            DisableProcessWindowsGhosting();
        }

        return Phase.WaitingForLoad;
    }

    static void InitializeSpike()
    {
        var thresh = Environment.GetEnvironmentVariable("DORDEREN_PROFILE_SPIKE_MS");
        // The threshold must parse as a positive number; otherwise spike mode stays off.
        if (string.IsNullOrEmpty(thresh) || !double.TryParse(thresh, out var ms) || ms <= 0) return;

        // Milliseconds become microseconds, the unit compared in CheckForSpike; 16.7 ms gives
        // 16,700 µs.
        _spikeThresholdUs = ms * 1000.0;
        _spikeOutDir = Environment.GetEnvironmentVariable("DORDEREN_PROFILE_SPIKE_OUT") ?? Constants.ProfilerDumpFolderPath;
        if (!int.TryParse(Environment.GetEnvironmentVariable("DORDEREN_PROFILE_SPIKE_MAX"), out _spikeDumpLimit) ||
            _spikeDumpLimit <= 0)
        {
            _spikeDumpLimit = DEFAULT_MAX_SPIKE_DUMPS;
        }

        _spikeEnabled = true;
        // The main-thread profiler must be recording, or there are no frames to check.
        Profiler.MainThread.IsActive = true;
        Profiler.MainThread.Paused = false;
        DefaultCategory.Log.Info(
            $"ProfilerCapture: spike dump armed at {ms}ms, writing to {_spikeOutDir}");
    }

    static void CheckForSpike(IProfilerSource inSource)
    {
        if (_spikeDumpCount >= _spikeDumpLimit) return;

        var frameIndex = inSource.LastCompleteFrameIndex;
        if (frameIndex < 0) return;
        if (frameIndex == _spikeLastFrameIndex) return;
        _spikeLastFrameIndex = frameIndex;

        var frame = inSource.Frames[frameIndex];
        // An invalid frame yields an empty span and stops the check below.
        var span = frame.IsValid ? frame.AsSpan() : default;

        // The previous spike's dump cost lands retroactively on the root sample of the frame it was spent in.
        var overrideMicros = 0.0;
        // The stored cost applies once and is cleared even if this frame turns out empty.
        if (frameIndex == _spikeDumpFrameIndex)
        {
            overrideMicros = _spikeDumpCostUs;
            _spikeDumpFrameIndex = -1;
        }

        if (span.Length == 0) return;
        var toMicros = 1_000_000.0 / Stopwatch.Frequency;
        // span[0] is the frame's root sample. A 25,000 µs root that includes a 12,000 µs dump
        // counts as 13,000 µs against the threshold.
        var wallMicros = span[0].Ticks * toMicros - overrideMicros;
        if (wallMicros < _spikeThresholdUs) return;

        _spikeDumpCount++;
        var t0 = Stopwatch.GetTimestamp();
        var path = Path.Combine(_spikeOutDir, $"dorderen_profiler_spike_{Program.FrameNumber}_{wallMicros:F0}us.csv");
        Dump(inSource, path, frameIndex);
        DefaultCategory.Log.Info($"ProfilerCapture: spike {wallMicros:F1}us at frame {Program.FrameNumber}, wrote {path}");
        // The measured cost includes the file write and the log call.
        _spikeDumpCostUs = Stopwatch.GetElapsedTime(t0).TotalMicroseconds;
        // Keyed by the source's current frame index, so the subtraction happens when that index is
        // later checked as the last completed frame.
        _spikeDumpFrameIndex = inSource.CurrentFrameIndex;
    }

    /// <summary>
    /// Lets a harness reach the spike dump without the real main loop, through <see cref="DebugCheckForSpike"/>.
    /// </summary>
    public static void DebugArmSpikeDump(string inOutDir, double inThresholdMs, int inDumpLimit)
    {
        // This does not set _spikeEnabled, so OnFrame still skips the check; DebugCheckForSpike
        // calls CheckForSpike directly.
        _spikeThresholdUs = inThresholdMs * 1000.0;
        _spikeOutDir = inOutDir;
        _spikeDumpLimit = inDumpLimit;
        _spikeDumpCount = 0;
        _spikeLastFrameIndex = -1;
        _spikeDumpFrameIndex = -1;
        _spikeDumpCostUs = 0;
    }

    public static void DebugDisarmSpikeDump()
    {
        _spikeEnabled = false;
        _spikeThresholdUs = 0;
        // A limit of 0 makes CheckForSpike return at once, even when called directly.
        _spikeDumpLimit = 0;
        _spikeDumpCount = 0;
        _spikeLastFrameIndex = -1;
        _spikeDumpFrameIndex = -1;
        _spikeDumpCostUs = 0;
    }

    public static void DebugCheckForSpike(IProfilerSource inSource) => CheckForSpike(inSource);
    public static int DebugSpikeDumpCount => _spikeDumpCount;

    public static void OnFrame(Program program)
    {
        // The spike check runs before the phase switch, so it works in every phase, including
        // Disabled.
        if (_spikeEnabled) CheckForSpike(Profiler.MainThread);

        switch (_phase)
        {
            case Phase.Disabled:
            case Phase.Done:
                return;
            case Phase.WaitingForLoad:
                // Pre-increment: the save loads on the 60th call, and the counter restarts for the
                // warmup.
                if (++_frameCounter < LOAD_GRACE_FRAMES) return;
                DefaultCategory.Log.Info($"ProfilerCapture: loading save '{_saveName}'");
                GameSaves.LoadSaveGame(_saveName);
                _frameCounter = 0;
                _phase = Phase.Warmup;
                return;
            case Phase.Warmup:
                // With a warmup of 0 the incremented counter is 1, so profiling starts on the
                // first Warmup frame.
                if (++_frameCounter < _warmupFrames) return;
                Profiler.MainThread.IsActive = true;
                Profiler.MainThread.Paused = false;
                Profiler.Ram.IsActive = true;
                Profiler.Ram.Paused = false;
                // Clearing the flag also skips the VRAM dump and log at the end of recording.
                if (_captureVram && Profiler.Vram.Allocator == null)
                {
                    DefaultCategory.Log.Warning("ProfilerCapture: VRAM sampler uninitialized, recording RAM only");
                    _captureVram = false;
                }
                if (_captureVram)
                {
                    Profiler.Vram.IsActive = true;
                    Profiler.Vram.Paused = false;
                }
                if (_captureGpu && !Profiler.Gpu.IsSupported)
                {
                    DefaultCategory.Log.Warning("ProfilerCapture: device has no timestamp support, recording CPU only");
                    _captureGpu = false;
                }
                if (_captureGpu)
                {
                    Profiler.Gpu.IsActive = true;
                    Profiler.Gpu.Paused = false;
                }
                _frameCounter = 0;
                _phase = Phase.Recording;
                DefaultCategory.Log.Info("ProfilerCapture: recording");
                return;
            case Phase.Recording:
                if (_captureGpu)
                {
                    // Dropped zones keep the peak value, while dropped frames are summed across
                    // the recording.
                    _droppedGpuZones = Math.Max(_droppedGpuZones, Profiler.Gpu.DroppedZones);
                    _droppedGpuFrames += Profiler.Gpu.DroppedFrames;
                }
                // The counter was reset at the end of warmup, so this counts recorded frames only.
                if (++_frameCounter < 302) return;
                Dump(Profiler.MainThread, _outPath);
                DefaultCategory.Log.Info($"ProfilerCapture: wrote {_outPath}");
                if (_captureGpu)
                {
                    Dump(Profiler.Gpu, _gpuOutPath);
                    DefaultCategory.Log.Info(
                        $"ProfilerCapture: wrote {_gpuOutPath} ({Profiler.Gpu.PendingFrames} unresolved, " +
                        $"{_droppedGpuFrames} frames dropped, peak {_droppedGpuZones} zones dropped)");
                }
                Dump(Profiler.Ram, _ramOutPath);
                DefaultCategory.Log.Info($"ProfilerCapture: wrote {_ramOutPath}");
                DefaultCategory.Log.Info(
                    $"ProfilerCapture: RAM fragmented {Profiler.Ram.FragmentedMb:F0} MB, " +
                    $"pause {Profiler.Ram.PausePercent:F1}%, GC gen0/1/2 {Profiler.Ram.Gen0Count}/{Profiler.Ram.Gen1Count}/{Profiler.Ram.Gen2Count}");
                if (_captureVram)
                {
                    Dump(Profiler.Vram, _vramOutPath);
                    DefaultCategory.Log.Info($"ProfilerCapture: wrote {_vramOutPath}");
                    var budgetNote = Profiler.Vram.BudgetSupported ? "" : ", budget ext unavailable";
                    DefaultCategory.Log.Info(
                        $"ProfilerCapture: VRAM device local {Profiler.Vram.AllocatedMb:F0} MB allocated, " +
                        $"{Profiler.Vram.ReservedMb:F0} MB reserved, OS usage {Profiler.Vram.UsageMb:F0}/{Profiler.Vram.BudgetMb:F0} MB{budgetNote}");
                }
                // Done is set before the exit request, so any later OnFrame calls return at once.
                _phase = Phase.Done;
                program.RequestExit(0);
                return;
        }
    }

    /// <summary>
    /// Writes every valid frame in the ring, in the slot order given by ProfilerRing.Slot for i
    /// below ProfilerRing.Count. The writer is disposed at the end of the method.
    /// </summary>
    public static void Dump(IProfilerSource source, string path)
    {
        var toMicros = 1_000_000.0 / Stopwatch.Frequency;
        var ring = source.Frames;
        var count = ProfilerRing.Count(source);
        using var writer = CreateWriter(path);
        for (var i = 0; i < count; i++)
        {
            var frame = ring[ProfilerRing.Slot(source, i)];
            if (!frame.IsValid) continue;
            WriteFrame(writer, frame, toMicros);
        }
    }

    public static void Dump(IProfilerSource source, string path, int frameIndex)
    {
        var ring = source.Frames;
        // The unsigned compare rejects negative and too-large indices in one test; -1 becomes
        // 4,294,967,295.
        if ((uint)frameIndex >= (uint)ring.Length) return;
        var frame = ring[frameIndex];
        if (!frame.IsValid) return;
        var toMicros = 1_000_000.0 / Stopwatch.Frequency;
        using var writer = CreateWriter(path);
        WriteFrame(writer, frame, toMicros);
    }

    static StreamWriter CreateWriter(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has an empty directory part and is written to the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // append: false overwrites an existing file with the same name.
        var writer = new StreamWriter(path, append: false, Encoding.UTF8);
        // The column order must match the writes in WriteFrame.
        writer.WriteLine("frame,wall_ts,index,parent,tag,start_us,dur_us,alloc_bytes");
        return writer;
    }

    static void WriteFrame(StreamWriter writer, ProfilerFrame frame, double toMicros)
    {
        var samples = frame.AsSpan();
        for (var j = 0; j < samples.Length; j++)
        {
            var s = samples[j];
            var tag = Encoding.UTF8.GetString(Profiler.GetTag(s.IdIndex).RawBytes);
            writer.Write(frame.Index);
            writer.Write(',');
            writer.Write(frame.WallTimestamp);
            writer.Write(',');
            writer.Write((int)s.Index);
            writer.Write(',');
            writer.Write((int)s.ParentIndex);
            writer.Write(',');
            writer.Write(tag);
            writer.Write(',');
            // Start and duration are converted from Stopwatch ticks to microseconds with one
            // decimal place.
            writer.Write((s.StartTicks * toMicros).ToString("F1"));
            writer.Write(',');
            writer.Write((s.Ticks * toMicros).ToString("F1"));
            writer.Write(',');
            writer.Write(s.AllocatedBytes);
            writer.WriteLine();
        }
    }
}
